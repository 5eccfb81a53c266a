/*
 * Each test starts a Python device process on its own port number, waits for it to report ready,
 * and then runs real searches. Watcher threads press buttons on the progress dialog or answer the
 * question that follows a found setting. The assembly attribute runs tests one at a time, because
 * the shared watchers scan every open form in the process. Dispose stops the watchers, closes the
 * port and kills the device.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ValdaTia;
using ValdaTia.Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValdaTia.Tests
{
    /// <summary>
    /// Drives ValdaTiaClass and its progress dialogs against the device stand-in (stubs/device.py),
    /// each test on a port number of its own. Every search tries parity None then Even at 4800
    /// then 9600 baud, with no flow control.
    /// </summary>
    public class ValdaTiaClassTests : IDisposable
    {
        static readonly byte[] RTU = { 0x01, 0x08, 0x00, 0x00, 0x12, 0x34, 0xED, 0x7C };
        static readonly byte[] ASCII = Encoding.ASCII.GetBytes(":010800001234B1\r\n");
        static readonly byte[] BCC = { 0x10, 0x02, 0x01, 0x00, 0x06, 0x00, 0x01, 0x00, 0x03, 0x10, 0x03, 0xF5 };
        static readonly byte[] CRC = { 0x10, 0x02, 0x01, 0x00, 0x06, 0x00, 0x01, 0x00, 0x03, 0x10, 0x03, 0x80, 0xA7 };

        private Process device;
        private ValdaTiaClass valdaTia;
        /// <summary>
        /// Volatile because the watcher threads poll it while the test thread sets it in Dispose.
        /// </summary>
        private volatile bool done;
        /// <summary>
        /// Set on the form's thread by the answering action and read afterwards on the test thread.
        /// </summary>
        private volatile bool asked;

        static ValdaTiaClassTests()
        {
            // Set once, before any test, so every device process started later inherits it in its
            // environment.
            Environment.SetEnvironmentVariable("SERIAL_LINE_DIR", Environment.CurrentDirectory);
        }

        public void Dispose()
        {
            // Set first, so a watcher whose form never appeared leaves its loop instead of
            // outliving the test.
            done = true;
            if (valdaTia.SerialPortOpen)
                valdaTia.CloseSerialPort();
            if (device != null)
                device.Kill();
        }

        private void StartDevice(string protocol, int baud, string parity, int port)
        {
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "device.py");
            ProcessStartInfo info = new ProcessStartInfo("python3", script + " " + protocol + " " + baud + " " + parity + " " + port);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            device = Process.Start(info);
            // Blocks until the device prints its first line, so the port exists before
            // ValdaTiaClass opens it; any other first line fails the test.
            Assert.Equal("ready", device.StandardOutput.ReadLine());
        }

        private void Open(string protocol, int baud, string parity, int port)
        {
            StartDevice(protocol, baud, parity, port);
            valdaTia = new ValdaTiaClass(port, 9600, 8, Handshake.None, Parity.None, StopBits.One, 50, IntPtr.Zero);
            valdaTia.HandshakeToCheck = new Handshake[] { Handshake.None };
            valdaTia.ParitiesToCheck = new Parity[] { Parity.None, Parity.Even };
            valdaTia.BaudRatesToCheck = new int[] { 4800, 9600 };
            // 8 equals 1 handshake × 2 parities × 2 baud rates, doubled the way the example
            // doubles a Modbus search.
            valdaTia.NumberOfTestsToRun = 8;
            valdaTia.OpenSerialPort();
            // Started on every run, not only under Mono, so these tests always get DataReceived
            // from the stub thread.
            SerialEventSource.Start(valdaTia);
        }

        /// <summary>
        /// Once a shown form matches, runs the action on that form's thread; gives up when the test ends.
        /// </summary>
        private void WhenShown(Predicate<Form> match, Action<Form> action)
        {
            new Thread(() =>
            {
                while (!done)
                {
                    // Copies OpenForms because forms open and close on other threads while this
                    // loop runs.
                    foreach (Form form in new ArrayList(Application.OpenForms))
                    {
                        // BeginInvoke needs a created handle to post to, and Visible keeps a form
                        // that is still being set up from matching.
                        if (match(form) && form.IsHandleCreated && form.Visible)
                        {
                            form.BeginInvoke((MethodInvoker)(() => action(form)));
                            // Each watcher acts on its first match and then ends, so a second
                            // dialog needs a second watcher.
                            return;
                        }
                    }
                    Thread.Sleep(50);
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Answers the question that follows a successful search, and notes that it was asked.
        /// </summary>
        private void Answer(DialogResult reply)
        {
            // Setting DialogResult on the modal question closes it with that reply. Any open form
            // that is not a progress dialog counts as the question.
            WhenShown(form => !(form is DHXProgressForm), form => { asked = true; form.DialogResult = reply; });
        }

        private bool CheckMBX()
        {
            return valdaTia.CheckMBXPortSettings(new List<byte[]> { RTU }, new List<string> { "Modbus RTU" },
                new List<byte[]> { ASCII }, new List<string> { "Modbus ASCII" });
        }

        private bool CheckDHX()
        {
            return valdaTia.CheckDHXPortSettings(new List<byte[]> { BCC }, new List<string> { "DF1 Diagnostic Status" }, BCC, CRC);
        }

        private bool Check(string protocol)
        {
            // Only "rtu" picks the Modbus search; "crc", "bcc" and any other value run the DHX
            // search.
            return protocol == "rtu" ? CheckMBX() : CheckDHX();
        }

        [Fact]
        public void ModbusSearchFindsRtuDeviceAndLeavesThePortAtItsSettings()
        {
            // The device answers RTU only at 9600 baud and Even parity, so the search reaches the
            // last of the four combinations (None then Even, at 4800 then 9600).
            Open("rtu", 9600, "Even", 11);
            // A DHX search before it on the same object finds nothing and must not hold it back.
            Assert.False(CheckDHX());
            Answer(DialogResult.Yes);
            Assert.True(CheckMBX());
            // ModbusMode is 0 when the RTU probe was answered; the ASCII test below expects 1.
            Assert.Equal(0, valdaTia.ModbusMode);
            Assert.Equal(9600, valdaTia.BaudRate);
            Assert.Equal(Parity.Even, valdaTia.Parity);
            Assert.Equal(8, valdaTia.DataBits);
            Assert.True(asked);
            Assert.True(valdaTia.SettingsAccepted);
            // The device echoes the probe, so the received chars equal the RTU bytes.
            Assert.Equal(RTU, Array.ConvertAll(valdaTia.ReceivedChars, c => (byte)c));
        }

        [Fact]
        public void ModbusSearchFallsBackToAsciiWhenNoRtuProbeIsAnswered()
        {
            Open("ascii", 9600, "None", 12);
            Answer(DialogResult.Yes);
            Assert.True(CheckMBX());
            Assert.Equal(1, valdaTia.ModbusMode);
            // An ASCII find leaves the port at 7 data bits, not the 8 it was created with.
            Assert.Equal(7, valdaTia.DataBits);
            Assert.Equal(ASCII, Encoding.ASCII.GetBytes(valdaTia.ReceivedChars));
        }

        [Theory]
        [InlineData("crc", 0, 13)]
        [InlineData("bcc", 1, 14)]
        public void DhxSearchFindsTheDevicesErrorCheck(string protocol, int errorMode, int port)
        {
            Open(protocol, 9600, "None", port);
            Answer(DialogResult.Yes);
            Assert.True(CheckDHX());
            // Per the inline data, a crc device gives DHXErrorMode 0 and a bcc device gives 1.
            Assert.Equal(errorMode, valdaTia.DHXErrorMode);
            Assert.True(valdaTia.SettingsAccepted);
            Assert.Equal(new[] { '\x10', '\x06' }, valdaTia.ReceivedChars);
        }

        /// <summary>
        /// The crc device answers the first probe, so the cancel comes while it answers.
        /// </summary>
        [Theory]
        [InlineData("rtu", 9600, "Even", 15)]
        [InlineData("crc", 4800, "None", 21)]
        public void CancelFromTheDialogEndsTheSearch(string protocol, int baud, string parity, int port)
        {
            Open(protocol, baud, parity, port);
            Answer(DialogResult.Yes);
            // Clicking the dialog's Cancel button closes it with DialogResult.Cancel, and
            // OnFormClosing then sets CancelEvent.
            WhenShown(form => form is DHXProgressForm, form => ((Button)form.CancelButton).PerformClick());
            Assert.False(Check(protocol));
            Assert.True(valdaTia.Cancel);
            // The watcher from Answer is still waiting, so it answers the question in the second
            // search below.
            Assert.False(asked);
            // A later search on the same object still succeeds, and Cancel is cleared again.
            Assert.True(Check(protocol));
            Assert.False(valdaTia.Cancel);
        }

        [Fact]
        public void DecliningTheFoundSettingsLeavesThemUnaccepted()
        {
            Open("rtu", 9600, "None", 16);
            Answer(DialogResult.No);
            Assert.True(CheckMBX());
            Assert.True(asked);
            Assert.False(valdaTia.SettingsAccepted);
        }

        [Fact]
        public void OpenSerialPortNeedsADeviceAndCloseSerialPortClosesIt()
        {
            ValdaTiaClass absent = new ValdaTiaClass(17, 9600, 8, Handshake.None, Parity.None, StopBits.One, 50, IntPtr.Zero);
            // No device runs on port 17, so opening must fail with an IOException or a subclass of
            // it.
            Assert.ThrowsAny<IOException>(() => absent.OpenSerialPort());
            Open("rtu", 9600, "None", 18);
            Assert.True(valdaTia.SerialPortOpen);
            valdaTia.CloseSerialPort();
            Assert.False(valdaTia.SerialPortOpen);
            // Once the event source's thread has seen the port closed, reopen it and search.
            Thread.Sleep(100);
            valdaTia.OpenSerialPort();
            // A new event source is needed because the first one's thread ended when the port
            // closed.
            SerialEventSource.Start(valdaTia);
            Answer(DialogResult.Yes);
            Assert.True(CheckMBX());
        }

        [Theory]
        [InlineData("rtu", 19)]
        [InlineData("bcc", 20)]
        public void SearchWithNoAnswerAtAnySettingAsksNothing(string protocol, int port)
        {
            // The device runs at 1200 baud, which is not in BaudRatesToCheck, so no combination
            // gets an answer.
            Open(protocol, 1200, "None", port);
            Answer(DialogResult.Yes);
            Assert.False(Check(protocol));
            Assert.False(asked);
            Assert.False(valdaTia.SettingsAccepted);
            // Ending without a find is not a cancel: Cancel stays false, and no question is shown.
            Assert.False(valdaTia.Cancel);
        }
    }
}
