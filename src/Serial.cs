using System;
using System.IO.Ports;

namespace Welsavio
{
    public class Serial
    {
        private byte[] buffer = new byte[500];

        private SerialPort port;
        private Int32 index;

        public class SerialDataEvent : EventArgs
        {
            public string Data { get; set; }
        }
        public event EventHandler ReadLine;

        private void ReadSerialData(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                int b;
                while ((b = port.ReadByte()) != -1)
                {
                    if (b == 10)
                    {
                        var str = System.Text.Encoding.ASCII.GetString(buffer, 0, index);
                        if (ReadLine != null)
                        {
                            ReadLine(this, new SerialDataEvent { Data = str });
                        }
                        index = 0;
                    }
                    else
                    {
                        if (index == buffer.Length)
                            Array.Resize(ref buffer, buffer.Length * 2);
                        buffer[index++] = (byte)b;
                    }
                }
            }
            catch (System.IO.IOException) { }
            catch (TimeoutException) { }
            catch (InvalidOperationException) { }
        }

        public bool Open(string portName)
        {
            if (port == null || !port.IsOpen)
            {
                port = new SerialPort(portName);
                port.ReadTimeout = 1000;
                port.WriteTimeout = 1000;
                port.BaudRate = 115200;
                port.DtrEnable = true;
                port.RtsEnable = true;
                port.DataReceived += new SerialDataReceivedEventHandler(ReadSerialData);
                port.Open();

                return true;
            }

            return false;
        }

        public void WriteLine(string line)
        {
            if (port != null && port.IsOpen)
            {
                port.WriteLine(line);
            }
        }

        public void Close()
        {
            if (port != null && port.IsOpen)
            {
                port.Close();
                port = null;
            }
        }
    }
}
