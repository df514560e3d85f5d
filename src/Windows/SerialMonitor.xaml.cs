using System;
using System.Windows;
using System.Windows.Controls;
using System.IO.Ports;
using System.Windows.Input;

namespace Welsavio
{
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
            }));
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
