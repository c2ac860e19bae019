/*
 * A Windows Forms window that reads and writes two 16-bit values, sp1Data and sp2Data, on a device
 * over a serial port and shows the selected one as a button picture. A read sends "E6" through
 * IcsProtocolRead and parses the comma-separated reply into both values. A write sends "F6" with
 * each value split into low and high hex bytes, then reads back after a pause to verify. The radio
 * buttons choose which value the picture shows and edits, and clicks on the picture overwrite that
 * value. A failed read resets both values to 0 and the text boxes to "-".
 */
using ComComboBox;
using buttonImage;
using System;
using System.ComponentModel;
using System.IO.Ports;
using System.Windows.Forms;
using System.Threading;
using System.Collections.Generic;
using System.Text;
using System.Reflection;

namespace KRC5FHManager
{
    public class KRC5FHManager : Form
    {
        /// <summary>
        /// Holds 16 bits when built from two reply bytes; showButtonData casts it to ushort,
        /// picture clicks replace it and writeButton_Click sends it.
        /// </summary>
        private int sp1Data;
        private int sp2Data;
        private IContainer components;
        private buttonImageViewClass buttonImageView;
        private ComComboBox.ComComboBox comComboBox;
        private GroupBox selectButtonGroupBox;
        private RadioButton sp2RadioButton;
        private RadioButton sp1RadioButton;
        private TextBox sp1ButtonNumTextBox;
        private TextBox sp2ButtonNumTextBox;
        private Button readButton;
        private Button writeButton;
        private Label label1;
        /// <summary>
        /// Opened through comComboBox at 115200 baud; a reply line missing after the 500 ms
        /// ReadTimeout throws, and the protocol methods catch that.
        /// </summary>
        private SerialPort KRC6_serialPort;

        public KRC5FHManager()
        {
            InitializeComponent();

            Version ver = Assembly.GetExecutingAssembly().GetName().Version;
            this.Text = "KRC-6FS Manager ver " + ver.ToString();

            // Lets the combo box open the port when an entry is picked; index 0 is the state every
            // failure path returns to.
            comComboBox.setComSerialPort(KRC6_serialPort);
            comComboBox.SelectedIndex = 0;
            sp1ButtonNumTextBox.Text = "-";
            sp2ButtonNumTextBox.Text = "-";

            buttonImageView.setButtonData(buttonImageViewClass.ButtonData.ButtonPower, true);
        }

        private void KRC5FHManager_FormClosing(object sender, FormClosingEventArgs e)
        {
            KRC6_serialPort.Close();
        }

        /// <summary>
        /// Reads as soon as a port is chosen, so a port that does not answer is dropped right away
        /// instead of staying open.
        /// </summary>
        private void comComboBox_DropDownClosedAfter(object sender, EventArgs e)
        {
            if (krcReadData() == false)
            {
                comComboBox.SelectedIndex = 0;
                KRC6_serialPort.Close();
                sp1ButtonNumTextBox.Text = "-";
                sp2ButtonNumTextBox.Text = "-";
                sp1Data = 0;
                sp2Data = 0;
            }
        }

        /// <summary>
        /// Fields 1 to 4 of the reply are hex bytes: SP1 low, SP1 high, SP2 low, SP2 high. For
        /// example, "x,34,12,CD,AB" gives sp1Data = 0x12*0x100+0x34 = 0x1234 (4660) and sp2Data =
        /// 0xABCD.
        /// </summary>
        private bool krcReadData()
        {
            var (success, data) = IcsProtocolRead("E6");
            if (!success)
            {
                sp1Data = 0;
                sp2Data = 0;
                showButtonData();
                sp1ButtonNumTextBox.Text = "-";
                sp2ButtonNumTextBox.Text = "-";
                return false;
            }

            string[] dataArray = data.Split(',');
            // A reply with fewer than five fields leaves both values and the display unchanged,
            // yet still returns true.
            if (dataArray.Length > 4)
            {
                // Space to 0
                dataArray[1] = dataArray[1].Replace(" ", "0");
                dataArray[2] = dataArray[2].Replace(" ", "0");
                dataArray[3] = dataArray[3].Replace(" ", "0");
                dataArray[4] = dataArray[4].Replace(" ", "0");
                sp1Data = Convert.ToInt32(dataArray[2], 16) * 0x100 + Convert.ToInt32(dataArray[1], 16);
                sp2Data = Convert.ToInt32(dataArray[4], 16) * 0x100 + Convert.ToInt32(dataArray[3], 16);
                showButtonData();
                sp1ButtonNumTextBox.Text = sp1Data.ToString() + " (" + sp1Data.ToString("X4") + ")";
                sp2ButtonNumTextBox.Text = sp2Data.ToString() + " (" + sp2Data.ToString("X4") + ")";
            }
            return true;
        }

