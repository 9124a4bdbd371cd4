// Stand-in for the MSP430 BSL scripter command-line tool that the update package brings.
// There is no device: it opens no serial port. It carries out each line of the script that
// WeltaVio writes by checking it and reading the TI-TXT files it names, and prints a line
// per command. A clean run ends with exit code 1, the code WeltaVio treats as normal. Any
// fault prints a line holding FAILED and the reason, and ends with exit code 2.
using System;
using System.Globalization;
using System.IO;

namespace BSL_Scripter
{
    class Program
    {
        static int Main(string[] args)
        {
            try
            {
                if (args.Length != 1)
                    throw new ArgumentException("Usage: BSL_Scripter <script file>");

                // The script name is relative to the working folder
                foreach (string line in File.ReadAllLines(args[0]))
                {
                    if (line.Trim() != string.Empty)
                        Console.WriteLine(RunCommand(line.Trim()));
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("FAILED: " + e.Message);
                return 2;
            }
            return 1;
        }

        // Carries out one script line and returns the line to print
        static string RunCommand(string line)
        {
            string[] parts = line.Split(new char[] { ' ' }, 2);
            string argument = parts.Length > 1 ? parts[1].Trim() : "";

            switch (parts[0])
            {
                case "MODE":
                    string[] mode = argument.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (mode.Length != 2)
                        throw new InvalidDataException("MODE needs a device family and a port: " + line);
                    return "Mode " + mode[0] + " on port " + mode[1];
                case "CHANGE_BAUD_RATE":
                    int rate;
                    if (!int.TryParse(argument, out rate) || rate <= 0)
                        throw new InvalidDataException("Bad baud rate: " + line);
                    return "Baud rate changed to " + rate;
                case "VERBOSE":
                    return "Verbose mode on";
                case "MASS_ERASE":
                    return "Mass erase";
                case "RX_PASSWORD":
                    return "Password " + argument + ": " + ReadTiTxt(argument) + " bytes";
                case "RX_DATA_BLOCK":
                    return "Data block " + argument + ": " + ReadTiTxt(argument) + " bytes";
                default:
                    throw new InvalidDataException("Unknown command: " + line);
            }
        }

        // Reads a TI-TXT file (@address lines, lines of hex bytes, q at the end) and returns
        // the number of bytes it holds
        static int ReadTiTxt(string path)
        {
            int count = 0;
            foreach (string line in File.ReadAllLines(path))
            {
                string text = line.Trim();
                if (text == "q")
                    break;

                if (text.StartsWith("@"))
                {
                    if (!int.TryParse(text.Substring(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out _))
                        throw new InvalidDataException("Bad address '" + text + "' in " + path);
                    continue;
                }

                foreach (string hex in text.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (hex.Length != 2 || !byte.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out _))
                        throw new InvalidDataException("Bad hex byte '" + hex + "' in " + path);
                    count++;
                }
            }
            return count;
        }
    }
}
