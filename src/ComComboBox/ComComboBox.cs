using System;
using System.IO.Ports;
using System.Windows.Forms;

namespace ComComboBox
{
    /// <summary>
    /// The list where the serial port is picked: entry 0 is "Disconect", the others are the
    /// machine's serial ports, listed anew each time the list opens.
    /// </summary>
    public class ComComboBox : ComboBox
    {
        private SerialPort serialPort;

        /// <summary>
        /// When set, closing the list closes the port and opens the one that was chosen.
        /// </summary>
        public bool autoComOpenFlag { get; set; }

        /// <summary>
        /// Raised when the list has closed, after the chosen port was opened.
        /// </summary>
        public event EventHandler DropDownClosedAfter;

        public void setComSerialPort(SerialPort port)
        {
            serialPort = port;
        }

        protected override void OnDropDown(EventArgs e)
        {
            // The entry shown stays chosen if it is still there, else the list goes back to
            // "Disconect".
            object selected = SelectedItem;
            Items.Clear();
            Items.Add("Disconect");
            Items.AddRange(SerialPort.GetPortNames());
            SelectedIndex = Math.Max(0, Items.IndexOf(selected));
            base.OnDropDown(e);
        }

        protected override void OnDropDownClosed(EventArgs e)
        {
            base.OnDropDownClosed(e);
            if (autoComOpenFlag)
            {
                serialPort.Close();
                if (SelectedIndex > 0)
                {
                    serialPort.PortName = (string)SelectedItem;
                    try
                    {
                        serialPort.Open();
                    }
                    catch (Exception ex)
                    {
                        // The port stays closed; the handler of DropDownClosedAfter reports it.
                        Console.WriteLine(ex.Message);
                    }
                }
            }
            DropDownClosedAfter?.Invoke(this, e);
        }
    }
}
