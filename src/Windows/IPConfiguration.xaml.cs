/*
 * Shows a window for editing a unit's network settings and a list of device addresses, then sends
 * them over a serial port. SetData parses key;value lines into fields and a device list, and
 * updateView fills the fixed fields and appends one grid row per device plus a save button.
 * Clicking save validates every TextBox in the grid, opens the shared App.serial port, writes the
 * command sequence, then closes the port and the window. IsOpen tracks whether the window is
 * showing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Welsavio
{
    /// <summary>
    /// Interaction logic for IPConfiguration.xaml
    /// </summary>
    public partial class IPConfiguration : Window
    {
        /// <summary>
        /// One entry from a "dev" line: its address, enabled flag, and the type text shown as the
        /// row label.
        /// </summary>
        private struct Device
        {
            public string ip;
            public bool enabled;
            public string type;
            public Device(string ip, bool enabled, string type)
            {
                this.ip = ip;
                this.enabled = enabled;
                this.type = type;
            }
        }

        /// <summary>
        /// Set true once content has rendered and false when the window starts closing.
        /// </summary>
        public bool IsOpen { get; private set; }

        private Logger logger;
        private string serialPort;

        /// <summary>
        /// ipFields and deviceEnable hold the controls created per device, in the same order as
        /// devices; saveIP_Click pairs them by index.
        /// </summary>
        private List<TextBox> ipFields;
        private List<CheckBox> deviceEnable;
        private List<Device> devices;

        private string ip;
        private string subnet;
        private string gateway;
        private string dns;
        private bool isDHCP;

        public IPConfiguration(Logger logger, string serialPort)
        {
            InitializeComponent();
            this.logger = logger;
            this.serialPort = serialPort;
            this.ipFields = new List<TextBox>();
            this.deviceEnable = new List<CheckBox>();
            this.SizeToContent = SizeToContent.WidthAndHeight;

            this.devices = new List<Device>();
        }

        public void SetData(List<string> data)
        {
            
            data.ForEach(delegate (string line) {
                string[] str = line.Split(';');
                switch (str[0]){
                    case "ip":
                        ip = str[1];
                        break;
                    case "subnet":
                        subnet = str[1];
                        break;
                    case "gateway":
                        gateway = str[1];
                        break;
                    case "dns":
                        dns = str[1];
                        break;
                    case "dev":
                        devices.Add(new Device(str[3],str[4] == "1",str[2]));
                        break;
                    default:
                        break;
                }
            });
            updateView();
        }

        private void updateView()
        {
            // The work is queued on the application dispatcher, so it runs on the UI thread after
            // this method returns, whatever thread called SetData.
            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                ipField.Text        = ip;
                subnetField.Text    = subnet;
                gatewayField.Text   = gateway;
                dnsField.Text       = dns;
                dhcpCheckbox.IsChecked = ip.Equals("0.0.0.0");
                setIPFieldsEnabled(!dhcpCheckbox.IsChecked.Value);
                // Device rows start at grid row 6, so the third device goes to row 8: type label
                // in column 0, address box in column 1, enable box in column 2.
                for (var i = 0; i < devices.Count; i++)
                {
                    RowDefinition rowDef = new RowDefinition();
                    rowDef.Height = new GridLength(30);
                    this.mainGrid.RowDefinitions.Add(rowDef);
                    TextBox tb = new TextBox();
                    tb.Height = 23;
                    tb.Text = devices[i].ip;
                    Grid.SetColumn(tb, 1);
                    Grid.SetRow(tb, 6+i);
                    mainGrid.Children.Add(tb);
                    ipFields.Add(tb);

                    Label label = new Label();
                    label.Content = devices[i].type;
                    Grid.SetRow(label, 6 + i);
                    Grid.SetColumn(label,0);
                    CheckBox cb = new CheckBox();
                    cb.Content = "Enable";
                    cb.IsChecked = devices[i].enabled;
                    cb.VerticalAlignment = VerticalAlignment.Center;
                    cb.Margin = new Thickness(8,0,0,0);
                    Grid.SetRow(cb, 6+i);
                    Grid.SetColumn(cb, 2);
                    deviceEnable.Add(cb);
                    mainGrid.Children.Add(cb);
                    mainGrid.Children.Add(label);
                }
                // A final 43-pixel row holds the save button at row 6 plus the device count, e.g.
                // row 8 for two devices.
                RowDefinition rd = new RowDefinition();
                rd.Height = new GridLength(43);
                this.mainGrid.RowDefinitions.Add(rd);

                Button saveButton = new Button();
                saveButton.Content = "Save IP";
                saveButton.Margin = new Thickness(10);
                saveButton.Click += saveIP_Click;
                Grid.SetColumn(saveButton, 2);
                Grid.SetRow(saveButton, (6+devices.Count));
                mainGrid.Children.Add(saveButton);

            }));
        }

        private string verifyIP(string str)
        {
            Regex rx = new Regex(@"(\d{1,3})\.(\d{1,3})\.(\d{1,3})\.(\d{1,3})", RegexOptions.None);
            Match match = rx.Match(str);
            if (match.Success)
            {
                GroupCollection g = match.Groups;
                for(var i = 1; i <= 4; i++)
                {
                    int val = int.Parse(g[i].Value);
                    if(val < 0 || val > 255)
                    {
                        return null;
                    }
                }
                return g[0].Value;
            }
            return null;

        }

        /// <summary>
        /// On success the box returns to black on white and its text becomes the matched address;
        /// on failure it turns red with white text and keeps its text.
        /// </summary>
        private bool verifyIPField(TextBox tb)
        {
            string res = verifyIP(tb.Text);
            if(res != null)
            {
                tb.Background = Brushes.White;
                tb.Foreground = Brushes.Black;
                tb.Text = res;
                return true;
            }
            else
            {
                tb.Background = Brushes.Red;
                tb.Foreground = Brushes.White;
            }
            return false;
        }

        private void setIPFieldsEnabled(bool state)
        {
            ipField.IsEnabled = state;
            subnetField.IsEnabled = state;
            gatewayField.IsEnabled = state;
            dnsField.IsEnabled = state;
        }

        private void dhcpCheckbox_Checked(object sender, RoutedEventArgs e)
        {
            bool isChecked = dhcpCheckbox.IsChecked.Value;
            setIPFieldsEnabled(!isChecked);
            if (isChecked)
            {
                ipField.Text = "0.0.0.0";
            }
            else
            {
                ipField.Text = "192.168.10.99";
            }
        }

        private void saveIP_Click(object sender, System.EventArgs e)
        {
            System.Console.WriteLine("Saving IP settings...");

            // Every TextBox child of the grid, including the device boxes, must pass; the first
            // failure ends the save before the port is opened.
            foreach(var child in mainGrid.Children)
            {
                if(child.GetType() == typeof(TextBox))
                { 
                    if (!verifyIPField((TextBox)child))
                    {
                        return;
                    }
                }
            }

            try
            {
                if (!App.serial.Open(serialPort))
                {
                    logger.log("Error, could not open serial port");
                    return;
                }
            }
            catch (System.UnauthorizedAccessException)
            {
                logger.log("Unauthorized access while trying to open serial port");
                return;
            }
            catch (System.IO.IOException)
            {
                return;
            }

            // Sends bulkip, the four network values, one ipDeviceN and enableDeviceN pair per
            // device, then store and reset.
            App.serial.WriteLine("bulkip");
            App.serial.WriteLine("ip="+ipField.Text);
            App.serial.WriteLine("subnet="+subnetField.Text);
            App.serial.WriteLine("gateway="+gatewayField.Text);
            App.serial.WriteLine("dns="+dnsField.Text);

            // Device numbers start at 1 while the lists start at 0, so device 1 uses ipFields[0]
            // and deviceEnable[0].
            for(var i = 1; i <= devices.Count; i++)
            {
                App.serial.WriteLine("ipDevice"+i+"="+ ipFields[i - 1].Text);
                App.serial.WriteLine("enableDevice"+i+"=" + (deviceEnable[i-1].IsChecked.Value ? 1:0));
                }
            App.serial.WriteLine("store");
            App.serial.WriteLine("reset");
            // Blocks the UI thread for 200 ms between the last write and closing the port.
            Thread.Sleep(200);
            App.serial.Close();
            this.Close();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            IsOpen = false;
        }

        private void Window_ContentRendered(object sender, System.EventArgs e)
        {
            IsOpen = true;
        }


    }
}
