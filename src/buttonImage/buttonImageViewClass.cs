using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace buttonImage
{
    /// <summary>
    /// The picture of the controller: it shows which keys are lit and lets the user click keys of
    /// the 16-bit button word in and out.
    /// </summary>
    public class buttonImageViewClass : PictureBox
    {
        /// <summary>
        /// The keys of the button word with their bits; ButtonPower and ButtonPlay, the SP1 and
        /// SP2 keys themselves, lie above the word.
        /// </summary>
        public enum ButtonData
        {
            Up = 0x0001,
            Down = 0x0002,
            Right = 0x0004,
            Left = 0x0008,
            Triangle = 0x0010,
            Cross = 0x0020,
            Circle = 0x0040,
            Square = 0x0100,
            S1 = 0x0200,
            S2 = 0x0400,
            S3 = 0x0800,
            S4 = 0x1000,
            ButtonPower = 0x10000,
            ButtonPlay = 0x20000
        }

        [Flags]
        public enum MouseEnableFlag
        {
            OnButtonClickEnable = 0x01,
            OnOverEnable = 0x02
        }

        public delegate void buttonImageClickEventHandler(object sender, ButtonData buttonNum);

        /// <summary>
        /// Raised after a click has toggled a key of the word.
        /// </summary>
        public event buttonImageClickEventHandler ButtonClick;

        // Where each key stands on the 400x300 picture: direction keys on the left, symbol keys
        // on the right, S1 to S4 at the top corners, power and play in the middle.
        private static readonly Dictionary<ButtonData, Rectangle> keyAreas = new Dictionary<ButtonData, Rectangle>
        {
            { ButtonData.Up, new Rectangle(70, 100, 40, 32) },
            { ButtonData.Down, new Rectangle(70, 168, 40, 32) },
            { ButtonData.Left, new Rectangle(28, 134, 40, 32) },
            { ButtonData.Right, new Rectangle(112, 134, 40, 32) },
            { ButtonData.Triangle, new Rectangle(286, 100, 52, 32) },
            { ButtonData.Cross, new Rectangle(286, 168, 52, 32) },
            { ButtonData.Square, new Rectangle(232, 134, 52, 32) },
            { ButtonData.Circle, new Rectangle(340, 134, 52, 32) },
            { ButtonData.S1, new Rectangle(10, 10, 50, 26) },
            { ButtonData.S2, new Rectangle(70, 10, 50, 26) },
            { ButtonData.S3, new Rectangle(280, 10, 50, 26) },
            { ButtonData.S4, new Rectangle(340, 10, 50, 26) },
            { ButtonData.ButtonPower, new Rectangle(150, 220, 48, 28) },
            { ButtonData.ButtonPlay, new Rectangle(202, 220, 48, 28) }
        };

        private const int wordMask = 0xFFFF;

        // The lit keys, each by its ButtonData bit.
        private int litKeys;
        private ButtonData? overKey;

        public MouseEnableFlag mouseEnable { get; set; }

        public bool powerButtonFlag
        {
            get { return (litKeys & (int)ButtonData.ButtonPower) != 0; }
            set { setButtonData(ButtonData.ButtonPower, value); }
        }

        public bool powerLampFlag { get; set; }

        public Color powerLampColor { get; set; }

        public Point powerLampPoint { get; set; }

        public int powerLampSize { get; set; }

        public void setButtonData(ButtonData button, bool lit)
        {
            litKeys = lit ? litKeys | (int)button : litKeys & ~(int)button;
            Invalidate();
        }

        /// <summary>
        /// Lights exactly the keys whose bits are set in the word; power and play stay as they are.
        /// </summary>
        public void setButtonData(ushort data)
        {
            int wordKeys = 0;
            foreach (ButtonData key in keyAreas.Keys)
            {
                if ((int)key <= wordMask && (data & (int)key) != 0)
                {
                    wordKeys |= (int)key;
                }
            }
            litKeys = (litKeys & ~wordMask) | wordKeys;
            Invalidate();
        }

        public ushort getButtonData()
        {
            return (ushort)(litKeys & wordMask);
        }

        private ButtonData? keyAt(Point point)
        {
            foreach (KeyValuePair<ButtonData, Rectangle> key in keyAreas)
            {
                if (key.Value.Contains(point))
                {
                    return key.Key;
                }
            }
            return null;
        }

        protected override void OnPaint(PaintEventArgs pe)
        {
            base.OnPaint(pe);
            using (StringFormat centered = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                foreach (KeyValuePair<ButtonData, Rectangle> key in keyAreas)
                {
                    if ((litKeys & (int)key.Key) != 0)
                    {
                        pe.Graphics.FillRectangle(Brushes.Orange, key.Value);
                    }
                    pe.Graphics.DrawRectangle(overKey == key.Key ? Pens.Red : Pens.Black, key.Value);
                    pe.Graphics.DrawString(key.Key.ToString().Replace("Button", ""), Font, Brushes.Black, key.Value, centered);
                }
            }
            if (powerLampFlag)
            {
                using (SolidBrush lamp = new SolidBrush(powerLampColor))
                {
                    pe.Graphics.FillEllipse(lamp, powerLampPoint.X - powerLampSize / 2, powerLampPoint.Y - powerLampSize / 2, powerLampSize, powerLampSize);
                }
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            ButtonData? key = (mouseEnable & MouseEnableFlag.OnOverEnable) != 0 ? keyAt(e.Location) : null;
            if (key != overKey)
            {
                overKey = key;
                Invalidate();
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            overKey = null;
            Invalidate();
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            ButtonData? key = keyAt(e.Location);
            // Only keys of the word toggle; power, play and the space between keys do nothing.
            if ((mouseEnable & MouseEnableFlag.OnButtonClickEnable) != 0 && key != null && (int)key <= wordMask)
            {
                setButtonData(key.Value, (litKeys & (int)key) == 0);
                ButtonClick?.Invoke(this, key.Value);
            }
        }
    }
}
