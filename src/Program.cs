/*
 * An interactive serial console opens the COM port and baud rate the user types and sends each
 * typed line to the device with a carriage return. After each send it waits up to two seconds for
 * one carriage-return-terminated reply. Before each prompt it reads out and shows any bytes that
 * arrived unasked. All traffic is echoed to the console and logged to temp232.txt until the user
 * enters X.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Threading;

namespace GEN_RS232_Console
{
    class Program
    {
        static void Main(string[] args)
        {
            string inputString;
            string exitString = "X";
            String PortNum = "1";
            String BAUD_Rate = "9600";

            Console.WriteLine("\n");
            Console.WriteLine("Genesys: RS-232 Console program v08.");
            Console.WriteLine("-----  Enter \"X\" to exit.  ------");
            Console.WriteLine(" ");

            Console.WriteLine("Enter COM Port number.");
            Console.Write("        (default \"COM1\") --> ");
            PortNum = Console.ReadLine();
            // An empty entry falls back to port 1, and the number is joined as typed, so "3"
            // becomes "COM3".
            if(PortNum.Length == 0)     PortNum = "1";

            Console.WriteLine("Enter BAUD rate.");
            Console.Write("        (default \"9600\") --> ");
            BAUD_Rate  = Console.ReadLine();
            if(BAUD_Rate.Length == 0)   BAUD_Rate = "9600";

            Console.WriteLine(" ");

            SerialPort Com_Port = new SerialPort();
            Com_Port.PortName = "COM" + PortNum;
            // A non-numeric baud entry makes Convert.ToInt32 throw here, before the port is
            // opened.
            Com_Port.BaudRate = Convert.ToInt32(BAUD_Rate);
            // With this setting, WriteLine ends each command with a carriage return and ReadLine
            // returns at the first carriage return.
            Com_Port.NewLine = "\r";    //Genesys Protocol.
            Com_Port.ReadTimeout = 2000;

            Com_Port.Open();

            // FileMode.Create empties any existing log, so the seek to the end below lands at
            // position 0.
            FileStream PlotFile = new FileStream("temp232.txt", FileMode.Create, FileAccess.Write);
            StreamWriter Rs_232_Stream = new StreamWriter(PlotFile);
            Rs_232_Stream.AutoFlush = true;

            Rs_232_Stream.BaseStream.Seek(0, SeekOrigin.End);
            Rs_232_Stream.WriteLine("GEN RS-232 Console Capture.");
            Rs_232_Stream.WriteLine("{0} {1}", System.DateTime.Now.ToLongTimeString(), System.DateTime.Now.ToLongDateString());
            Rs_232_Stream.WriteLine("---------------------------");
            Rs_232_Stream.WriteLine("Opening:  COM:  {0}", PortNum);
            Rs_232_Stream.WriteLine("Opening:  BAUD: {0}", BAUD_Rate);
            Rs_232_Stream.Flush();

            while(true)
            {
                // Bytes still waiting here came without a new command, such as a reply that
                // arrived after a TMO error or extra reply lines. They are shown and logged before
                // the prompt, one line per pass.
                while (Com_Port.BytesToRead > 0)
                {
                    Console.Write("      **** Extra Chars: \"");
                    // If the leftover text has no carriage return, this read waits for the 2000 ms
                    // timeout, and then the text is taken as it stands.
                    try
                    {
                        inputString = Com_Port.ReadLine();
                    }
                    catch (System.TimeoutException)
                    {
                        inputString = Com_Port.ReadExisting();
                    }
                    Console.WriteLine(inputString);
                    Console.WriteLine("\"");

                    Rs_232_Stream.WriteLine("      **** Extra Chars: \"");
                    Rs_232_Stream.WriteLine("{0}", inputString);
                    Rs_232_Stream.WriteLine("\"");
                    System.Threading.Thread.Sleep(100);
                }
                Console.Write("Send: ");

                // Read incoming text

                inputString = Console.ReadLine();


                // ToUpper lets "x" exit too, and a null from ReadLine at end of input also stops
                // the loop.
                if (inputString == null || string.Equals(inputString.ToUpper(),exitString))
                    break;

                else if (inputString.IndexOf("//") >= 0)
                {

                }
                else
                {
                    // Lines containing "//" never get this far, so they are neither sent nor
                    // logged.
                    inputString = inputString.Trim();
                    Com_Port.WriteLine(inputString);

                    Rs_232_Stream.WriteLine("Send: {0}", inputString);

                    try
                    {
                        // Only the first reply line is read here. Any further lines stay buffered
                        // and appear as Extra Chars on the next pass.
                        inputString = Com_Port.ReadLine();
                        Console.Write("    \\ ");
                        Console.WriteLine(inputString);

                        Rs_232_Stream.Write("    \\ ");
                        Rs_232_Stream.WriteLine(inputString);

                    }
                    catch (System.TimeoutException)
                    {
                        Console.WriteLine("      **** TMO Error ** ");
                        Rs_232_Stream.WriteLine("      **** TMO Error ** ");
                    }

                    System.Threading.Thread.Sleep(100);

                }
            }
                // The port is closed before the log, so the final "Closing" entry is written after
                // serial traffic stops.
                Com_Port.Close();
                Rs_232_Stream.WriteLine("Closing");
                Rs_232_Stream.Close();
                PlotFile.Close();

                Console.WriteLine("\nPress <Enter> to close console and quit.");
                inputString = Console.ReadLine();

            }
        }
    }
