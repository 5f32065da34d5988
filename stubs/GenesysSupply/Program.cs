// GenesysSupply: a plain stand-in for a Genesys supply, for trying and testing the console without one.
// It links COM<n> in the current folder to a pseudo-terminal and answers there like an addressed supply.
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace GenesysSupply
{
    class Program
    {
        [DllImport("libc")]
        static extern int openpty(out int master, out int slave, IntPtr name, IntPtr termp, IntPtr winp);

        [DllImport("libc")]
        static extern IntPtr ttyname(int fd);

        [DllImport("libc")]
        static extern int read(int fd, byte[] buf, int count);

        [DllImport("libc")]
        static extern int write(int fd, byte[] buf, int count);

        static int Master;
        static bool Addressed = false;
        static bool Output = false;
        static double Volts = 0;

        static void Main(string[] args)
        {
            string PortNum = args.Length > 0 ? args[0] : "1";
            int Slave;
            openpty(out Master, out Slave, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            string Device = Marshal.PtrToStringAnsi(ttyname(Slave));
            File.Delete("COM" + PortNum);
            File.CreateSymbolicLink("COM" + PortNum, Device);
            Console.WriteLine("COM{0} -> {1}", PortNum, Device);

            // Text typed on standard input goes out unasked as it comes, each newline as a carriage return.
            new Thread(() =>
            {
                Stream Input = Console.OpenStandardInput();
                byte[] Typed = new byte[256];
                int Length;
                while ((Length = Input.Read(Typed, 0, Typed.Length)) > 0)
                    Send(Encoding.ASCII.GetString(Typed, 0, Length).Replace('\n', '\r'));
            }).Start();

            string Command = "";
            byte[] Received = new byte[1];
            while (read(Master, Received, 1) > 0)
            {
                if (Received[0] != '\r')
                    Command += (char)Received[0];
                else
                {
                    string Reply = Answer(Command.Trim().ToUpper());
                    Command = "";
                    if (Reply != null)
                        Send(Reply + "\r");
                }
            }
        }

        static void Send(string Text)
        {
            byte[] Bytes = Encoding.ASCII.GetBytes(Text);
            write(Master, Bytes, Bytes.Length);
        }

        // An unaddressed supply stays silent until ADR <address> arrives.
        static string Answer(string Command)
        {
            string[] Words = Command.Split(' ');
            string Value = Words[Words.Length - 1];
            double Number = 0;
            bool IsNumber = Words.Length == 2 && double.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out Number);

            // Any numeric ADR addresses this stub, and it then stays addressed; a real supply
            // answers only when the address matches its own.
            Addressed |= Words[0] == "ADR" && IsNumber;
            if (!Addressed)
                return null;
            if (Command == "PV?" || Command == "MV?")
                return (Command == "PV?" || Output ? Volts : 0).ToString("0.000", CultureInfo.InvariantCulture);
            if (Command == "OUT?")
                return Output ? "ON" : "OFF";

            if (Words[0] == "PV" && IsNumber)
                Volts = Number;
            else if (Command == "OUT 1" || Command == "OUT ON" || Command == "OUT 0" || Command == "OUT OFF")
                Output = Command == "OUT 1" || Command == "OUT ON";
            else if (Words[0] != "ADR" || !IsNumber)
                return "C01";
            return "OK";
        }
    }
}
