// Stand-in for the receiver, a device on a serial line that no machine here has. It makes a
// pseudo-terminal pair, links the program's side at the name given on its command line (a
// /dev/ttyUSB<N> name, so that SerialPort.GetPortNames() lists it), holds SP1 and SP2 and
// answers the program's E6 (read) and F6 (write) frames. It runs until it is stopped.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace ReceiverStub
{
    static class Program
    {
        [DllImport("libc")]
        private static extern int openpty(out int master, out int slave, IntPtr name, IntPtr termios, IntPtr winsize);

        [DllImport("libc")]
        private static extern IntPtr ptsname(int fd);

        [DllImport("libc")]
        private static extern int tcgetattr(int fd, byte[] termios);

        [DllImport("libc")]
        private static extern void cfmakeraw(byte[] termios);

        [DllImport("libc")]
        private static extern int tcsetattr(int fd, int action, byte[] termios);

        [DllImport("libc")]
        private static extern int symlink(string target, string link);

        [DllImport("libc")]
        private static extern int read(int fd, byte[] buffer, int count);

        [DllImport("libc")]
        private static extern int write(int fd, byte[] buffer, int count);

        private static ushort sp1;
        private static ushort sp2;

        // Usage: ReceiverStub.exe /dev/ttyUSB<N> [SP1 in hex] [SP2 in hex]
        static void Main(string[] args)
        {
            string link = args[0];
            sp1 = args.Length > 1 ? Convert.ToUInt16(args[1], 16) : (ushort)0;
            sp2 = args.Length > 2 ? Convert.ToUInt16(args[2], 16) : (ushort)0;

            // The stand-in keeps the program's side open too, so the program can close and
            // open it again; that side passes every byte as it is.
            int master, slave;
            if (openpty(out master, out slave, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero) != 0)
            {
                throw new IOException("openpty failed");
            }
            byte[] termios = new byte[256];
            tcgetattr(slave, termios);
            cfmakeraw(termios);
            tcsetattr(slave, 0, termios);
            File.Delete(link);
            symlink(Marshal.PtrToStringAnsi(ptsname(master)), link);
            Console.CancelKeyPress += (sender, e) => File.Delete(link);
            Console.WriteLine("receiver on " + link + ", SP1 " + sp1.ToString("X4") + ", SP2 " + sp2.ToString("X4"));

            StringBuilder line = new StringBuilder();
            byte[] buffer = new byte[256];
            int count;
            while ((count = read(master, buffer, buffer.Length)) > 0)
            {
                foreach (char c in Encoding.ASCII.GetString(buffer, 0, count))
                {
                    line.Append(c);
                    if (c == '\n')
                    {
                        // The frame goes back first, then the reply, if there is one.
                        string frame = line.ToString();
                        line.Clear();
                        Console.WriteLine("read " + visible(frame));
                        send(master, frame);
                        string reply = answer(frame);
                        if (reply != null)
                        {
                            send(master, reply);
                        }
                    }
                }
            }
        }

        private static void send(int master, string text)
        {
            Console.WriteLine("sent " + visible(text));
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            write(master, bytes, bytes.Length);
        }

        private static string visible(string text)
        {
            return text.Replace("\x0002", "<STX>").Replace("\x0003", "<ETX>").Replace("\r", "<CR>").Replace("\n", "<LF>");
        }

        private static string answer(string frame)
        {
            string[] fields = frame.Split(',');
            if (fields[0] == "\x0002E6")
            {
                // Low byte first, each two hex digits with a space for a leading zero, then the
                // checksum as the program computes one: the byte sum, in hex with no padding.
                string reply = "\x0002E6," + hexByte(sp1 % 256) + "," + hexByte(sp1 / 256) + ","
                    + hexByte(sp2 % 256) + "," + hexByte(sp2 / 256) + ",";
                byte sum = 0;
                foreach (byte b in Encoding.ASCII.GetBytes(reply))
                {
                    sum += b;
                }
                return reply + sum.ToString("X") + ",\x0003\r\n";
            }
            if (fields[0] == "\x0002F6" && fields.Length > 4)
            {
                sp1 = (ushort)(Convert.ToInt32(fields[2], 16) * 0x100 + Convert.ToInt32(fields[1], 16));
                sp2 = (ushort)(Convert.ToInt32(fields[4], 16) * 0x100 + Convert.ToInt32(fields[3], 16));
                return "\x0002F6,OK,\x0003\r\n";
            }
            return null;
        }

        private static string hexByte(int value)
        {
            return string.Format("{0,2:X}", value);
        }
    }
}
