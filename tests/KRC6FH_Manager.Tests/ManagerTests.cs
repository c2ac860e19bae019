using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using buttonImage;
using Xunit;
using ManagerForm = KRC5FHManager.KRC5FHManager;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KRC6FH_Manager.Tests
{
    /// <summary>
    /// The form's jobs, each through the form as Program creates it, against the receiver
    /// stand-in on a pseudo-terminal that holds SP1 0x1234 and SP2 0x0741.
    /// </summary>
    public class ManagerTests : IDisposable
    {
        private const string receiverPort = "/dev/ttyUSB90";
        private const BindingFlags instance = BindingFlags.Instance | BindingFlags.NonPublic;

        /// <summary>
        /// Keyed by link path; Add throws if the same port is started twice in one test.
        /// </summary>
        private readonly Dictionary<string, Process> receivers = new Dictionary<string, Process>();
        private readonly ManagerForm form;

        public ManagerTests()
        {
            form = new ManagerForm();
            form.Show();
            startReceiver(receiverPort);
        }

        public void Dispose()
        {
            form.Dispose();
            foreach (KeyValuePair<string, Process> receiver in receivers)
            {
                receiver.Value.Kill();
                receiver.Value.WaitForExit();
                File.Delete(receiver.Key);
            }
        }

        [DllImport("libc")]
        private static extern int kill(int pid, int signal);

        private Process startReceiver(string port)
        {
            File.Delete(port);
            string stub = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ReceiverStub.exe");
            Process receiver = Process.Start(new ProcessStartInfo("mono", "\"" + stub + "\" " + port + " 1234 0741") { UseShellExecute = false });
            receivers.Add(port, receiver);
            // Waits at most 100 × 100 ms; if the link never appears it returns anyway and the test
            // fails later.
            for (int wait = 0; !File.Exists(port) && wait < 100; wait++)
            {
                System.Threading.Thread.Sleep(100);
            }
            return receiver;
        }

        private T field<T>(string name)
        {
            // Reads a private instance field of the form by name; a wrong name makes GetValue fail
            // on null.
            return (T)typeof(ManagerForm).GetField(name, instance).GetValue(form);
        }

        private ComComboBox.ComComboBox comList => field<ComComboBox.ComComboBox>("comComboBox");
        private buttonImageViewClass view => field<buttonImageViewClass>("buttonImageView");
        private SerialPort port => field<SerialPort>("KRC6_serialPort");
        private string sp1Text => field<TextBox>("sp1ButtonNumTextBox").Text;
        private string sp2Text => field<TextBox>("sp2ButtonNumTextBox").Text;

        // Runs a user's action and closes each message box it shows, as "caption: text".
        private static List<string> messages(Action action)
        {
            // The Windows Forms timer ticks on the UI thread, so it fires inside the message box's
            // own modal loop while the action is blocked.
            List<string> shown = new List<string>();
            using (Timer timer = new Timer { Interval = 50 })
            {
                timer.Tick += (sender, e) =>
                {
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                    {
                        // The box is found by its type name, and its text is read from its private
                        // msgbox_text field.
                        shown.Add(box.Text + ": " + box.GetType().GetField("msgbox_text", instance).GetValue(box));
                        box.Close();
                    }
                };
                timer.Start();
                action();
            }
            return shown;
        }

        // Opens the COM list, picks the port and closes the list, as a user does.
        private List<string> choosePort(string name)
        {
            return messages(() =>
            {
                // Opening the list relists the ports, so the name can only be selected after this
                // line.
                comList.DroppedDown = true;
                comList.SelectedItem = name;
                // Closing the list opens the chosen port when the list's autoComOpenFlag is set.
                comList.DroppedDown = false;
            });
        }

        // The middle of Up, of Square and of the power key on the picture.
        private static readonly Point up = new Point(90, 116);
        private static readonly Point square = new Point(258, 150);
        /// <summary>
        /// Power's area is (150,220,48,28); its bit 0x10000 lies above the 16-bit word, so clicks
        /// on it change nothing.
        /// </summary>
        private static readonly Point power = new Point(174, 234);

        private static void click(buttonImageViewClass target, Point point)
        {
            // Calls the protected OnMouseClick directly, with one left click at the point.
            typeof(buttonImageViewClass).GetMethod("OnMouseClick", instance).Invoke(target, new object[] { new MouseEventArgs(MouseButtons.Left, 1, point.X, point.Y, 0) });
        }

        [Fact]
        public void StartShowsTitleDisconnectedListAndSp1()
        {
            Assert.StartsWith("KRC-6FS Manager ver", form.Text);
            Assert.Equal("Disconect", comList.Text);
            Assert.True(field<RadioButton>("sp1RadioButton").Checked);
            Assert.True(view.powerButtonFlag);
        }

        [Fact]
        public void ChoosingThePortOpensItAndReadsBothValues()
        {
            Assert.Empty(choosePort(receiverPort));
            Assert.True(port.IsOpen);
            // Shown as decimal, then four hex digits: 0x1234 is 4660.
            Assert.Equal("4660 (1234)", sp1Text);
            Assert.Equal("1857 (0741)", sp2Text);
            Assert.Equal(0x1234, view.getButtonData());
        }

        [Fact]
        public void ReadShowsTheReceiversValues()
        {
            choosePort(receiverPort);
            // Up adds bit 0x0001 on the view only (0x1235); READ must bring back 0x1234.
            click(view, up);
            Assert.Equal(new[] { "SUCCESS: Data Read success" }, messages(field<Button>("readButton").PerformClick));
            Assert.Equal("4660 (1234)", sp1Text);
            Assert.Equal(0x1234, view.getButtonData());
        }

        [Fact]
        public void ChoosingSp2ShowsItsValueAndLightsPlay()
        {
            choosePort(receiverPort);
            field<RadioButton>("sp2RadioButton").Checked = true;
            // 0x0741 has Up set, so the click below clears it: 0x0740 is 1856, and SP1 stays as it
            // was.
            Assert.Equal(0x0741, view.getButtonData());
            Assert.False(view.powerButtonFlag);
            click(view, up);
            Assert.Equal("1856 (0740)", sp2Text);
            Assert.Equal("4660 (1234)", sp1Text);
        }

        [Fact]
        public void ClickingAKeyAddsItAndClickingAgainDropsIt()
        {
            choosePort(receiverPort);
            // Square is bit 0x0100: 0x1234 becomes 0x1334 (4916), and a second click clears it
            // again.
            click(view, square);
            Assert.Equal("4916 (1334)", sp1Text);
            click(view, square);
            Assert.Equal("4660 (1234)", sp1Text);
        }

        [Fact]
        public void WriteSendsBothValuesAndVerifies()
        {
            choosePort(receiverPort);
            // SP1 gains Up (0x1235 = 4661); SP2 0x0741 already has Square, so the click clears it
            // to 0x0641 (1601).
            click(view, up);
            field<RadioButton>("sp2RadioButton").Checked = true;
            click(view, square);
            Assert.Equal(new[] { "SUCCESS: Data Write success" }, messages(field<Button>("writeButton").PerformClick));

            // READ shows what the receiver holds now.
            messages(field<Button>("readButton").PerformClick);
            Assert.Equal("4661 (1235)", sp1Text);
            Assert.Equal("1601 (0641)", sp2Text);
        }

        [Fact]
        public void ClosingTheFormClosesThePort()
        {
            choosePort(receiverPort);
            form.Close();
            Assert.False(port.IsOpen);
        }

        [Fact]
        public void ReadWithNoPortChosenReportsIt()
        {
            Assert.Equal(new[] { "OPEN ERROR: Serial port not connected" }, messages(field<Button>("readButton").PerformClick));
            Assert.Equal("-", sp1Text);
            Assert.Equal("-", sp2Text);
        }

        [Fact]
        public void PortWhereNothingAnswersIsDropped()
        {
            const string silentPort = "/dev/ttyUSB91";
            Process silent = startReceiver(silentPort);
            kill(silent.Id, 19);
            Assert.Equal(new[] { "ERROR: Communication terminated abnormally" }, choosePort(silentPort));
            Assert.Equal("Disconect", comList.Text);
            Assert.False(port.IsOpen);
        }

        [Fact]
        public void PortThatDoesNotOpenIsDropped()
        {
            const string badPort = "/dev/ttyUSB92";
            File.Delete(badPort);
            // A plain empty file under a ttyUSB name is listed as a port but is not a terminal, so
            // opening it fails.
            File.WriteAllText(badPort, "");
            try
            {
                Assert.Equal(new[] { "OPEN ERROR: Serial port not connected" }, choosePort(badPort));
                Assert.Equal("Disconect", comList.Text);
                Assert.False(port.IsOpen);
            }
            finally
            {
                File.Delete(badPort);
            }
        }

        [Fact]
        public void ViewKeepsPowerAndPlayAndIgnoresClicksOutsideTheWord()
        {
            // A standalone view with clicks enabled and hover off, so only the click rules are
            // tested.
            buttonImageViewClass target = new buttonImageViewClass { mouseEnable = buttonImageViewClass.MouseEnableFlag.OnButtonClickEnable };
            int clicks = 0;
            target.ButtonClick += (sender, key) => clicks++;
            target.setButtonData(buttonImageViewClass.ButtonData.ButtonPower, true);
            // Setting the word keeps power, which lies above the word's 16 bits.
            target.setButtonData((ushort)0x1234);
            Assert.True(target.powerButtonFlag);
            Assert.Equal(0x1234, target.getButtonData());

            click(target, power);
            // (200,80) lies in no key area, so neither click toggles a key or raises ButtonClick.
            click(target, new Point(200, 80));
            Assert.True(target.powerButtonFlag);
            Assert.Equal(0x1234, target.getButtonData());
            Assert.Equal(0, clicks);
        }
    }
}
