using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace GEN_RS232_Console.Tests
{
    public class ConsoleTests
    {
        // Runs the supply's stand-in and the console in a fresh folder. Once the console shows its
        // first "Send: ", Unasked is typed at the stand-in and Commands at the console.
        static (string Shown, string Log) Run(string Commands, string Port = "", string Baud = "", string Unasked = "")
        {
            string Folder = Directory.CreateTempSubdirectory().FullName;
            Process Supply = Start("GenesysSupply.dll " + (Port == "" ? "1" : Port), Folder);
            Supply.StandardOutput.ReadLine();
            Process Console = Start("GEN_RS232_Console.dll", Folder);
            StringBuilder Shown = new StringBuilder();
            // Output is read one character at a time on a separate thread because the "Send: "
            // prompt has no newline, so ReadLine would not return; the lock guards Shown against
            // the polling below.
            Thread Reading = new Thread(() =>
            {
                int c;
                while ((c = Console.StandardOutput.Read()) >= 0)
                    lock (Shown) Shown.Append((char)c);
            });
            Reading.Start();

            Console.StandardInput.Write(Port + "\n" + Baud + "\n");
            Console.StandardInput.Flush();
            // If the prompt never appears, SpinUntil gives up after 10 seconds without failing,
            // and the run goes on.
            SpinWait.SpinUntil(() => { lock (Shown) return Shown.ToString().Contains("Send: "); }, 10000);
            Supply.StandardInput.Write(Unasked);
            Supply.StandardInput.Flush();
            Thread.Sleep(300);
            Console.StandardInput.Write(Commands);
            Console.StandardInput.Close();

            bool Exited = Console.WaitForExit(30000);
            Supply.Kill();
            if (!Exited)
                Console.Kill();
            Reading.Join();
            Assert.True(Exited);
            string Log = File.ReadAllText(Path.Combine(Folder, "temp232.txt"));
            Directory.Delete(Folder, true);
            return (Shown.ToString(), Log);
        }

        static Process Start(string Arguments, string Folder)
        {
            ProcessStartInfo Info = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, Arguments));
            Info.WorkingDirectory = Folder;
            Info.RedirectStandardInput = true;
            Info.RedirectStandardOutput = true;
            return Process.Start(Info);
        }

        [Fact]
        public void OpenPortTakesDefaultsOrTypedAnswers()
        {
            // "x\n" alone answers both questions with empty lines, which gives COM 1 and 9600.
            Assert.Contains("\nOpening:  COM:  1\nOpening:  BAUD: 9600\n", Run("x\n").Log);
            Assert.Contains("\nOpening:  COM:  2\nOpening:  BAUD: 19200\n", Run("x\n", "2", "19200").Log);
        }

        [Fact]
        public void SendShowsAndLogsTheReply()
        {
            var Result = Run("ADR 6\nPV 5\n PV? \nx\n");
            Assert.Contains("    \\ 5.000\n", Result.Shown);
            Assert.Contains("Send: PV?\n    \\ 5.000\n", Result.Log);
        }

        [Fact]
        public void TimeOutIsShownAndLoggedAndTheSessionGoesOn()
        {
            // The first PV? gets no answer and times out, and the following ADR 6 still gets OK.
            var Result = Run("PV?\nADR 6\nx\n");
            Assert.Contains("**** TMO Error **", Result.Shown);
            Assert.Contains("Send: PV?\n      **** TMO Error ** \nSend: ADR 6\n    \\ OK\n", Result.Log);
        }

        [Fact]
        public void ExtraCharsAreShownAndLoggedWithOrWithoutCarriageReturn()
        {
            var Result = Run("PV?\nADR 6\nx\n", Unasked: "one\ntwo\nnoise");
            Assert.Contains("    \\ one\n      **** Extra Chars: \"two\n\"\n      **** Extra Chars: \"noise\n", Result.Shown);
            Assert.Contains("Send: PV?\n    \\ one\n      **** Extra Chars: \"\ntwo\n\"\n      **** Extra Chars: \"\nnoise\n\"\nSend: ADR 6\n    \\ OK\n", Result.Log);
            Assert.EndsWith("\nClosing\n", Result.Log);
        }

        [Fact]
        public void CommentIsNeitherSentNorLogged()
        {
            // If "// PV 9" were sent, the PV? that follows would give 9.000.
            string Log = Run("ADR 6\nPV 5\n// PV 9\nPV?\nx\n").Log;
            Assert.DoesNotContain("//", Log);
            Assert.Contains("Send: PV?\n    \\ 5.000\n", Log);
        }

        [Fact]
        public void ExitClosesThePortAndWaitsForEnter()
        {
            var Result = Run("x\n");
            Assert.Contains("Press <Enter> to close console and quit.", Result.Shown);
            Assert.EndsWith("\nClosing\n", Result.Log);
        }
    }
}
