/*
 * Runs one port-settings search from the command line. The first argument picks a Modbus search
 * ("mbx"), and any other value picks a DHX search. The second argument is the port number. It sets
 * the handshakes, parities and baud rates to try, opens the port, searches with one probe per
 * framing, prints the outcome and resulting settings, and closes the port.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using ValdaTia;

namespace ValdaTiaExample
{
    /// <summary>
    /// Plays the host program's part: searches the port's settings for a Modbus device
    /// (Example.exe mbx PORT) or a DHX device (Example.exe dhx PORT) and prints what answered.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            // int.Parse throws when the second argument is missing or not a whole number, so
            // nothing is opened in that case.
            ValdaTiaClass valdaTia = new ValdaTiaClass(int.Parse(args[1]), 9600, 8, Handshake.None, Parity.None, StopBits.One, 50, IntPtr.Zero);
            valdaTia.HandshakeToCheck = new Handshake[] { Handshake.None, Handshake.RequestToSend };
            valdaTia.ParitiesToCheck = new Parity[] { Parity.None, Parity.Even, Parity.Odd };
            valdaTia.BaudRatesToCheck = new int[] { 2400, 4800, 9600, 19200 };
            // Counts the combinations: 2 handshakes × 3 parities × 4 baud rates = 24, doubled to
            // 48 for mbx, whose search gets both an RTU and an ASCII probe list.
            valdaTia.NumberOfTestsToRun = 2 * 3 * 4 * (args[0] == "mbx" ? 2 : 1);
            valdaTia.OpenSerialPort();
            // Must come after OpenSerialPort: the event source's thread loops only while the port
            // is open, so if it were started earlier it would exit at once.
            if (Type.GetType("Mono.Runtime") != null)
                ValdaTia.Stubs.SerialEventSource.Start(valdaTia);

            bool found;
            if (args[0] == "mbx")
            {
                // Diagnostics (function 08) to unit 1, which echoes the request.
                byte[] rtu = { 0x01, 0x08, 0x00, 0x00, 0x12, 0x34, 0xED, 0x7C };
                byte[] ascii = Encoding.ASCII.GetBytes(":010800001234B1\r\n");
                found = valdaTia.CheckMBXPortSettings(new List<byte[]> { rtu }, new List<string> { "Modbus RTU" },
                    new List<byte[]> { ascii }, new List<string> { "Modbus ASCII" });
            }
            else
            {
                // DF1 diagnostic status to station 1, with a BCC and with a CRC check.
                byte[] bcc = { 0x10, 0x02, 0x01, 0x00, 0x06, 0x00, 0x01, 0x00, 0x03, 0x10, 0x03, 0xF5 };
                byte[] crc = { 0x10, 0x02, 0x01, 0x00, 0x06, 0x00, 0x01, 0x00, 0x03, 0x10, 0x03, 0x80, 0xA7 };
                found = valdaTia.CheckDHXPortSettings(new List<byte[]> { bcc }, new List<string> { "DF1 Diagnostic Status" }, bcc, crc);
            }

            Console.WriteLine("Found: " + found + ", SettingsAccepted: " + valdaTia.SettingsAccepted + ", Cancel: " + valdaTia.Cancel);
            Console.WriteLine("BaudRate: " + valdaTia.BaudRate + ", Parity: " + valdaTia.Parity + ", Handshake: " + valdaTia.Handshake + ", DataBits: " + valdaTia.DataBits);
            Console.WriteLine(args[0] == "mbx" ? "ModbusMode: " + valdaTia.ModbusMode : "DHXErrorMode: " + valdaTia.DHXErrorMode);
            // Each received char is narrowed to a byte and printed as dash-separated hex pairs,
            // such as 10-06.
            Console.WriteLine("ReceivedChars: " + (valdaTia.ReceivedChars == null ? "none" : BitConverter.ToString(Array.ConvertAll(valdaTia.ReceivedChars, c => (byte)c))));
            valdaTia.CloseSerialPort();
        }
    }
}
