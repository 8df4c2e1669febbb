/*
 * Sends USSD requests to a modem over a serial port and prints the decoded replies. Main reads the
 * first argument either as a help switch or as a port name, matched case-insensitively against the
 * system's ports; each later argument is wrapped in an AT+CUSD command. PortPolling opens the
 * port, runs QueryModem for each command in order and closes the port in a finally block.
 * QueryModem waits a fixed time, reads whatever has arrived and passes it to FormatAnswer.
 * FormatAnswer takes the quoted part of the reply and turns groups of four hex digits into
 * characters.
 */
using System;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;

namespace ComPortPolling
{
    class Program
    {
        /// <summary>
        /// Each USSD code goes between these two strings; PortPolling strips them again to show the
        /// code alone.
        /// </summary>
        public static readonly string COMMAND_PREFIX = @"AT+CUSD=1,";
        public static readonly string COMMAND_POSTFIX = @",15";

        static void Main(string[] args)
        {
            string[] commands = null;
            string[] portnames = SerialPort.GetPortNames();
            string portname = null;
            SerialPort workingPort = null;

            // Parameter of command line
            string param = (args.Length == 0)? null : args[0].Trim().ToUpper();

            // With no arguments the parameter is null, so the English help is shown. A help switch
            // ignores any arguments after it.
            switch (param)
            {
                case null:
                case "/H":
                case "/HELP":
                case "-H":
                case "-HELP":
                case "/?":
                    ShowInstruction();
                    break;

                case "/R":
                    ShowInstructionRus();
                    break;

                default:
                    // Specify parameters of serial port
                    if (args.Length > 1) commands = new string[args.Length - 1];
                    else
                    {
                        // A port with no command leaves nothing to send, so usage is shown and the
                        // switch is left before any port is looked up.
                        Console.WriteLine("You need to specify at least two parameters: port number and USSD command.\n");
                        ShowInstruction();
                        break;
                    }

                    // Filling commands for sending to modem and specification of serial port
                    int i = 0;
                    // Argument 0 is the port and argument i goes to commands[i - 1]; for "com3
                    // *100#", commands[0] becomes "AT+CUSD=1,*100#,15".
                    foreach (string strCommand in args)
                    {
                        if (i == 0)
                        {
                            // Upper-cased and compared with each system name upper-cased, so the
                            // match ignores case; the port is opened under the system's own name.
                            portname = strCommand.Trim().ToUpper();
                            foreach (string pn in portnames)
                            {
                                if (portname == pn.ToUpper())
                                {
                                    workingPort = new SerialPort();

                                    workingPort.PortName = pn;
                                    // A write that cannot finish within 500 ms throws a
                                    // TimeoutException, which PortPolling catches and prints.
                                    workingPort.WriteTimeout = 500;
                                    workingPort.ReadTimeout = 500;
                                    workingPort.BaudRate = 115000;
                                    workingPort.Parity = Parity.None;
                                    workingPort.DataBits = 8;
                                    workingPort.StopBits = StopBits.One;
                                    workingPort.Handshake = Handshake.RequestToSend;
                                    workingPort.DtrEnable = true;
                                    workingPort.RtsEnable = true;
                                    // WriteLine ends each AT command with this terminator.
                                    workingPort.NewLine = System.Environment.NewLine;
                                }
                            }
                        }
                        else
                        {
                            // Upper-casing leaves the '*', '#' and digits of a USSD code
                            // unchanged.
                            commands[i - 1] = COMMAND_PREFIX + strCommand.Trim().ToUpper() + COMMAND_POSTFIX;
                        }

                        i += 1;
                    }

                    // Polling serial port
                    if (workingPort == null)
                    {
                        // The name is shown upper-cased, as it was used in the comparison.
                        Console.WriteLine("Port '{0}' not present in the system\n", portname);
                        WriteValidPorts(portnames);
                    }
                    else PortPolling(commands, workingPort);
                    break;
            }

            // Waiting for the user to press Enter (finish application)
            Console.WriteLine("Press Enter to exit...");
            // Console input is line-buffered, so Read returns only after Enter is pressed.
            Console.Read();
        }

        private static void PortPolling(string[] commands, SerialPort workingPort)
        {
            // An exception from Open or from any query is printed and ends the remaining commands.
            // The finally block still closes the port.
            try
            {
                Console.Write("Modem's port '{0}'. Open....", workingPort.PortName);
                workingPort.Open();
                Console.WriteLine("OK\n");

                // Clears input that was already waiting, so the first reply doesn't include stale
                // data.
                workingPort.DiscardInBuffer();

                // Query modem
                foreach (string command in commands)
                {
                    // Strips the prefix and postfix again for display, so "AT+CUSD=1,*100#,15" is
                    // printed as "*100#".
                    Console.WriteLine("Command: {0}", command.Replace(COMMAND_PREFIX, "").Replace(COMMAND_POSTFIX, ""));
                    QueryModem(workingPort, command);
                }
            }
            catch (Exception er)
            {
                Console.WriteLine(er.ToString());
            }
            finally
            {
                if (workingPort != null) workingPort.Close();
            }
        }

