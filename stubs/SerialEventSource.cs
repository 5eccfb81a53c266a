// Stand-in for the serial driver's notice of received bytes, which Mono's SerialPort never gives on
// Linux: while a ValdaTiaClass's port is open and bytes wait, one background thread raises that
// port's DataReceived, and waits for the handlers to return before it looks again.
using System;
using System.IO.Ports;
using System.Reflection;
using System.Threading;

namespace ValdaTia.Stubs
{
    public static class SerialEventSource
    {
        public static void Start(ValdaTiaClass owner)
        {
            const BindingFlags hidden = BindingFlags.NonPublic | BindingFlags.Instance;
            SerialPort serial = (SerialPort)typeof(ValdaTiaClass).GetField("serial", hidden).GetValue(owner);
            MethodInfo raise = typeof(SerialPort).GetMethod("OnDataReceived", hidden, null, new Type[] { typeof(SerialDataReceivedEventArgs) }, null);
            object[] args = { typeof(SerialDataReceivedEventArgs).GetConstructor(hidden, null, new Type[] { typeof(SerialData) }, null)
                .Invoke(new object[] { SerialData.Chars }) };
            Thread thread = new Thread(() =>
            {
                try
                {
                    while (serial.IsOpen)
                    {
                        if (serial.BytesToRead > 0)
                            raise.Invoke(serial, args);
                        else
                            Thread.Sleep(5);
                    }
                }
                catch (Exception) when (!serial.IsOpen)
                {
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }
    }
}
