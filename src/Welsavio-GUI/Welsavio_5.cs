using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.IO.Ports;
using System.Reflection;
using System.IO;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Input;

namespace Welsavio
{
    public class Appl
    {
        public static string GetProgramVersion()
        {
            return FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion;
        }

        public static string GetWindowsVersion()
        {
            OperatingSystem os = Environment.OSVersion;
            Version version = os.Version;

            Console.WriteLine(version);

            String operatingSystem = "";

            if (os.Platform == PlatformID.Win32Windows)
            {
                switch (version.Minor)
                {
                    case 0:
                        operatingSystem = "95";
                        break;
                    case 10:
                        if (version.Revision.ToString() == "2222A")
                        {
                            operatingSystem = "98SE";
                        }
                        else
                        {
                            operatingSystem = "98";
                        }
                        break;
                    case 90:
                        operatingSystem = "Me";
                        break;
                    default:
                        break;
                }
            }
            else if (os.Platform == PlatformID.Win32NT)
            {
                switch (version.Major)
                {
                    case 3:
                        operatingSystem = "NT 3.51";
                        break;
                    case 4:
                        operatingSystem = "NT 4.0";
                        break;
                    case 5:
                        if (version.Minor == 0)
                            operatingSystem = "2000";
                        else
                            operatingSystem = "XP";
                        break;
                    case 6:
                        if (version.Minor == 0)
                            operatingSystem = "Vista";
                        else if (version.Minor == 1)
                            operatingSystem = "7";
                        else if (version.Minor == 2)
                            operatingSystem = "8";
                        else
                            operatingSystem = "8.1";
                        break;
                    case 10:
                        operatingSystem = "10";
                        break;
                    default:
                        break;
                }
            }

            if (operatingSystem != "")
            {
                operatingSystem = "Windows " + operatingSystem;
                if (os.ServicePack != "")
                {
                    operatingSystem += " " + os.ServicePack;
                }
            }

            return operatingSystem;
        }
    }

    public class Logger
    {
        public string getLogPath()
        {
            var path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            path += "\\Welsavio\\Firmware Updater\\";

            try
            {
                if (!Directory.Exists(path))
                    Directory.CreateDirectory(path);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }

            return path + "log.txt";
        }

        public void log(string message)
        {
            var entry = string.Format("[{0}] {1}\r\n", DateTime.Now.ToString(), message);
            Console.Write(entry);
            File.AppendAllText(getLogPath(), entry);
        }

        public Logger()
        {
            var lines = new string[0];

            try
            {
                lines = File.ReadAllLines(getLogPath());
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }

            if (lines.Length > 200)
            {
                lines = lines.Reverse().Take(200).Reverse().ToArray();
                File.WriteAllLines(getLogPath(), lines);
                this.log("Truncated file to 200 lines");
            }

            log("-----------------------------------------------------------------");
            log("Starting WELSAVIO Firmware Updater v" + Appl.GetProgramVersion() + " on " + Appl.GetWindowsVersion());
        }
    }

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

    public partial class SerialMonitor : Window
    {
        private SerialPort serial;
        private bool terminating;

        private string _portName;

        public bool IsOpen { get; private set; }
        private bool _autoScroll = true;
        public Logger logger;

        public SerialMonitor(Logger logger)
        {
            InitializeComponent();
            this.logger = logger;
        }

        public bool IsIdle()
        {
            return !serial.IsOpen;
        }

        public bool OpenPort(string portName, int baudRate = 0)
        {
            Console.WriteLine("Opening port " + portName + " at baud rate " + baudRate);
            terminating = false;
            _portName = portName;
            serial = new SerialPort(portName);
            serial.BaudRate = baudRate;
            serial.ReadTimeout = 1000;
            serial.DtrEnable = true;
            serial.DataReceived += new SerialDataReceivedEventHandler(ReadSerialData);

            try
            {
                serial.Open();
            }
            catch (UnauthorizedAccessException)
            {
                MessageBox.Show("Could not open serial port " + portName);
                return false;
            }
            catch (System.IO.IOException)
            {
                Console.WriteLine("The serial port " + portName + " does not exist");
                return false;
            }

            return true;
        }

        private void ReadSerialData(object sender, SerialDataReceivedEventArgs e)
        {
            if (terminating)
                return;
            var data = serial.ReadExisting();

            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                serialMonitorWindow.AppendText(data);
                if (_autoScroll)
                    serialMonitorWindow.ScrollToEnd();
            }), new object[0]);
        }

        private void closePort()
        {
            terminating = true;
            serial.Close();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            this.IsOpen = false;
            closePort();
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {
            this.IsOpen = true;
        }

        private void autoScroll_Checked(object sender, RoutedEventArgs e)
        {
            _autoScroll = true;
        }

        private void autoScroll_Unchecked(object sender, RoutedEventArgs e)
        {
            _autoScroll = false;
        }

        private void serialInput_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return && serial.IsOpen)
            {
                logger.log("SERIAL: User manually sent command '" + serialInput.Text + "'");
                serial.WriteLine(serialInput.Text);
                serialInput.Text = "";
            }
        }

        private void cmd_Click(object sender, RoutedEventArgs e)
        {
            string text = (sender as Button).Content.ToString();

            if (serial.IsOpen)
            {
                logger.log("SERIAL: User clicked '" + text + "'");
                serial.WriteLine(text);
            }
        }
    }
}