        private static void ShowInstruction()
        {
            Console.WriteLine("Application for polling 3G modem by means of USSD commands (Get account balance,\na rest of traffic and etc)\n");
	        Console.WriteLine("Syntax:\tUSSDPolling [/r] COMx UC1 [UC2]...[UCn]\n");
	        Console.WriteLine("/r\t\tPresent instruction in Russian.");
        	Console.WriteLine("COMx\t\tSerial port of 3G modem (COM1, COM2, COM3 ...)");
	        Console.WriteLine("UC1...UCn\tUSSD command of request of a autoinformer. Has format\n\t\t*100#, *101#, *103# or similar.");

	        Console.WriteLine("\nInvoking this application in command prompt don't forget to specify serial port name and, at least, one USSD command. Input all parameters separated by space.\n");

	        Console.WriteLine("Comments and suggestions send there -> feedback@mail.example\n\n");
        }

        private static void ShowInstructionRus()
        {
	        Console.WriteLine("Программа опроса 3G модема при помощи USSD команд (Получить баланс счета,\nостаток трафика и пр.)\n");
	        Console.WriteLine("Синтаксис:\tUSSDPolling [/r] COMx UC1 [UC2]...[UCn]\n");
        	Console.WriteLine("/r\t\tНастоящая инструкция на русском языке.");
	        Console.WriteLine("COMx\t\tПоследовательный порт 3G модема (COM1, COM2, COM3 ...)");
	        Console.WriteLine("UC1...UCn\tUSSD команда запроса автоинформатора. Имеет формат\n\t\t*100#, *101#, *103# или подобный.");

	        Console.WriteLine("\nПри вызове программы в командной строке необходимо указать имя последовательного порта и, как минимум, одну USSD команду. Все параметры указываются через пробел\n");

	        Console.WriteLine("Замечания и предложения сюда -> feedback@mail.example\n\n");
        }

        private static void QueryModem(SerialPort workingPort, string command)
        {
            String modemAnswer = null;

	        workingPort.WriteLine(command);

            // No terminator is awaited. After 1.5 s, ReadExisting returns whatever is buffered,
            // which may be empty or only part of the answer.
            Thread.Sleep(1500);
    	    modemAnswer = workingPort.ReadExisting();
    	    Console.WriteLine(FormatAnswer(modemAnswer));
	        Console.WriteLine();

            // The second pause spaces this command from the next one.
            Thread.Sleep(1500);            
        }

        /// <summary>
        /// Returns null when the reply holds no double quote; WriteLine with a null char array
        /// prints only the line end.
        /// </summary>
        private static char[] FormatAnswer(string modemAnswer)
    	{
            char[] result = null;
		    string[] strValues = null;

            strValues = modemAnswer.Split('"');
            
            // Fewer than two pieces means the reply had no quote at all.
            if (strValues.Length < 2) return result;

            // Keeps the text after the first quote, up to the second quote if there is one.
            modemAnswer = strValues[1];

            // Text that isn't whole groups of four hex digits (a modem answering in plain text, or
            // a reply cut short) is shown as it came.
            if (!Regex.IsMatch(modemAnswer, @"\A([0-9A-Fa-f]{4})*\z")) return modemAnswer.ToCharArray();

            int count = 0;

            // The regex check above ensures the length is a multiple of four, so this array is
            // filled exactly; "00420061006C" gives three groups.
            strValues = new string[modemAnswer.Length / 4];

            for (int i = 0; i < modemAnswer.Length; i += 4)
            {
                strValues[count] = modemAnswer.Substring(i, 4);
                count++;
            }

			result = new char[count];
			count = 0;
    			
			foreach (string str in strValues)
			{
				// Each group is read as a 16-bit hex value, so "0042" gives 'B' and "0410" gives
				// U+0410. A value above 7FFF, such as "FFFF", parses as a negative short, and the
				// cast back to char keeps the same 16 bits.
				result[count] = (char)Convert.ToInt16(str, 16);
				count += 1;
			}

	        return result;
    	}

        private static void WriteValidPorts(string[] portnames)
        {
            Console.WriteLine("In the system present following ports:");
            foreach (string portname in portnames)
            {
                Console.WriteLine('\t' + portname);
            }
            // The char overload writes '\n' and then the line terminator, which leaves one blank
            // line after the list.
            Console.WriteLine('\n');
        }
    }
}
