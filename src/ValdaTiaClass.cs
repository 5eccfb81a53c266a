/*
 * Searches a serial line for the handshake, parity and baud rate at which a device answers, by
 * sending probe messages over each combination and waiting for a reply. A public Check method
 * starts a worker thread and shows a modal progress form owned by the caller's window. The worker
 * writes each probe, arms a one-shot timer sized to the baud rate, and blocks until the timer, a
 * line error or an unusable reply sets TimeoutEvent, or the DataReceived handler accepts a reply
 * and sets CompleteEvent. The handlers, worker and UI thread share Success, receivedChars and
 * these events. The DHX search then sends a CRC and a BCC message to settle the error mode, and a
 * found setting stays on the port.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.IO.Ports;
using System.Threading;
using System.Diagnostics;
using System.Windows.Forms;

namespace ValdaTia
{
    public class ValdaTiaClass
    {
        
        /// <summary>
        /// True for a DHX search, where Serial_DataReceived accepts only replies starting 0x10 0x15
        /// or 0x10 0x06; false for a Modbus search, where any reply of two or more chars counts.
        /// </summary>
        private bool CheckDHX;
        /// <summary>
        /// Set while the CRC and BCC messages are checked, so that only a 0x10 0x06 reply counts as
        /// success.
        /// </summary>
        private bool CheckingErrorMode;
        /// <summary>
        /// 0 when the CRC message was acknowledged, 1 when it was not and the BCC message was tried
        /// instead.
        /// </summary>
        private int dhxErrorMode;
        /// <summary>
        /// 0 while the RTU probes run with 8 data bits, 1 while the ASCII probes run with 7 data
        /// bits; after a search it names the last pass tried.
        /// </summary>
        private int modbusMode;
        /// <summary>
        /// Labels for the Modbus probes, indexed by each probe's position in its list, so it must
        /// hold at least as many entries as the probe list.
        /// </summary>
        private List<string> MessagesToDisplay;
        private bool cancel;
        private bool settingsAccepted;
        
        /// <summary>
        /// Last reply read by Serial_DataReceived; null when none has been kept or the reply was
        /// shorter than two chars, so indexes 0 and 1 are valid whenever it is not null.
        /// </summary>
        private char[] receivedChars;
        private int[] baudRatesToCheck;
        private System.IO.Ports.StopBits[] stopBitsToCheck;
        private System.IO.Ports.Parity[] paritiesToCheck;
        private System.IO.Ports.Handshake[] handshakeToCheck;
        
        /// <summary>
        /// Runs the search loop off the UI thread, so the modal progress form can stay responsive.
        /// </summary>
        private Thread CheckPortSettingsThread;
        /// <summary>
        /// One-shot timer armed by UpdateTimeouts before each write; when it expires,
        /// Timeoutdelegate sets TimeoutEvent to end the wait for a reply.
        /// </summary>
        private System.Threading.Timer timer;
        /// <summary>
        /// Set when a probe gets no usable reply: by the timer, a line error, a write failure or a
        /// reply that is too short or does not match.
        /// </summary>
        private System.Threading.ManualResetEvent TimeoutEvent;
        /// <summary>
        /// Set when a reply is accepted. While it is set, both serial handlers ignore new events.
        /// </summary>
        private System.Threading.ManualResetEvent CompleteEvent;
        /// <summary>
        /// Signalled by the progress form when the user cancels. The worker polls it after each
        /// wait.
        /// </summary>
        private System.Threading.ManualResetEvent CancelEvent;
        /// <summary>
        /// Set only when the worker finishes. It closes the progress form and releases the caller's
        /// final wait.
        /// </summary>
        private System.Threading.ManualResetEvent CloseEvent;

        private System.IO.Ports.SerialPort serial;
        /// <summary>
        /// The worker waits on these two: a timeout or rejected reply moves on to the next probe, a
        /// completion ends the search.
        /// </summary>
        private WaitHandle[] WaitHandles;
        /// <summary>
        /// Written by Serial_DataReceived on the serial event thread and read by the worker after
        /// its wait; the event signal orders the two.
        /// </summary>
        private bool Success;

        DHXProgressForm DHXform;
        MBXProgressForm MBXform;
        /// <summary>
        /// Wraps the raw parent handle so ShowDialog can take it as the owner of the progress
        /// forms.
        /// </summary>
        private MyNativeWindow nw;
        /// <summary>
        /// Counted down once per probe for the "Tests Remaining" text. It starts from whatever the
        /// caller set, so the display is right only if the caller sets the total number of
        /// combinations.
        /// </summary>
        private int numberOfTestsToRun;
        private int productFamily;

        #region Public Class Functions

        public int DHXErrorMode
        {
            get { return dhxErrorMode; }
        }

        public int ModbusMode
        {
            get { return modbusMode; }
        }

        public bool SettingsAccepted
        {
            get { return settingsAccepted; }
        }

        public int ProductFamily
        {
            get { return productFamily; }
            set { productFamily = value; }
        }

        public bool Cancel
        {
            get { return cancel; }
        }

        public int NumberOfTestsToRun
        {
            get { return numberOfTestsToRun; }
            set { numberOfTestsToRun = value; }
        }

        public char[] ReceivedChars
        {
            get { return receivedChars; }
        }

        /// <summary>
        /// Reads and writes the live port, so after a successful search this returns the handshake
        /// that got the reply. The same holds for the Parity, BaudRate and StopBit properties.
        /// </summary>
        public Handshake Handshake
        {
            get { return serial.Handshake; }
            set { serial.Handshake = value; }
        }

        public Handshake[] HandshakeToCheck
        {
            get { return handshakeToCheck; }
            set { handshakeToCheck = value; }
        }
        
        public Parity[] ParitiesToCheck
        {
            get { return paritiesToCheck; }
            set { paritiesToCheck = value; }
        }

        public StopBits[] StopBitsToCheck
        {
            get { return stopBitsToCheck; }
            set { stopBitsToCheck = value; }
        }
        
        public int[] BaudRatesToCheck
        {
            get { return baudRatesToCheck; }
            set { baudRatesToCheck = value; }
        }
        
        /// <summary>
        /// SerialPort rejects invalid rates, and that exception is rethrown to the caller.
        /// </summary>
        public int BaudRate
        {
            get { return serial.BaudRate; }
            set
            {
                try { serial.BaudRate = value; }
                catch (Exception er) { throw er; }
            }
        }
        
        public int DataBits
        {
            get { return serial.DataBits; }
            set
            {
                try { serial.DataBits = value; }
                catch (Exception er) { throw er; }
            }
        }

        public Parity Parity
        {
            get { return serial.Parity; }
            set
            {
                try { serial.Parity = value; }
                catch (Exception er) { throw er; }
            }
        }

        public StopBits StopBit
        {
            get { return serial.StopBits; }
            set
            {
                try { serial.StopBits = value; }
                catch (Exception er) { throw er; }
            }
        }

        /// <summary>
        /// A search needs the port open: on a closed port each Write throws, which counts as no
        /// reply.
        /// </summary>
        public bool SerialPortOpen
        {
            get { return serial.IsOpen; }
        }

        /// <summary>
        /// The Timeout argument is not read here. The read and write timeouts are set per probe by
        /// UpdateTimeouts.
        /// </summary>
        public ValdaTiaClass(int ComPort, int Baudrate, int DataBits, Handshake Handshake, Parity Parity, StopBits StopBits, int Timeout, IntPtr Parent)
        {
            // Created disarmed, with due time Infinite and period 0, so it fires only after
            // UpdateTimeouts arms it, and then at most once.
            timer = new System.Threading.Timer(Timeoutdelegate, null, System.Threading.Timeout.Infinite, 0);
            TimeoutEvent = new ManualResetEvent(false);
            CompleteEvent = new ManualResetEvent(false);
            CancelEvent = new ManualResetEvent(false);
            CloseEvent = new ManualResetEvent(false);
            // The order matters only for WaitAny's return index, which is not read. Either event
            // ends a probe's wait.
            WaitHandles = new WaitHandle[] { TimeoutEvent, CompleteEvent };
            serial = new SerialPort();
            try
            {
                serial.PortName = "COM" + ComPort.ToString();
                serial.BaudRate = Baudrate;
                serial.DataBits = DataBits;
                Trace.WriteLine(serial.PortName);
            }
            catch (Exception er)
            {
                throw er;
            }
            serial.Handshake = Handshake;
            serial.Parity = Parity;
            serial.StopBits = StopBits;
            // Whatever rate was passed, the port starts at 115200 with 50 ms timeouts, the same
            // defaults that CloseSerialPort restores.
            serial.BaudRate = 115200;
            serial.ReadTimeout = 50;
            serial.WriteTimeout = 50;
            serial.DtrEnable = true;
            serial.RtsEnable = true;
            // Latin-1 reads each reply byte as the char of the same value, 0x80 to 0xFF included.
            serial.Encoding = System.Text.Encoding.GetEncoding(28591);
            // Stored so that both Check methods can pass it to ShowDialog as the owner window.
            nw = new MyNativeWindow(Parent);

            
        }

        public void OpenSerialPort()
        {
            try
            {
                serial.Open();
                // Hooked on each open, as CloseSerialPort unhooks them.
                serial.DataReceived += new SerialDataReceivedEventHandler(Serial_DataReceived);
                serial.ErrorReceived += new SerialErrorReceivedEventHandler(Serial_ErrorReceived);
                // Drops any bytes that arrived or were queued before the handlers were hooked, so
                // the first probe starts clean.
                serial.DiscardInBuffer();
                serial.DiscardOutBuffer();
            }
            catch (Exception er)
            {
                throw er;
            }


        }

        public void CloseSerialPort()
        {
            try
            {
                // Puts back the 115200 and 50 ms defaults so that a reopen starts from a known
                // state, whatever rate the last search left.
                serial.BaudRate = 115200;
                serial.ReadTimeout = 50;
                serial.WriteTimeout = 50;
                // Removing a new delegate instance works because delegates of the same method and
                // target compare equal.
                serial.DataReceived -= new SerialDataReceivedEventHandler(Serial_DataReceived);
                serial.ErrorReceived -= new SerialErrorReceivedEventHandler(Serial_ErrorReceived);
                serial.Close();
            }
            catch (Exception er)
            {
                throw er;
            }
        }

        #endregion

        /// <summary>
        /// Maps the current baud rate to a reply window in ms, giving slower lines more time. For
        /// example, 110 gets 3000 ms, 1200 and 2400 get 300 ms, 9600 gets 200 ms, and 19200 or any
        /// unlisted rate gets 50 ms. The same value is used as the read and write timeouts and as
        /// the one-shot timer's due time, so it must run just before each write.
        /// </summary>
        private void UpdateTimeouts()
        {
            int timeout = 0;
            switch (serial.BaudRate)
            {
                case 110:
                    timeout = 3000;
                    break;
                case 300:
                    timeout = 2000;
                    break;
                case 600:
                    timeout = 1000;
                    break;
                case 1200:
                case 2400:
                    timeout = 300;
                    break;
                case 4800:
                case 9600:
                    timeout = 200;
                    break;
                default:
                    timeout = 50;
                    break;
            }
            if (serial.WriteTimeout != timeout)
            {
                serial.WriteTimeout = timeout;
            }
            if (serial.ReadTimeout != timeout)
            {
                serial.ReadTimeout = timeout;
            }
            // Period 0 means the timer fires once. Each call re-arms it, so an earlier pending
            // timeout is replaced.
            timer.Change(timeout, 0);
        }

        /// <summary>
        /// Starts the worker thread, then shows the progress form modally on the given parent
        /// window. The form is handed CloseEvent, which the worker sets only once it has ended (not
        /// CompleteEvent, which also ends each answered probe), so it closes when the search ends,
        /// and CancelEvent, which it signals if the user cancels. A cancel, or the DHX state, left
        /// from an earlier search is cleared first. Returns whether any probe got a reply.
        /// </summary>
        public bool CheckMBXPortSettings(List<byte[]> RTUbytesToWrite, List<string> RTUMessages,List<byte[]> ASCIIbytesToWrite, List<string> ASCIIMessages)
        {
            MBXform = new MBXProgressForm();
            
            // Cleared so that a reply from an earlier search is not read as this one's.
            receivedChars = null;
            MBXDetect Detect = new MBXDetect(RTUbytesToWrite, RTUMessages, ASCIIbytesToWrite, ASCIIMessages);
            // Makes Serial_DataReceived take any reply of two or more chars as success.
            CheckDHX = false;
            cancel = false;
            CancelEvent.Reset();
            CompleteEvent.Reset();
            CloseEvent.Reset();
            TimeoutEvent.Reset();
            CheckPortSettingsThread = new Thread(CheckMBXPortSettingsMethod);
            Success = false;


            // Started before ShowDialog, because ShowDialog blocks this thread until the form
            // closes.
            CheckPortSettingsThread.Start(Detect);

            MBXform.CloseEvent = CloseEvent;
            MBXform.CancelEvent = CancelEvent;
            MBXform.Start();
            MBXform.ShowDialog(nw);
            // Called after the dialog closes, which a cancel does before the worker ends. This
            // wait blocks until the worker has set CloseEvent.
            CloseEvent.WaitOne();
            // Read from the form after it has closed, so it holds what the user chose there.
            settingsAccepted = MBXform.SettingsAccepted;

            return Success;
        }

        private void CheckMBXPortSettingsMethod(object Data)
        {
            if (Data is MBXDetect)
            {
                // Shared by the RTU and ASCII passes, so the progress value keeps rising across
                // both.
                int numTestRan = 0;
                if (((MBXDetect)Data).RTUBytesToWrite.Count != 0)
                {
                    modbusMode = 0;
                    serial.DataBits = 8;
                    MessagesToDisplay = ((MBXDetect)Data).RTUMessages;
                    CheckMBX(((MBXDetect)Data).RTUBytesToWrite, ref numTestRan);
                }
                // ASCII is tried only when no RTU probe got a reply, or the RTU list was empty.
                if (Success == false)
                {
                    if (((MBXDetect)Data).ASCIIBytesToWrite.Count != 0)
                    {
                        modbusMode = 1;
                        serial.DataBits = 7;
                        MessagesToDisplay = ((MBXDetect)Data).ASCIIMessages;
                        CheckMBX(((MBXDetect)Data).ASCIIBytesToWrite, ref numTestRan);
                    }
                }
            }
            // Set when the worker ends, whatever the result, so the caller's wait returns. The timer
            // is then stopped so a pending timeout cannot fire afterwards, and the form closes.
            CompleteEvent.Set();
            timer.Change(Timeout.Infinite, 0);
            CloseEvent.Set();
        }

        /// <summary>
        /// Walks every handshake, then parity, then baud rate, and sends each probe at every
        /// combination. After each probe it waits for a reply or a timeout. A cancel or a success
        /// breaks the innermost loop, and each outer loop repeats the same check to break in turn.
        /// On success the port is left at the answering combination. For example, 2 handshakes, 3
        /// parities, 4 rates and 5 probes give at most 120 writes.
        /// </summary>
        private void CheckMBX(Object Data, ref int NumTestsRan)
        {
            string FlowControl = string.Empty;
            if (Data is List<byte[]>)
            {
                List<byte[]> bytesToWrite = (List<byte[]>)Data;
                int messageIndex = 0;
                   
                    foreach (Handshake handshake in handshakeToCheck)
                    {
                        // CompleteEvent is set only by a reply that ends the search, so resetting
                        // it once per handshake is enough.
                        CompleteEvent.Reset();
                        TimeoutEvent.Reset();
                        serial.Handshake = handshake;
                        // Only None and RequestToSend get a label. Any other handshake shows the
                        // previous label, or an empty one on the first pass.
                        if (handshake == System.IO.Ports.Handshake.None)
                            FlowControl = "Off";
                        else if (handshake == System.IO.Ports.Handshake.RequestToSend)
                            FlowControl = "On";
                        MBXform.FlowControl = FlowControl;
                        foreach (Parity parity in paritiesToCheck)
                        {
                            serial.Parity = parity;
                            MBXform.Parity = serial.Parity.ToString();
                            foreach (int Baudrate in baudRatesToCheck)
                            {
                                serial.BaudRate = Baudrate;
                                MBXform.Baudrate = serial.BaudRate.ToString();
                                // Restarted for each rate, so the Mode text matches the probe
                                // being sent.
                                messageIndex = 0;
                                foreach (byte[] ByteArray in bytesToWrite)
                                {
                                    numberOfTestsToRun--;
                                    MBXform.CurrentValue = NumTestsRan;
                                    MBXform.Mode = MessagesToDisplay[messageIndex];
                                    MBXform.TestCount = "Tests Remaining: " + numberOfTestsToRun.ToString();
                                    // Reset before each write, so the wait below ends only on this
                                    // probe's outcome.
                                    TimeoutEvent.Reset();
                                    messageIndex++;
                                    NumTestsRan++;
                                    try
                                    {
                                        // Drops leftovers from the previous combination, so a late
                                        // reply from an earlier setting is not read as this
                                        // probe's.
                                        serial.DiscardInBuffer();
                                        serial.DiscardOutBuffer();
                                        UpdateTimeouts();
                                        serial.Write(ByteArray, 0, ByteArray.Length);
                                    }
                                    catch (TimeoutException)
                                    {
                                        // A write that times out is treated as no reply at once,
                                        // so the armed timer is stopped here rather than left to
                                        // fire.
                                        timer.Change(Timeout.Infinite, 0);
                                        TimeoutEvent.Set();
                                    }
                                    catch (Exception)
                                    {
                                        // Any other failure, such as a closed port, also ends this
                                        // probe as no reply.
                                        Success = false;
                                        TimeoutEvent.Set();
                                    }
                                    // Blocks until Timeoutdelegate, Serial_ErrorReceived or
                                    // Serial_DataReceived, or one of the catches above, sets one
                                    // of the two events.
                                    WaitHandle.WaitAny(this.WaitHandles);
                                    if (CancelEvent.WaitOne(0, false))
                                    {
                                        Success = false;
                                        cancel = true;
                                        break;
                                    }
                                    if (Success == true)
                                    {
                                        break;
                                    }
                                } 
                                if (CancelEvent.WaitOne(0, false))
                                {
                                    Success = false;
                                    cancel = true;
                                    break;
                                }
                                if (Success == true)
                                {
                                    break;
                                }
                            } 
                            if (CancelEvent.WaitOne(0, false))
                            {
                                Success = false;
                                cancel = true;
                                break;
                            }
                            if (Success == true)
                            {
                                break;
                            }
                        } 
                        if (CancelEvent.WaitOne(0, false))
                        {
                            Success = false;
                            cancel = true;
                            break;
                        }
                        if (Success == true)
                        {
                            break;
                        }
                    }
                // Tells the form whether a reply was found before the worker sets CloseEvent.
                MBXform.Success = Success;
            }
        }

        public bool CheckDHXPortSettings(List<byte[]> BytesToWrite, List<string> Messages, byte[] BCCMessage, byte[] CRCMessage)
        {
            // CheckDHX and a cleared CheckingErrorMode make the first pass accept replies starting
            // 0x10 0x15 or 0x10 0x06.
            CheckDHX = true;
            CheckingErrorMode = false;
            cancel = false;
            CancelEvent.Reset();
            DHXform = new DHXProgressForm();
            receivedChars = null;
             
            MessagesToDisplay = Messages;
            CompleteEvent.Reset();
            CloseEvent.Reset();
            TimeoutEvent.Reset();
            CheckPortSettingsThread = new Thread(CheckDHXPortSettingsMethod);
            Success = false;
            // The constructor takes the CRC message before the BCC message, the reverse of this
            // method's parameters.
            DHXDetect Detect = new DHXDetect(Messages,BytesToWrite,CRCMessage,BCCMessage);
            
            CheckPortSettingsThread.Start(Detect);
            
            DHXform.CloseEvent = CloseEvent;
            DHXform.CancelEvent = CancelEvent;
            DHXform.Start();
            DHXform.ShowDialog(nw);
            // Returns once the worker has set CloseEvent, which it does after the error-mode
            // checks, so Success is final here.
            CloseEvent.WaitOne();
            settingsAccepted = DHXform.SettingsAccepted;

            return Success;
        }

        /// <summary>
        /// Runs the same handshake, parity, rate and probe loop as CheckMBX, without per-probe
        /// labels. If it got a DHX reply, it then sends the CRC message and, if that is not
        /// acknowledged with 0x10 0x06, the BCC message. The Success left by that last step is what
        /// CheckDHXPortSettings returns, so a search can find a reply and still report failure when
        /// neither message is acknowledged.
        /// </summary>
        private void CheckDHXPortSettingsMethod(Object Data)
        {
            int NumTestsRan = 0;
            string FlowControl = string.Empty;
            if (Data is DHXDetect)
            {
                List<byte[]> bytesToWrite = ((DHXDetect)Data).BytesToWrite;
                    
                        foreach (Handshake handshake in handshakeToCheck)
                        {
                            CompleteEvent.Reset();
                            TimeoutEvent.Reset();
                            serial.Handshake = handshake;
                            if (handshake == System.IO.Ports.Handshake.None)
                                FlowControl = "Off";
                            else if (handshake == System.IO.Ports.Handshake.RequestToSend)
                                FlowControl = "On";
                            DHXform.FlowControl = FlowControl;
                            foreach (Parity parity in paritiesToCheck)
                            {
                                serial.Parity = parity;
                                DHXform.Parity = serial.Parity.ToString();
                                foreach (int Baudrate in baudRatesToCheck)
                                {
                                    serial.BaudRate = Baudrate;
                                    DHXform.Baudrate = serial.BaudRate.ToString();
                                    foreach (byte[] ByteArray in bytesToWrite)
                                    {
                                        numberOfTestsToRun--;
                                        DHXform.TestCount = "Tests Remaining: " + numberOfTestsToRun.ToString();
                                        TimeoutEvent.Reset();
                                        NumTestsRan++;
                                        try
                                        {
                                            serial.DiscardInBuffer();
                                            serial.DiscardOutBuffer();
                                            UpdateTimeouts();
                                            serial.Write(ByteArray, 0, ByteArray.Length);
                                        }
                                        catch (TimeoutException)
                                        {
                                            timer.Change(Timeout.Infinite, 0);
                                            TimeoutEvent.Set();
                                        }
                                        catch (Exception)
                                        {
                                            Success = false;
                                            TimeoutEvent.Set();
                                        }
                                        WaitHandle.WaitAny(this.WaitHandles);
                                        if (CancelEvent.WaitOne(0, false))
                                        {
                                            Success = false;
                                            cancel = true;
                                            break;
                                        }
                                        if (Success == true)
                                        {
                                            break;
                                        }
                                    } 
                                    if (CancelEvent.WaitOne(0, false))
                                    {
                                        Success = false;
                                        cancel = true;
                                        break;
                                    }
                                    if (Success == true)
                                    {
                                        break;
                                    }
                                }
                                if (CancelEvent.WaitOne(0, false))
                                {
                                    Success = false;
                                    cancel = true;
                                    break;
                                }
                                if (Success == true)
                                {
                                    break;
                                }
                            }
                            if (CancelEvent.WaitOne(0, false))
                            {
                                Success = false;
                                cancel = true;
                                break;
                            }
                            if (Success == true)
                            {
                                break;
                            }
                        }

                // After a success this holds the reply that ended the loop. Its first two chars
                // are safe to read, since shorter replies are stored as null.
                if (ReceivedChars != null)
                {
                    if ((ReceivedChars[0] == 0x10 && ReceivedChars[1] == 0x15) || (ReceivedChars[0] == 0x10 && ReceivedChars[1] == 0x06))
                    {
                        // From here only 0x10 0x06 counts. With the old reply and Success cleared,
                        // the CRC step starts from a blank result.
                        CheckingErrorMode = true;
                        receivedChars = null;
                        Success = false;
                        CheckErrorMode(((DHXDetect)Data).CRCMessage);
                        // Example: the CRC message gets 0x10 0x15, so TimeoutEvent is set and
                        // Success stays false. The mode becomes 1 and the BCC message is sent, and
                        // its result decides the return value.
                        if (!Success)
                        {
                            dhxErrorMode = 1;
                            CheckErrorMode(((DHXDetect)Data).BCCMessage);
                        }
                        else
                        {
                            dhxErrorMode = 0;
                        }
                    }
                }
                DHXform.Success = Success;
            }
            // Clears what is left on the line. Setting CompleteEvent next makes both handlers
            // ignore anything that arrives afterwards.
            serial.DiscardInBuffer();
            serial.DiscardOutBuffer();
            CompleteEvent.Set();
            timer.Change(Timeout.Infinite, 0);
            CloseEvent.Set();
        }

        //sends either the CRC or BCC message
        private void CheckErrorMode(Object Data)
        {
            if (Data is byte[])
            {
                byte[] bytes = (byte[])Data;
                // CompleteEvent may still be set from the reply that ended the loop. Clearing it
                // lets Serial_DataReceived handle the reply to this message.
                CompleteEvent.Reset();
                TimeoutEvent.Reset();
                try
                {
                    // Arms the timer for the current rate, which is still the rate the loop found.
                    UpdateTimeouts();
                    serial.Write(bytes, 0, bytes.Length);
                }
                catch (TimeoutException)
                {
                    timer.Change(Timeout.Infinite, 0);
                    TimeoutEvent.Set();
                }
                catch (Exception)
                {
                    Success = false;
                    TimeoutEvent.Set();
                }
                // CompleteEvent was reset above. It is set here by an 0x10 0x06 reply, and again
                // below in every case; the caller's wait ends only on CloseEvent, after the DHX
                // method's final Set.
                WaitHandle.WaitAny(this.WaitHandles);
                if (CancelEvent.WaitOne(0, false))
                {
                    // A cancel during this wait clears Success, so after the CRC step the caller
                    // goes on to the BCC step.
                    cancel = true;
                    Success = false;
                }

                 
            }
            CompleteEvent.Set();
        }

        /// <summary>
        /// Runs on a thread-pool thread when the armed timer expires. It disarms the timer, clears
        /// any break state and empties both buffers, so a late partial reply is not read with the
        /// next probe. It then sets TimeoutEvent so the worker moves on.
        /// </summary>
        public void Timeoutdelegate(Object stateInfo)
        {
            timer.Change(Timeout.Infinite,0);
            if(serial.IsOpen)
            {
                // A failure here is ignored so that TimeoutEvent is still set.
                try { serial.BreakState = false; }
                catch { }
                serial.DiscardOutBuffer();
                serial.DiscardInBuffer();
            }
            TimeoutEvent.Set();
        }

        /// <summary>
        /// After a reply has been accepted or the search has ended, line errors are ignored.
        /// Otherwise a line error stops the timer and ends the probe as no reply.
        /// </summary>
        private void Serial_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            if (CompleteEvent.WaitOne(0))
                return;
            timer.Change(Timeout.Infinite, 0);
            if (serial.IsOpen)
            {
                try { serial.BreakState = false; }
                catch { }
                serial.DiscardInBuffer();
                serial.DiscardOutBuffer();
            }
            TimeoutEvent.Set();
           
            
        }

        /// <summary>
        /// Runs on the serial port's event thread. It stops the timer, then sleeps for the read
        /// timeout so the rest of the reply can arrive before everything buffered is read. At 9600
        /// baud that is 200 ms. For DHX the first two chars must be 0x10 and then 0x15 or 0x06, and
        /// only 0x06 while the error mode is checked. For Modbus any reply of two or more chars is
        /// a success.
        /// </summary>
        private void Serial_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // Once a reply has been accepted, later bytes must not overwrite receivedChars or
            // Success.
            if (CompleteEvent.WaitOne(0))
                return;
            timer.Change(Timeout.Infinite, 0);
            Thread.Sleep(serial.ReadTimeout);
            string indata = serial.ReadExisting();
            receivedChars = indata.ToCharArray();
            // Cleared so that bytes arriving after this read are not read with the next probe.
            serial.DiscardInBuffer();
            serial.DiscardOutBuffer();
            try { serial.BreakState = false; }
            catch { }

            // One char or none is not a usable reply. Storing null here also keeps the later [0]
            // and [1] reads in bounds.
            if (receivedChars.Length < 2)
            {
                receivedChars = null;
                TimeoutEvent.Set();
                return;
            }
            
            if (CheckDHX == true)
            {
                if (CheckingErrorMode == false)
                {
                    if ((ReceivedChars[0] == 0x10 && ReceivedChars[1] == 0x15) || (ReceivedChars[0] == 0x10 && ReceivedChars[1] == 0x06))
                    {
                        Success = true;
                        CompleteEvent.Set();
                    }
                    else
                    {
                        TimeoutEvent.Set();
                    }
                }
                else
                {
                    if (ReceivedChars[0] == 0x10 && ReceivedChars[1] == 0x06)
                    {
                        Success = true;
                        CompleteEvent.Set();
                    }
                    else
                    {
                        TimeoutEvent.Set();
                    }
                }
            }
            else
            {
                Success = true;
                CompleteEvent.Set();
            }

        }

    } 

    /// <summary>
    /// Bundles the DHX probe list, its labels and the CRC and BCC messages into the single object a
    /// thread start can pass to the worker.
    /// </summary>
    internal class DHXDetect
    {
        List<string> messages;
        List<byte[]> bytesToWrite;
        byte[] crcMessage;
        byte[] bccMessage;

        internal DHXDetect(List<string> Messages, List<byte[]> BytesToWrite, byte[] CRCMessage, byte[] BCCMessage)
        {
            messages = Messages;
            bytesToWrite = BytesToWrite;
            crcMessage = CRCMessage;
            bccMessage = BCCMessage;
        }
        
        public List<string> Messages { get { return messages; }}
        public List<byte[]> BytesToWrite { get { return bytesToWrite; }}
        public byte[] CRCMessage { get { return crcMessage; } }
        public byte[] BCCMessage { get { return bccMessage; } }
    }

    /// <summary>
    /// Bundles the RTU and ASCII probe lists and their labels into the single object passed to the
    /// Modbus worker thread.
    /// </summary>
    internal class MBXDetect
    {
        List<string> rtuMessages;
        List<string> asciiMessages;
        List<byte[]> asciiBytesToWrite;
        List<byte[]> rtuBytesToWrite;

        internal MBXDetect(List<byte[]> RTUBytesToWrite, List<string> RTUMessages, List<byte[]> ASCIIBytesToWrite, List<string> ASCIIMessages)
        {
            rtuMessages = RTUMessages;
            asciiMessages = ASCIIMessages;
            asciiBytesToWrite = ASCIIBytesToWrite;
            rtuBytesToWrite = RTUBytesToWrite;
        }

        public List<string> RTUMessages { get { return rtuMessages; } }
        public List<string> ASCIIMessages { get { return asciiMessages; } }
        public List<byte[]> ASCIIBytesToWrite { get { return asciiBytesToWrite; } }
        public List<byte[]> RTUBytesToWrite { get { return rtuBytesToWrite; } }
    }

    /// <summary>
    /// Lets a raw window handle from the caller serve as the owner of the modal progress forms.
    /// </summary>
    internal class MyNativeWindow : IWin32Window
    {
        IntPtr m_MyHandle;

        // Constructor for the MyNativeWindow class.
        internal MyNativeWindow(IntPtr handle)
        {
            m_MyHandle = handle;
        }

        // Note the interface requires this read-only property.
        public IntPtr Handle
        {
            get
            {
                return m_MyHandle;
            }
        }
    }
}