        private byte SumCalc(byte[] bbuf)
        {
            return 0;
        }

        /// <summary>
        /// Adds the ASCII bytes with byte arithmetic, so the sum wraps mod 256. For example,
        /// "\x02E6," gives 0x02+0x45+0x36+0x2C = 0xA9.
        /// </summary>
        private byte SumCalc(string strBuff)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(strBuff);
            byte sum = 0;
            for (int index = 0; index < bytes.Length; ++index)
                sum += bytes[index];
            return sum;
        }

        /// <summary>
        /// The frame is STX, the command, a comma, the checksum in hex, a comma, ETX and CR, and
        /// WriteLine appends the port's NewLine. The first reply line is dropped and the second is
        /// returned. The return is false when the port is closed or any exception occurs.
        /// </summary>
        private (bool, string) IcsProtocolRead(string buf)
        {
            if (KRC6_serialPort.IsOpen == false)
            {
                MessageBox.Show("Serial port not connected", "OPEN ERROR", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return (false, "");
            }
            try
            {
                // Clears leftover bytes so a previous exchange's line is not read as this reply.
                KRC6_serialPort.DiscardInBuffer();
                KRC6_serialPort.DiscardOutBuffer();
                string frame = "\x0002" + buf + ",";
                byte sum = SumCalc(frame);
                // "X" has no padding, so a sum of 0x0A is sent as "A".
                frame = frame + sum.ToString("X") + ",\x0003\r";
                KRC6_serialPort.WriteLine(frame);
                KRC6_serialPort.ReadLine();
                string reply = KRC6_serialPort.ReadLine();
                return (true, reply);
            }
            catch
            {
                MessageBox.Show("Communication terminated abnormally", "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return (false, " ");
            }
        }

        /// <summary>
        /// Succeeds only when the second comma field of the second reply line is exactly "OK". A
        /// reply without a comma throws IndexOutOfRangeException, which the catch turns into an
        /// error box and false.
        /// </summary>
        private bool IcsProtocolWrite(string buf)
        {
            if (KRC6_serialPort.IsOpen == false)
            {
                MessageBox.Show("Serial port not connected", "OPEN ERROR", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                sp1Data = 0;
                sp2Data = 0;
                showButtonData();
                sp1ButtonNumTextBox.Text = "-";
                sp2ButtonNumTextBox.Text = "-";
                return false;
            }
            try
            {
                KRC6_serialPort.DiscardInBuffer();
                KRC6_serialPort.DiscardOutBuffer();
                string frame = "\x0002" + buf + ",";
                SumCalc(frame);
                frame += "  ,\x0003\r";
                KRC6_serialPort.WriteLine(frame);
                Console.WriteLine(KRC6_serialPort.ReadLine());
                string res = KRC6_serialPort.ReadLine();
                Console.WriteLine(res);
                string[] buffArray = res.Split(',');
                if (buffArray[1] == "OK")
                {
                    return true;
                }
                return false;
            }
            catch
            {
                MessageBox.Show("Communication terminated abnormally", "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return false;
            }
        }

        /// <summary>
        /// Both radio buttons raise this, so switching runs it twice, once for the unchecked button
        /// and once for the newly checked one.
        /// </summary>
        private void spRadioButton_CheckedChanged(object sender, EventArgs e)
        {
            if (sp1RadioButton.Checked == true)
            {
                buttonImageView.setButtonData(buttonImageViewClass.ButtonData.ButtonPower, true);
                buttonImageView.setButtonData(buttonImageViewClass.ButtonData.ButtonPlay, false);
            }
            else if (sp2RadioButton.Checked == true)
            {
                buttonImageView.setButtonData(buttonImageViewClass.ButtonData.ButtonPower, false);
                buttonImageView.setButtonData(buttonImageViewClass.ButtonData.ButtonPlay, true);
            }
            else
            {
                buttonImageView.setButtonData(buttonImageViewClass.ButtonData.ButtonPower, false);
                buttonImageView.setButtonData(buttonImageViewClass.ButtonData.ButtonPlay, false);
            }
            showButtonData();
        }

        /// <summary>
        /// Only the selected value's text box is refreshed here; the other box keeps its last text.
        /// </summary>
        private void showButtonData()
        {
            if (sp1RadioButton.Checked == true)
            {
                // The cast keeps only the low 16 bits.
                buttonImageView.setButtonData((ushort)sp1Data);
                sp1ButtonNumTextBox.Text = sp1Data.ToString() + " (" + sp1Data.ToString("X4") + ")";
            }
            else if (sp2RadioButton.Checked == true)
            {
                buttonImageView.setButtonData((ushort)sp2Data);
                sp2ButtonNumTextBox.Text = sp2Data.ToString() + " (" + sp2Data.ToString("X4") + ")";
            }
            else
            {
                buttonImageView.setButtonData((ushort)0);
                sp1ButtonNumTextBox.Text = "-";
                sp2ButtonNumTextBox.Text = "-";
            }
        }

        /// <summary>
        /// The picture's current bits replace the selected value; nothing is sent until WRITE.
        /// </summary>
        private void buttonImageView_ButtonClick(object sender, buttonImageViewClass.ButtonData buttonNum)
        {
            if (sp1RadioButton.Checked == true)
            {
                sp1Data = buttonImageView.getButtonData();
                sp1ButtonNumTextBox.Text = sp1Data.ToString() + " (" + sp1Data.ToString("X4") + ")";
            }
            else if (sp2RadioButton.Checked == true)
            {
                sp2Data = buttonImageView.getButtonData();
                sp2ButtonNumTextBox.Text = sp2Data.ToString() + " (" + sp2Data.ToString("X4") + ")";
            }
        }

        private void readButton_Click(object sender, EventArgs e)
        {
            if (krcReadData() == false)
            {
                comComboBox.SelectedIndex = 0;
                KRC6_serialPort.Close();
                sp1ButtonNumTextBox.Text = "-";
                sp2ButtonNumTextBox.Text = "-";
            }
            else
            {
                MessageBox.Show("Data Read success", "SUCCESS", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
        }

        /// <summary>
        /// Both values are copied first because krcReadData overwrites the fields during
        /// verification.
        /// </summary>
        private void writeButton_Click(object sender, EventArgs e)
        {
            int oldSp1Data = sp1Data;
            int oldSp2Data = sp2Data;
            string strBuf = "F6,";
            // The % 256 and / 256 give the low byte and then the high byte, the order krcReadData
            // parses. For example, 0x1234 becomes "34,12", giving "F6,34,12,CD,AB".
            strBuf += (sp1Data % 256).ToString("X2") + ",";
            strBuf += (sp1Data / 256).ToString("X2") + ",";
            strBuf += (sp2Data % 256).ToString("X2") + ",";
            strBuf += (sp2Data / 256).ToString("X2");

            if (IcsProtocolWrite(strBuf) == true)
            {
                // The pause gives the device time before the read-back.
                Thread.Sleep(500);
                if (krcReadData() == true)
                {
                    if (oldSp1Data == sp1Data && oldSp2Data == sp2Data)
                    {
                        MessageBox.Show("Data Write success", "SUCCESS", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    }
                    else
                    {
                        MessageBox.Show("Data Write False!!", "ERRER", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    }
                }
                else
                {
                    MessageBox.Show("Verify False!!", "ERRER", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
            }
            else
            {
                MessageBox.Show("Data Write False!!", "ERRER", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        private bool sequenceEqualBytes(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return false;
            for (int index = 0; index < a.Length; index++)
            {
                if (a[index] != b[index]) return false;
            }
            return true;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The serial port is created with the components container, so Dispose releases it along
        /// with the form.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(KRC5FHManager));
            this.comComboBox = new ComComboBox.ComComboBox();
            this.selectButtonGroupBox = new System.Windows.Forms.GroupBox();
            this.sp1ButtonNumTextBox = new System.Windows.Forms.TextBox();
            this.sp2ButtonNumTextBox = new System.Windows.Forms.TextBox();
            this.sp2RadioButton = new System.Windows.Forms.RadioButton();
            this.sp1RadioButton = new System.Windows.Forms.RadioButton();
            this.buttonImageView = new buttonImage.buttonImageViewClass();
            this.readButton = new System.Windows.Forms.Button();
            this.writeButton = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.KRC6_serialPort = new System.IO.Ports.SerialPort(this.components);
            this.selectButtonGroupBox.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.buttonImageView)).BeginInit();
            this.SuspendLayout();
            // 
            // comComboBox
            // 
            this.comComboBox.autoComOpenFlag = true;
            this.comComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comComboBox.FormattingEnabled = true;
            this.comComboBox.Items.AddRange(new object[] {
            "Disconect",
            "Disconect",
            "Disconect",
            "Disconect",
            "Disconect",
            "Disconect",
            "Disconect",
            "Disconect",
            "Disconect",
            "Disconect",
            "Disconect",
            "Disconect"});
            this.comComboBox.Location = new System.Drawing.Point(33, 34);
            this.comComboBox.Name = "comComboBox";
            this.comComboBox.Size = new System.Drawing.Size(121, 20);
            this.comComboBox.TabIndex = 1;
            this.comComboBox.DropDownClosedAfter += new System.EventHandler(this.comComboBox_DropDownClosedAfter);
            // 
            // selectButtonGroupBox
            // 
            this.selectButtonGroupBox.Controls.Add(this.sp1ButtonNumTextBox);
            this.selectButtonGroupBox.Controls.Add(this.sp2ButtonNumTextBox);
            this.selectButtonGroupBox.Controls.Add(this.sp2RadioButton);
            this.selectButtonGroupBox.Controls.Add(this.sp1RadioButton);
            this.selectButtonGroupBox.Location = new System.Drawing.Point(173, 15);
            this.selectButtonGroupBox.Name = "selectButtonGroupBox";
            this.selectButtonGroupBox.Size = new System.Drawing.Size(146, 69);
            this.selectButtonGroupBox.TabIndex = 2;
            this.selectButtonGroupBox.TabStop = false;
            this.selectButtonGroupBox.Text = "Select Button";
            // 
            // sp1ButtonNumTextBox
            // 
            this.sp1ButtonNumTextBox.Enabled = false;
            this.sp1ButtonNumTextBox.Location = new System.Drawing.Point(56, 18);
            this.sp1ButtonNumTextBox.Name = "sp1ButtonNumTextBox";
            this.sp1ButtonNumTextBox.Size = new System.Drawing.Size(75, 19);
            this.sp1ButtonNumTextBox.TabIndex = 3;
            this.sp1ButtonNumTextBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            // 
            // sp2ButtonNumTextBox
            // 
            this.sp2ButtonNumTextBox.Enabled = false;
            this.sp2ButtonNumTextBox.Location = new System.Drawing.Point(56, 41);
            this.sp2ButtonNumTextBox.Name = "sp2ButtonNumTextBox";
            this.sp2ButtonNumTextBox.Size = new System.Drawing.Size(75, 19);
            this.sp2ButtonNumTextBox.TabIndex = 4;
            this.sp2ButtonNumTextBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            // 
            // sp2RadioButton
            // 
            this.sp2RadioButton.AutoSize = true;
            this.sp2RadioButton.Location = new System.Drawing.Point(7, 42);
            this.sp2RadioButton.Name = "sp2RadioButton";
            this.sp2RadioButton.Size = new System.Drawing.Size(43, 16);
            this.sp2RadioButton.TabIndex = 1;
            this.sp2RadioButton.Text = "SP2";
            this.sp2RadioButton.UseVisualStyleBackColor = true;
            this.sp2RadioButton.CheckedChanged += new System.EventHandler(this.spRadioButton_CheckedChanged);
            // 
            // sp1RadioButton
            // 
            this.sp1RadioButton.AutoSize = true;
            this.sp1RadioButton.Checked = true;
            this.sp1RadioButton.Location = new System.Drawing.Point(6, 19);
            this.sp1RadioButton.Name = "sp1RadioButton";
            this.sp1RadioButton.Size = new System.Drawing.Size(43, 16);
            this.sp1RadioButton.TabIndex = 0;
            this.sp1RadioButton.TabStop = true;
            this.sp1RadioButton.Text = "SP1";
            this.sp1RadioButton.UseVisualStyleBackColor = true;
            this.sp1RadioButton.CheckedChanged += new System.EventHandler(this.spRadioButton_CheckedChanged);
            // 
            // buttonImageView
            // 
            this.buttonImageView.BackColor = System.Drawing.Color.Transparent;
            this.buttonImageView.Image = ((System.Drawing.Image)(resources.GetObject("buttonImageView.Image")));
            this.buttonImageView.Location = new System.Drawing.Point(18, 100);
            this.buttonImageView.mouseEnable = ((buttonImage.buttonImageViewClass.MouseEnableFlag)((buttonImage.buttonImageViewClass.MouseEnableFlag.OnButtonClickEnable | buttonImage.buttonImageViewClass.MouseEnableFlag.OnOverEnable)));
            this.buttonImageView.Name = "buttonImageView";
            this.buttonImageView.powerButtonFlag = false;
            this.buttonImageView.powerLampColor = System.Drawing.Color.FromArgb(((int)(((byte)(100)))), ((int)(((byte)(130)))), ((int)(((byte)(255)))));
            this.buttonImageView.powerLampFlag = false;
            this.buttonImageView.powerLampPoint = new System.Drawing.Point(200, 160);
            this.buttonImageView.powerLampSize = 15;
            this.buttonImageView.Size = new System.Drawing.Size(400, 300);
            this.buttonImageView.TabIndex = 0;
            this.buttonImageView.TabStop = false;
            this.buttonImageView.ButtonClick += new buttonImage.buttonImageViewClass.buttonImageClickEventHandler(this.buttonImageView_ButtonClick);
            // 
            // readButton
            // 
            this.readButton.Location = new System.Drawing.Point(335, 17);
            this.readButton.Name = "readButton";
            this.readButton.Size = new System.Drawing.Size(75, 30);
            this.readButton.TabIndex = 3;
            this.readButton.Text = "READ";
            this.readButton.UseVisualStyleBackColor = true;
            this.readButton.Click += new System.EventHandler(this.readButton_Click);
            // 
            // writeButton
            // 
            this.writeButton.Location = new System.Drawing.Point(335, 54);
            this.writeButton.Name = "writeButton";
            this.writeButton.Size = new System.Drawing.Size(75, 30);
            this.writeButton.TabIndex = 4;
            this.writeButton.Text = "WRITE";
            this.writeButton.UseVisualStyleBackColor = true;
            this.writeButton.Click += new System.EventHandler(this.writeButton_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(31, 16);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(30, 12);
            this.label1.TabIndex = 5;
            this.label1.Text = "COM";
            // 
            // KRC6_serialPort
            // 
            this.KRC6_serialPort.BaudRate = 115200;
            this.KRC6_serialPort.ReadTimeout = 500;
            this.KRC6_serialPort.WriteTimeout = 100;
            // 
            // KRC5FHManager
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(434, 412);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.writeButton);
            this.Controls.Add(this.readButton);
            this.Controls.Add(this.selectButtonGroupBox);
            this.Controls.Add(this.comComboBox);
            this.Controls.Add(this.buttonImageView);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "KRC5FHManager";
            this.Text = "KRCManager V0010";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.KRC5FHManager_FormClosing);
            this.selectButtonGroupBox.ResumeLayout(false);
            this.selectButtonGroupBox.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.buttonImageView)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
