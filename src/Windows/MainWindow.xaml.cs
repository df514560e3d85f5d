/*
 * Drives a firmware update and configuration tool for serial-connected controllers from a WPF
 * window. A background thread polls the serial port list every second and refreshes the drop-down.
 * The selected port's board is identified by a registry lookup that packs its USB vendor and
 * product ids into one number. Most action handlers disable the controls, run the long serial,
 * process and HTTP work on worker threads that report to the status label and progress bar through
 * dispatcher posts, and re-enable the controls when done. Firmware is written by launching bossac
 * or avrdude and parsing their console output, and update checks ask a server for a generated hex
 * file by controller id, verify its MD5 and upload it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Welsavio
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Board ids in the packed form returned by getPidVid, with the vendor id in the upper 16
        /// bits and the product id in the lower 16; uploadFirmware and checkForUpdates_Click choose
        /// their path by comparing the port's id against these.
        /// </summary>
        const uint DueProgrammingPort = 0x03EB6124u;
        const uint DueNativePort = 0x2341003Eu;
        const uint EthermegaPort = 0x26BA0003u;
        const uint AvrPort = 0x04036001u;
        const uint MicroOperationPort = 0x23418037u;
        const uint MicroProgrammingPort = 0x23410037u;
        const uint MicroProgrammingPortAlt = 0x2A030037u;

        /// <summary>
        /// Number of '#' progress characters seen in the current avrdude phase; AvrdudeReader
        /// resets it at each 'Reading |' or 'Writing |' header and uses it to drive the progress
        /// bar.
        /// </summary>
        int countHash;
        /// <summary>
        /// '#' characters seen over the whole avrdude run; uploadFirmware clears it before each
        /// upload and treats any total other than exactly 150 as a failed upload.
        /// </summary>
        int countHashTotal;
        /// <summary>
        /// Set by AvrdudeReader when avrdude prints a verification error and cleared at the start
        /// of each upload.
        /// </summary>
        bool uploadError;
        /// <summary>
        /// Port name last chosen in the drop-down, kept in sync by the SelectionChanged handler;
        /// getIPconfig, toggleWebconfig, getIP and getControllerInfo open this port.
        /// </summary>
        string selectedPort;
        /// <summary>
        /// controllerVersion, controllerCID and controllerMessage are filled by getControllerInfo,
        /// and controllerIP by getIP; each query resets its fields to null first, so a null means
        /// the last query did not get that value.
        /// </summary>
        string controllerVersion;
        string controllerCID;
        string controllerMessage;
        string controllerIP;
        SerialMonitor serialMonitor;
        IPConfiguration ipConfiguration;
        AboutBox1 aboutBox;
        /// <summary>
        /// Last port list seen by updateSerialPorts, replaced as a whole rather than changed in
        /// place, and read by the selection handler and the programming-port searches in
        /// uploadFirmware. It starts empty, so the first poll rebuilds the drop-down as soon as any
        /// port exists.
        /// </summary>
        string[] serialPorts = new string[0];
        Logger logger = new Logger();

        public MainWindow()
        {
            InitializeComponent();

            // Maps the selected drop-down index back into serialPorts; an index outside the array,
            // such as -1 while the items are cleared, leaves selectedPort unchanged.
            serialPortDropdown.SelectionChanged += (object sender, SelectionChangedEventArgs e) =>
            {
                int index = serialPortDropdown.SelectedIndex;
                if (index >= 0 && index < serialPorts.Length)
                {
                    selectedPort = serialPorts[index];
                }
            };

            // The port polling loop never ends, so it runs on a background thread that does not
            // keep the process alive after the window closes.
            new Thread(() =>
            {
                updateSerialPorts();
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Finds the USB vendor and product ids of the device behind a COM port by scanning the
        /// registry enum tree: each bus key, each device key whose name matches the VID/PID
        /// pattern, then each instance whose Device Parameters subkey has a PortName equal to port.
        /// The two 4-digit hex groups are joined and parsed, so a device key named
        /// VID_1A2B&amp;PID_3C4D with PortName COM5 gives 0x1A2B3C4D for "COM5". The first matching
        /// instance wins.
        /// </summary>
        private uint getPidVid(string port)
        {
            // The '.' between the groups matches any single character, which covers the separator
            // in device key names, and matching ignores case.
            Regex regex = new Regex("^VID_([0-9a-z]{4}).PID_([0-9a-z]{4})", RegexOptions.IgnoreCase);
            RegistryKey enumKey = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Enum");

            foreach (string busName in enumKey.GetSubKeyNames())
            {
                RegistryKey busKey = enumKey.OpenSubKey(busName);
                foreach (string deviceName in busKey.GetSubKeyNames())
                {
                    RegistryKey deviceKey = busKey.OpenSubKey(deviceName);
                    Match match = regex.Match(deviceName);
                    // Device keys without instance subkeys are skipped before any instance key is
                    // opened.
                    if (match.Success && deviceKey.SubKeyCount > 0)
                    {
                        foreach (string instanceName in deviceKey.GetSubKeyNames())
                        {
                            RegistryKey instanceKey = deviceKey.OpenSubKey(instanceName);
                            if (instanceKey.GetSubKeyNames().Contains("Device Parameters"))
                            {
                                string portName = (string)instanceKey.OpenSubKey("Device Parameters").GetValue("PortName");
                                if (portName != null && portName == port)
                                {
                                    string vid = match.Groups[1].Value;
                                    string pid = match.Groups[2].Value;
                                    return uint.Parse(vid + pid, NumberStyles.HexNumber);
                                }
                            }
                        }
                    }
                }
            }
            // 0 matches none of the board constants, so callers treat such a port as an
            // unsupported device.
            return 0;
        }

        /// <summary>
        /// Asks the controller on the selected port for its IP configuration and returns the lines
        /// sent between the start and end markers, or an empty list when nothing was collected
        /// within 20 seconds. It blocks the calling thread while polling every 500 ms, so callers
        /// run it on a worker thread; the status label counts down the remaining seconds and is
        /// cleared or set to a failure message at the end.
        /// </summary>
        private List<string> getIPconfig(string port)
        {
            List<string> response = new List<string>();

            bool dumpStart = false;
            bool dumpEnd = false;

            Stopwatch timer = new Stopwatch();
            timer.Start();

            try
            {
                // Opens the port held in the selectedPort field through the shared App.serial
                // wrapper; open failures are only logged or ignored, and the request below is
                // written either way.
                App.serial.Open(selectedPort);
            }
            catch (UnauthorizedAccessException)
            {
                Console.WriteLine("Unauthorized access while trying to open serial port");
            }
            catch (IOException) { }

            App.serial.WriteLine("dumpIP");

            // Line handler acting as a small state machine: a line ending in 'start_dump' turns on
            // collection, and later lines are collected until one starting with 'end_dump' sets
            // dumpEnd. An 'end_dump' seen before any start means the handler joined a dump midway,
            // so it sends the request again to get a full copy.
            EventHandler evtHandler = (object sender, EventArgs e) =>
            {
                Serial.SerialDataEvent dataEvent = (Serial.SerialDataEvent)e;

                // Checked before the marker tests so collected lines are stored as they are; the
                // start line itself is not added, because dumpStart is still false when it
                // arrives.
                if (dumpStart && !dataEvent.Data.StartsWith("end_dump"))
                {
                    response.Add(dataEvent.Data);
                    return;
                }
                if (dataEvent.Data.StartsWith("end_dump"))
                {
                    if (!dumpStart)
                    {
                        App.serial.WriteLine("dumpIP");
                        return;
                    }
                    dumpEnd = true;
                    return;
                }
                if (dataEvent.Data.EndsWith("start_dump"))
                {
                    dumpStart = true;
                }
            };

            App.serial.ReadLine += evtHandler;
            // The loop ends as soon as the handler sets dumpEnd or 20 seconds pass, whichever
            // comes first.
            while (timer.Elapsed.TotalSeconds < 20 && !dumpEnd)
            {
                setStatus(string.Format("Waiting for controller to send IP configuration.. ({0:N0}s)", 20 - timer.Elapsed.TotalSeconds));
                Thread.Sleep(500);
            }
            // The handler is detached before the port is closed, so later lines are no longer fed
            // into this dump's state.
            App.serial.ReadLine -= evtHandler;
            App.serial.Close();

            // Only the line count is checked, so a dump whose end marker did not arrive before the
            // timeout still counts as received.
            if (response.Count > 0)
            {
                setStatus("");
            }
            else
            {
                setStatus("Did not receive IP information from controller. Please try again.");
            }

            return response;
        }

        /// <summary>
        /// Posts the text to the status label at Background priority and returns at once, so worker
        /// threads can call it; calls made in a row are applied in the order they were posted.
        /// </summary>
        private void setStatus(string status)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                uploadState.Content = status;
            }));
        }

        /// <summary>
        /// Runs forever on the constructor's background thread, comparing the current port names
        /// with serialPorts once per second. Only a change in the names or their order triggers a
        /// rebuild on the UI thread: the drop-down is refilled, the first entry is selected (which
        /// updates selectedPort through the SelectionChanged handler), and an open, idle serial
        /// monitor is pointed at the first port at 115200 baud.
        /// </summary>
        private void updateSerialPorts()
        {
            while (true)
            {
                string[] ports = SerialPort.GetPortNames();
                if (!ports.SequenceEqual(serialPorts))
                {
                    // Assigned before the UI post, so the posted rebuild reads the new array.
                    serialPorts = ports;
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                    {
                        serialPortDropdown.Items.Clear();
                        foreach (string portName in serialPorts)
                        {
                            serialPortDropdown.Items.Add(portName);
                            // The id lookup here only feeds the console log; 0x1A2B3C4D prints as
                            // '1A2B:3C4D', and a port with no registry match prints '0:0'.
                            uint pidVid = getPidVid(portName);
                            Console.WriteLine("Port " + portName + " has " + (pidVid >> 16).ToString("X") + ":" + (pidVid & 0xFFFF).ToString("X"));
                        }
                        serialPortDropdown.SelectedIndex = 0;

                        // The length check guards serialPorts[0] when every port has disappeared.
                        if (serialPorts.Length != 0 && serialMonitor != null && serialMonitor.IsActive && serialMonitor.IsIdle())
                        {
                            serialMonitor.OpenPort(serialPorts[0], 115200);
                        }
                    }));
                }
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Scans one chunk of avrdude's stderr for progress markers and returns the unconsumed
        /// tail, which uploadFirmware prepends to the next chunk so a marker split across reads is
        /// still found. Every start position is tested, lastIndex keeps the last marker start, and
        /// everything after that character is returned. For 'xx#Writ' the '#' at index 2 counts one
        /// hash and 'Writ' is returned, so a following chunk 'ing |' completes 'Writing |'. With no
        /// marker, lastIndex stays 0 and only the first character is dropped.
        /// </summary>
        private string AvrdudeReader(string s)
        {
            string rest = "";
            int lastIndex = 0;

            for (int i = 0; i < s.Length; i++)
            {
                rest = s.Substring(i);
                if (rest.StartsWith("Reading |"))
                {
                    lastIndex = i;
                    // Each phase header restarts the per-phase count, so the progress bar starts
                    // again from zero for the verify pass.
                    countHash = 0;
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                    {
                        uploadState.Content = "Verifying firmware...";
                    }));
                }
                else if (rest.StartsWith("Writing |"))
                {
                    lastIndex = i;
                    countHash = 0;
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                    {
                        uploadState.Content = "Writing firmware...";
                    }));
                }
                else if (rest.StartsWith("verification error"))
                {
                    lastIndex = i;
                    Console.WriteLine("Verification error!");
                    uploadError = true;
                }
                else if (rest.StartsWith("#"))
                {
                    lastIndex = i;
                    countHash++;
                    countHashTotal++;
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                    {
                        // Each '#' adds 2 to the bar, so 25 hashes in one phase show 50; the
                        // posted lambda reads countHash when it runs, not when it was posted.
                        uploadProgress.Value = countHash * 2d;
                    }));
                }
            }

            return s.Substring(lastIndex + 1);
        }

        /// <summary>
        /// Maps a chunk of bossac's standard output to the status label and progress bar. 'Write'
        /// or 'Verify' anywhere in the chunk switches the phase text, with Write winning if both
        /// appear. The first number of one to three digits directly before a '%' becomes the bar
        /// value, so '[====  ] 42% (...)' sets 42. Chunks are not joined, so a percentage split
        /// across two reads is not matched.
        /// </summary>
        private void BossacReader(string s)
        {
            if (s.Contains("Write"))
            {
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    uploadState.Content = "Writing firmware...";
                }));
            }
            else if (s.Contains("Verify"))
            {
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    uploadState.Content = "Verifying firmware...";
                }));
            }

            Regex regex = new Regex("(\\d{1,3})%", RegexOptions.IgnoreCase);
            Match match = regex.Match(s);
            if (match.Success)
            {
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    uploadProgress.Value = short.Parse(match.Groups[1].Value);
                }));
            }
        }

        /// <summary>
        /// Opens the port at 1200 baud, holds it for delay milliseconds and closes it;
        /// uploadFirmware uses this as the board reset before it searches for the programming port.
        /// Open failures propagate to the caller, which catches IOException.
        /// </summary>
        private void resetPort(string port, int delay)
        {
            SerialPort serial = new SerialPort(port) { BaudRate = 1200 };
            serial.Open();
            Thread.Sleep(delay);
            serial.Close();
        }

        /// <summary>
        /// Posts the JSON text to the update server and returns the reply as a flat string
        /// dictionary. A WebException is replaced by a local reply with status 'error' and
        /// description 'internal', which checkForUpdates_Click reports as a missing internet
        /// connection.
        /// </summary>
        private Dictionary<string, string> serverRequest(string data)
        {
            string result;
            JavaScriptSerializer serializer = new JavaScriptSerializer();

            using (WebClient client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                try
                {
                    result = client.UploadString("https://cores.welsavio.example/api.php", "POST", data);
                }
                catch (WebException exception)
                {
                    Console.WriteLine(exception.ToString());
                    result = "{\"status\": \"error\", \"description\": \"internal\"}";
                }
            }

            return serializer.Deserialize<Dictionary<string, string>>(result);
        }

        /// <summary>
        /// Enables or disables every control that starts port or server work, posted to the UI
        /// thread so worker threads can call it; the action handlers disable them first and
        /// re-enable them when their work ends.
        /// </summary>
        private void setUserEnabled(bool state)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                menuItemLoadFromFile.IsEnabled = state;
                serialPortDropdown.IsEnabled = state;
                openSerialMonitorButton.IsEnabled = state;
                checkForUpdates.IsEnabled = state;
                configurationButton.IsEnabled = state;
                localConfigurationButton.IsEnabled = state;
                ipConfigurationButton.IsEnabled = state;
            }));
        }

        /// <summary>
        /// Uploads a hex file to the board on serialPort and returns true only when the flashing
        /// step is judged successful. It first asks the running firmware to prepare by writing
        /// 'prepareUpload' at 115200 baud with DTR on, then identifies the board by its packed id:
        /// Due boards are flashed with bossac, and Ethermega, AVR and Micro boards with avrdude.
        /// Boards that come back on a separate programming port after a reset are found by
        /// searching serialPorts, which the polling thread refreshes. It blocks for the whole
        /// upload, so callers run it on a worker thread.
        /// </summary>
        private bool uploadFirmware(string fileName, string serialPort)
        {
            bool success = false;

            logger.log("Uploading firmware " + fileName + " to " + serialPort);

            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                uploadState.Content = "Preparing upload...";
            }));

            // These counters are shared with AvrdudeReader and must be cleared before each run,
            // because the success test below reads their totals.
            countHashTotal = 0;
            countHash = 0;
            uploadError = false;

            // Output is redirected and no shell is used so the tool's progress text can be read in
            // chunks below; stream redirection requires UseShellExecute to be false.
            Process process = new Process();
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.RedirectStandardOutput = true;

            SerialPort port = new SerialPort(serialPort);
            port.ReadTimeout = 1000;
            port.WriteTimeout = 1000;
            port.BaudRate = 115200;
            port.DtrEnable = true;

            try
            {
                port.Open();
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    uploadState.Content = "Could not open serial port " + serialPort;
                }));
                logger.log("ERROR, could not open serial port");
                // Returns before any tool runs; this and the other early returns skip the progress
                // bar reset at the end.
                return false;
            }

            try
            {
                port.Write("prepareUpload\n");
                Thread.Sleep(500);
            }
            catch (IOException)
            {
                logger.log("ERROR, could not write prepare command to serial port");
            }
            finally
            {
                port.Close();
            }

            uint deviceType = getPidVid(serialPort);

            // Due path: the native id needs a reset first, while the programming id is flashed
            // directly; both then look the programming port up by id, since it may have a
            // different name from serialPort.
            if (deviceType == DueProgrammingPort || deviceType == DueNativePort)
            {
                if (deviceType == DueNativePort)
                {
                    logger.log("Detected: SKAARDUINO Due in operation mode");
                    try
                    {
                        // Zero delay: the port is opened at 1200 baud and closed straight away.
                        resetPort(serialPort, 0);
                    }
                    catch (IOException)
                    {
                        Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                        {
                            uploadState.Content = "Could not reset device on " + serialPort;
                        }));
                        logger.log("ERROR, could not reset controller");
                        return false;
                    }
                }
                else
                {
                    logger.log("Detected: SKAARDUINO Due in programming mode");
                }

                process.StartInfo.FileName = "bossac.exe";

                int attempts = 0;
                string programmingPort = null;
                // Up to 10 passes 500 ms apart, about 5 seconds in all; the break inside the
                // foreach only leaves the inner loop, so the check below ends the outer one.
                while (attempts++ < 10)
                {
                    foreach (string portName in serialPorts)
                    {
                        if (getPidVid(portName) == DueProgrammingPort)
                        {
                            programmingPort = portName;
                            Console.WriteLine("Found programming port: " + portName);
                            logger.log("Uploading to programming port " + portName);
                            break;
                        }
                    }
                    if (programmingPort != null)
                    {
                        break;
                    }
                    Thread.Sleep(500);
                }

                if (programmingPort != null)
                {
                    // The programming port, not serialPort, is passed to bossac, and the file name
                    // is quoted so a path with spaces stays one argument.
                    process.StartInfo.Arguments = "-i -U true -e -w -v -b -p " + programmingPort + " \"" + fileName + "\" -R";
                    process.Start();

                    int count = 0;
                    char[] outputBuffer = new char[100];
                    char[] errorBuffer = new char[100];
                    List<string> output = new List<string>();

                    // Standard output is read to its end before standard error is read; each chunk
                    // of up to 100 characters feeds the progress parser and is kept for the error
                    // log.
                    while ((count = process.StandardOutput.Read(outputBuffer, 0, outputBuffer.Length)) > 0)
                    {
                        string text = new string(outputBuffer, 0, count);
                        output.Add(text);
                        BossacReader(text);
                    }
                    while ((count = process.StandardError.Read(errorBuffer, 0, errorBuffer.Length)) > 0)
                    {
                        string text = new string(errorBuffer, 0, count);
                        output.Add(text);
                    }

                    process.WaitForExit();

                    // Only an exit code above zero counts as failure, in which case every captured
                    // chunk is written to the log.
                    if (process.ExitCode > 0)
                    {
                        Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                        {
                            uploadState.Content = "An error occurred during the firmware update";
                        }));
                        logger.log("ERROR, bossac returned non-zero value. Output was");
                        for (int i = 0; i < output.Count; i++)
                        {
                            logger.log(output[i]);
                        }
                    }
                    else
                    {
                        success = true;
                        Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                        {
                            uploadState.Content = "Firmware successfully updated!";
                        }));
                        logger.log("Bossac updated firmware successfully");
                    }

                    Console.WriteLine("Bossac has exited..");
                }
                else
                {
                    Console.WriteLine("Did not find programming port within timeout period..");
                    logger.log("Could not find programming port within timeout period");
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                    {
                        uploadState.Content = "Could not connect to device";
                    }));
                }
            }
            else
            {
                // avrdude path: each board type gets its own part and programmer options, and the
                // Micro needs its programming port found first, as on the Due path.
                process.StartInfo.FileName = "avrdude.exe";

                if (deviceType == EthermegaPort)
                {
                    logger.log("Detected: Ethermega");
                    process.StartInfo.Arguments = "-Cavrdude.conf -patmega2560 -cwiring -P" + serialPort + " -b115200 -D -U flash:w:\"" + fileName + "\":i";
                }
                else if (deviceType == AvrPort)
                {
                    logger.log("Detected: SKAARDUINO AVR");
                    process.StartInfo.Arguments = "-Cavrdude.conf -patmega1284p -carduino -P" + serialPort + " -b115200 -D -U flash:w:\"" + fileName + "\":i";
                }
                else if (deviceType == MicroOperationPort || deviceType == MicroProgrammingPort || deviceType == MicroProgrammingPortAlt)
                {
                    if (deviceType == MicroOperationPort)
                    {
                        logger.log("Detected: Arduino Micro in operation mode");
                        try
                        {
                            // The Micro reset holds the 1200 baud port open for one second; an
                            // IOException here is logged, and the port search still runs.
                            resetPort(serialPort, 1000);
                        }
                        catch (IOException)
                        {
                            logger.log("ERROR, IOException occured during reset of arduino micro. Should still be reset, trying to continue..");
                        }
                    }
                    else
                    {
                        logger.log("Detected: Arduino Micro in programming mode");
                    }

                    int attempts = 0;
                    string programmingPort = null;
                    // Same 10-pass search as the Due path, but either Micro programming id is
                    // accepted; getPidVid may be called twice per port in each pass.
                    while (attempts++ < 10)
                    {
                        foreach (string portName in serialPorts)
                        {
                            if (getPidVid(portName) == MicroProgrammingPort || getPidVid(portName) == MicroProgrammingPortAlt)
                            {
                                programmingPort = portName;
                                Console.WriteLine("Found programming port: " + portName);
                                logger.log("Uploading to programming port " + portName);
                                break;
                            }
                        }
                        if (programmingPort != null)
                        {
                            break;
                        }
                        Thread.Sleep(500);
                    }

                    if (programmingPort != null)
                    {
                        process.StartInfo.Arguments = "-Cavrdude.conf -patmega32u4 -cavr109 -P" + programmingPort + " -b57600 -D -U flash:w:\"" + fileName + "\":i";
                    }
                    else
                    {
                        // No programming port was found, so avrdude is never started and false is
                        // returned.
                        return false;
                    }
                }
                else
                {
                    logger.log("Detected: Unsupported device");
                    return false;
                }

                process.Start();

                int count = 0;
                string buffer = "";
                // Progress arrives on stderr, read 20 characters at a time; the tail returned by
                // AvrdudeReader is carried into the next read so markers split between reads are
                // still recognised.
                char[] chars = new char[20];
                while ((count = process.StandardError.Read(chars, 0, chars.Length)) > 0)
                {
                    buffer = AvrdudeReader(buffer + new string(chars, 0, count));
                }

                Console.WriteLine(countHashTotal);

                // avrdude's exit code is not checked; success requires no verification error and
                // exactly 150 '#' characters over the whole run.
                if (uploadError || countHashTotal != 150)
                {
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                    {
                        uploadState.Content = "An error occurred during the firmware update";
                    }));
                    logger.log("ERROR, avrdude returned error!");
                }
                else
                {
                    success = true;
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                    {
                        uploadState.Content = "Firmware successfully updated!";
                    }));
                    logger.log("Avrdude updated firmware successfully");
                }
            }

            // Clears the progress bar after either tool path finishes.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                uploadProgress.Value = 0;
            }));

            return success;
        }

        /// <summary>
        /// Sends 'webconfig' to the controller on the selected port and waits up to 20 seconds for
        /// its reply. It returns the host from a 'Starting webserver for configuration at http:'
        /// line, 'off' when the controller reports 'Stopping webserver', or null on timeout or when
        /// Open reports failure. It blocks the calling thread while polling every 500 ms.
        /// </summary>
        private string toggleWebconfig()
        {
            string IP = null;

            try
            {
                // A false return from Open ends the method at once, but exceptions from Open are
                // only logged and the command is still written.
                if (!App.serial.Open(selectedPort))
                {
                    logger.log("Error, could not open serial port");
                    return null;
                }
            }
            catch (UnauthorizedAccessException)
            {
                logger.log("Unauthorized access while trying to open serial port");
            }
            catch (IOException) { }

            App.serial.WriteLine("webconfig");

            Stopwatch timer = new Stopwatch();
            timer.Start();

            EventHandler evtHandler = (object sender, EventArgs e) =>
            {
                Serial.SerialDataEvent dataEvent = (Serial.SerialDataEvent)e;

                if (dataEvent.Data.StartsWith("Starting webserver for configuration at http:"))
                {
                    // The fixed prefix is 45 characters, so Substring(47) also skips the two
                    // characters after 'http:'; for a line where '//' follows 'http:' and then the
                    // host, IP becomes the host alone.
                    IP = dataEvent.Data.Substring(47);
                }
                if (dataEvent.Data.StartsWith("Stopping webserver"))
                {
                    IP = "off";
                }
            };

            App.serial.ReadLine += evtHandler;
            while (timer.Elapsed.TotalSeconds < 20 && IP == null)
            {
                setStatus(string.Format("Waiting for device to toggle configuration mode.. ({0:N0}s)", 20 - timer.Elapsed.TotalSeconds));
                Thread.Sleep(500);
            }

            if (IP != null)
            {
                if (IP == "off")
                {
                    setStatus("Deactivated local webserver on controller");
                }
                else
                {
                    setStatus("");
                }
            }
            else
            {
                setStatus("Could not toggle local configuration");
            }

            App.serial.ReadLine -= evtHandler;
            App.serial.Close();

            return IP;
        }

        /// <summary>
        /// Puts the controller into configuration mode by sending 'config', then reads lines for up
        /// to 20 seconds until one starts with 'IP address: ', storing the rest in controllerIP and
        /// returning true when found. The first port is closed right after the write, and after a
        /// 2-second pause a new one is opened with a 500 ms read timeout; reopening is tried on
        /// every pass while the port is closed.
        /// </summary>
        private bool getIP()
        {
            controllerIP = null;
            SerialPort serial = null;

            try
            {
                serial = new SerialPort(selectedPort);

                serial.ReadTimeout = 1000;
                serial.WriteTimeout = 1000;
                serial.BaudRate = 115200;
                serial.DtrEnable = true;

                serial.Open();
            }
            catch (Exception)
            {
                Console.WriteLine("Exception while trying to open serial port");
                return false;
            }

            if (serial.IsOpen)
            {
                try
                {
                    serial.Write("config\n");
                    serial.Close();
                }
                catch (Exception) { }
                Thread.Sleep(2000);

                Stopwatch stopWatch = new Stopwatch();
                stopWatch.Start();

                while (stopWatch.Elapsed.TotalSeconds < 20)
                {
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                    {
                        uploadState.Content = string.Format("Waiting for device to enter configuration mode.. ({0:N0}s)", 20 - stopWatch.Elapsed.TotalSeconds);
                    }));

                    // Reopens only when the port is closed, so one open port serves all later
                    // reads; a read timeout or I/O error just moves on to the next pass.
                    if (serial == null || !serial.IsOpen)
                    {
                        serial = new SerialPort(selectedPort);

                        serial.BaudRate = 115200;
                        serial.ReadTimeout = 500;
                        serial.DtrEnable = true;

                        serial.Open();
                    }

                    if (serial.IsOpen)
                    {
                        try
                        {
                            string line = serial.ReadLine();

                            if (line.StartsWith("IP address: "))
                            {
                                // 'IP address: ' is 12 characters long, so the rest of the line is
                                // stored.
                                controllerIP = line.Substring(12);
                                break;
                            }
                        }
                        catch (TimeoutException) { }
                        catch (IOException) { }
                    }
                    Thread.Sleep(500);
                }
            }

            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                uploadState.Content = "";
            }));

            try
            {
                serial.Close();
            }
            catch (IOException) { }

            return controllerIP != null;
        }

        /// <summary>
        /// Queries the controller on the selected port for its CID and firmware version, reopening
        /// the port as needed and retrying every 500 ms for up to 20 seconds. Each pass writes both
        /// requests and reads one line, so the answers are gathered over several passes into the
        /// controller fields. It returns true only when both CID and version were read; a
        /// 'CID:MSG:' line shows its message to the user and ends the wait without success.
        /// </summary>
        private bool getControllerInfo()
        {
            controllerCID = null;
            controllerVersion = null;
            controllerMessage = null;

            Stopwatch stopWatch = new Stopwatch();
            stopWatch.Start();

            SerialPort serial = null;

            while (stopWatch.Elapsed.TotalSeconds < 20)
            {
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    uploadState.Content = string.Format("Waiting for device to boot.. ({0:N0}s)", 20 - stopWatch.Elapsed.TotalSeconds);
                }));

                try
                {
                    if (serial == null || !serial.IsOpen)
                    {
                        serial = new SerialPort(selectedPort);

                        serial.ReadTimeout = 1000;
                        serial.WriteTimeout = 1000;
                        serial.BaudRate = 115200;
                        serial.DtrEnable = true;

                        serial.Open();
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    Console.WriteLine("Unauthorized access while trying to open serial port");
                }
                catch (IOException) { }

                if (serial.IsOpen)
                {
                    try
                    {
                        // Both commands are written on every pass, but only one reply line is
                        // read, so the other reply is picked up by a later pass's read.
                        serial.Write("getCID\ngetVersion\n");
                        string line = serial.ReadLine();

                        // Tested before the plain 'CID:' prefix, which such a line also starts
                        // with.
                        if (line.StartsWith("CID:MSG:"))
                        {
                            controllerMessage = line.Substring(8);
                            alertDialog(controllerMessage);
                        }
                        else if (line.StartsWith("CID:"))
                        {
                            // Takes exactly 32 characters after the 4-character prefix, so the
                            // line must hold at least 36 characters, and any text after them is
                            // dropped.
                            controllerCID = line.Substring(4, 32);
                        }
                        else if (line.StartsWith("VERSION:"))
                        {
                            controllerVersion = line.Substring(8);
                        }
                    }
                    catch (IOException)
                    {
                        Console.WriteLine("Serial IOException occurred..");
                    }
                    catch (TimeoutException) { }
                    catch (InvalidOperationException) { }
                }

                // && binds tighter than ||, so the loop ends when both CID and version are known,
                // or as soon as a message has arrived.
                if (controllerCID != null && controllerVersion != null || controllerMessage != null)
                {
                    break;
                }

                Thread.Sleep(500);
            }

            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                uploadState.Content = "";
            }));

            try
            {
                serial.Close();
            }
            catch (IOException) { }

            return controllerCID != null && controllerVersion != null;
        }

        /// <summary>
        /// Blocks until the user answers; the update worker thread calls it with no owner window.
        /// </summary>
        private bool confirmDialog(string text)
        {
            return MessageBox.Show(text, "Confirm", MessageBoxButton.YesNo) == MessageBoxResult.Yes;
        }

        /// <summary>
        /// Posted so worker threads can show a message; the call returns before the box appears.
        /// </summary>
        private void alertDialog(string text)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                MessageBox.Show(text);
            }));
        }

        /// <summary>
        /// Closes the serial monitor and IP configuration windows if present and drops the
        /// references, so later null checks treat them as gone; the port-based action handlers call
        /// it before using the port.
        /// </summary>
        private void CloseConfigWindows()
        {
            if (serialMonitor != null)
            {
                serialMonitor.Close();
                serialMonitor = null;
            }
            if (ipConfiguration != null)
            {
                ipConfiguration.Close();
                ipConfiguration = null;
            }
        }

        /// <summary>
        /// Brings an open monitor to the front. Otherwise it closes the other config window, opens
        /// a new monitor on the selected port at 115200 baud, and discards it again if the port
        /// cannot be opened.
        /// </summary>
        private void openSerialMonitorButton_Click(object sender, RoutedEventArgs e)
        {
            if (serialMonitor != null && serialMonitor.IsOpen)
            {
                serialMonitor.Activate();
                return;
            }

            CloseConfigWindows();

            if (serialPortDropdown.SelectedValue == null)
            {
                MessageBox.Show("Please select a serial port in the drop-down menu.");
                return;
            }

            serialMonitor = new SerialMonitor(logger);
            serialMonitor.Show();

            if (!serialMonitor.OpenPort(serialPortDropdown.SelectedValue as string, 115200))
            {
                logger.log("Error, could not open port for serial monitor");
                serialMonitor.Close();
                serialMonitor = null;
            }
        }

        /// <summary>
        /// Reads the controller's IP configuration on a worker thread and, when lines arrive, opens
        /// the IP configuration window filled with them. The window is created through the UI
        /// thread's SynchronizationContext captured here, because WPF windows must be created and
        /// shown on the UI thread.
        /// </summary>
        private void openIPConfiguration_Click(object sender, RoutedEventArgs e)
        {
            if (ipConfiguration != null && ipConfiguration.IsOpen)
            {
                ipConfiguration.Activate();
                return;
            }

            CloseConfigWindows();

            if (serialPortDropdown.SelectedValue == null)
            {
                MessageBox.Show("Please select a serial port in the drop-down menu.");
                return;
            }

            // This local hides the field of the same name and is passed to the worker and to the
            // new window.
            string selectedPort = serialPortDropdown.SelectedValue as string;
            setUserEnabled(false);

            SynchronizationContext uiContext = SynchronizationContext.Current;

            new Thread(() =>
            {
                List<string> response = getIPconfig(selectedPort);

                if (response.Count > 0)
                {
                    Task.Run(() =>
                    {
                        uiContext.Post((object state) =>
                        {
                            ipConfiguration = new IPConfiguration(logger, selectedPort);
                            ipConfiguration.SetData(response);
                            ipConfiguration.Show();
                        }, "");
                    });
                }

                // Runs whether or not a window is opened; the window creation is posted and may
                // finish after this.
                setUserEnabled(true);
            }).Start();
        }

        /// <summary>
        /// Runs the server-driven update for Due boards. A worker thread first tries to read CID
        /// and version from the running firmware; if that fails, or the board has the programming
        /// id, it offers to flash an intermediate firmware and queries again. With CID and version
        /// known, it asks the server to check for an update, and a reply with a ticket id starts
        /// polling for the generated hex file, which is checked against its MD5 and uploaded, with
        /// the result reported back. Other device types only get a status message.
        /// </summary>
        private void checkForUpdates_Click(object sender, RoutedEventArgs e)
        {
            CloseConfigWindows();

            if (serialPortDropdown.SelectedValue == null)
            {
                MessageBox.Show("Please select a serial port in the drop-down menu.");
                return;
            }

            logger.log("User clicked 'Check for Updates'");
            setUserEnabled(false);

            string port = serialPortDropdown.SelectedValue as string;
            string type = null;
            uint deviceType = getPidVid(port);
            bool supported = true;
            bool contactServer = false;

            // Only the two Due ids are supported; type names the platform in the server request
            // and in the intermediate file name.
            if (deviceType == DueProgrammingPort || deviceType == DueNativePort)
            {
                type = "due";
                logger.log("Detected DUE based controller");
            }
            else
            {
                setStatus("Check for updates is not supported for this device type.");
                supported = false;
            }

            if (supported)
            {
                SynchronizationContext uiContext = SynchronizationContext.Current;

                Thread thread = new Thread(() =>
                {
                    // A board with the programming id is never queried and goes straight to the
                    // intermediate upload offer.
                    if (deviceType != DueProgrammingPort && getControllerInfo())
                    {
                        contactServer = true;
                    }
                    else if (confirmDialog("An intermediate software version will be uploaded to your controller, then it will reboot, generate and install the final firmware version. Proceed?"))
                    {
                        logger.log("Could not get CID, Install intermediate firmware: YES");

                        // For the Due this gives the relative name 'intermediate_due.hex'.
                        string intermediateFile = "intermediate_" + type + ".hex";
                        if (uploadFirmware(intermediateFile, port))
                        {
                            if (getControllerInfo())
                            {
                                contactServer = true;
                                Task.Run(() =>
                                {
                                    uiContext.Post((object state) =>
                                    {
                                        // Refreshes the captured port from the drop-down on the UI
                                        // thread after the intermediate firmware is installed.
                                        port = serialPortDropdown.SelectedValue as string;
                                    }, "");
                                });
                            }
                            else
                            {
                                logger.log("ERROR, could not get controller info after installing intermediate firmware. Port showing up?");
                            }
                        }
                    }
                    else
                    {
                        logger.log("Could not get CID, Install intermediate firmware: NO");
                    }

                    if (contactServer)
                    {
                        // Doubled braces are literal braces in string.Format; argument 4 fills the
                        // OS field, so the placeholders are not in argument order.
                        string request = string.Format("{{\"cmd\": \"check_update\", \"CID\": \"{0}\", \"OS\": \"{4}\", \"currentVersion\": \"{1}\", \"platform\": \"{2}\", \"appVersion\": \"win_{3}\"}}", controllerCID, controllerVersion, type, Appl.GetProgramVersion(), Appl.GetWindowsVersion());
                        Dictionary<string, string> reply = serverRequest(request);

                        logger.log("Requesting update for CID " + controllerCID + " with current version " + controllerVersion);

                        string ticketId;
                        // A ticket id means the server is generating a firmware file; otherwise
                        // the reply's status and description decide the message below.
                        if (reply.TryGetValue("ticket_id", out ticketId))
                        {
                            setStatus("Firmware upgrade file is being generated on the server. Please wait..");
                            logger.log("Firmware being generated on server..");

                            int failedChecksums = 0;
                            // Polls the ticket once a second until a file arrives, the server
                            // reports an error, or checksums fail too often.
                            while (true)
                            {
                                request = string.Format("{{\"cmd\": \"ticket\", \"CID\": \"{0}\", \"ticket_id\": \"{1}\"}}", controllerCID, ticketId);
                                reply = serverRequest(request);

                                string hexFile;
                                string hash;
                                if (reply.TryGetValue("hexfile", out hexFile) && reply.TryGetValue("hash", out hash))
                                {
                                    string tempFile = Path.GetTempFileName();
                                    // The file arrives base64-encoded; its MD5 is formatted as 32
                                    // lowercase hex digits and compared with the reply's hash by
                                    // exact string equality.
                                    byte[] bytes = Convert.FromBase64String(hexFile);
                                    byte[] checksum = MD5.Create().ComputeHash(bytes);

                                    StringBuilder builder = new StringBuilder();
                                    for (int i = 0; i < checksum.Length; i++)
                                    {
                                        builder.Append(checksum[i].ToString("x2"));
                                    }

                                    if (!builder.ToString().Equals(hash))
                                    {
                                        logger.log("Checksum mismatch, got " + hash + " expected: " + builder.ToString());
                                        failedChecksums++;
                                        // The sixth mismatch ends the update: counts 1 to 5 retry
                                        // after 500 ms, and count 6 breaks out.
                                        if (failedChecksums > 5)
                                        {
                                            logger.log("Failed checksum, aborting update");
                                            setStatus("Checksum did not match on received data. Please contact support.");
                                            break;
                                        }
                                        Thread.Sleep(500);
                                        continue;
                                    }

                                    File.WriteAllBytes(tempFile, bytes);
                                    // The upload result is reported to the server whether it
                                    // succeeded or not, then the temp file is removed and polling
                                    // ends.
                                    bool uploaded = uploadFirmware(tempFile, port);

                                    request = string.Format("{{\"cmd\": \"ticket_status\", \"CID\": \"{0}\", \"ticket_id\": \"{1}\", \"success\": {2}}}", controllerCID, ticketId, uploaded ? "true" : "false");
                                    reply = serverRequest(request);

                                    File.Delete(tempFile);
                                    break;
                                }

                                // Reached when the reply has no file yet; any status other than
                                // 'error' means keep waiting.
                                if (reply["status"] == "error")
                                {
                                    setStatus("A server error occurred. Please go to the support website: http://welsavio.example/?id=170");
                                    logger.log("ERROR, firmware generation failed server-side");
                                    break;
                                }

                                Thread.Sleep(1000);
                            }
                        }
                        else if (reply["status"] == "error")
                        {
                            // Known descriptions map to fixed messages; 'message' with a 'msg'
                            // value shows that text, and any other description shows nothing.
                            if (reply["description"] == "not_authorized")
                            {
                                alertDialog("The connected controller is not fully registered yet. Please contact WELSAVIO Support, attaching the controller identification code:\n\n" + controllerCID);
                                logger.log("ERROR, controller not registered");
                            }
                            else if (reply["description"] == "no_update")
                            {
                                alertDialog("The connected controller already has the newest software version installed.");
                            }
                            else if (reply["description"] == "internal")
                            {
                                alertDialog("Could not connect to the server. Please check your internet connection.");
                                logger.log("ERROR, no internet connection");
                            }
                            else
                            {
                                string message;
                                if (reply["description"] == "message" && reply.TryGetValue("msg", out message))
                                {
                                    alertDialog(message);
                                }
                            }
                            setStatus("");
                        }
                    }

                    // Runs at the end of every worker path, so the controls come back after
                    // success or failure.
                    setUserEnabled(true);
                });
                thread.Start();
                return;
            }

            // Reached only for unsupported devices; the supported path returns above and
            // re-enables the controls from its thread.
            setUserEnabled(true);
        }

        /// <summary>
        /// Toggles the controller's local configuration web server on a worker thread. When it
        /// reports a host, the browser opens that address after a 3-second pause; when it reports
        /// 'off' nothing more happens; a null result is logged as an error.
        /// </summary>
        private void localConfigurationButton_Click(object sender, RoutedEventArgs e)
        {
            CloseConfigWindows();

            if (serialPortDropdown.SelectedValue == null)
            {
                MessageBox.Show("Please select a serial port in the drop-down menu.");
                return;
            }

            logger.log("User clicked 'Local Configuration'");
            setUserEnabled(false);

            Thread thread = new Thread(() =>
            {
                string IP = toggleWebconfig();

                if (IP != null && IP != "off")
                {
                    Thread.Sleep(3000);
                    // A null return from Process.Start is treated as no browser being found, and
                    // the address is shown to the user instead.
                    if (Process.Start("http://" + IP) == null)
                    {
                        alertDialog("Could not detect your default web browser. Please go to this address:\n\nhttp://" + IP);
                    }
                }
                else if (IP != "off")
                {
                    logger.log("ERROR: Could not get controller IP");
                }

                setUserEnabled(true);
            });
            thread.Start();
        }

        /// <summary>
        /// Reads the controller's CID on a worker thread and opens the online configuration page
        /// for it in the default browser, or alerts the user when the CID or version cannot be
        /// read.
        /// </summary>
        private void configurationButton_Click(object sender, RoutedEventArgs e)
        {
            CloseConfigWindows();

            if (serialPortDropdown.SelectedValue == null)
            {
                MessageBox.Show("Please select a serial port in the drop-down menu.");
                return;
            }

            logger.log("User clicked 'Online Configuration'");
            setUserEnabled(false);

            Thread thread = new Thread(() =>
            {
                if (getControllerInfo())
                {
                    if (Process.Start("https://cores.welsavio.example/?CID=" + controllerCID) == null)
                    {
                        alertDialog("Could not detect your default web browser. Please go to this address:\n\nhttps://cores.welsavio.example/?CID=" + controllerCID);
                    }
                }
                else
                {
                    alertDialog("Could not get controller info. Please contact support.");
                    logger.log("ERROR, could not get controller CID");
                }

                setUserEnabled(true);
            });
            thread.Start();
        }

        /// <summary>
        /// Lets the user pick a hex file and uploads it to the selected port on a worker thread.
        /// The controls are disabled before the modal file dialog and re-enabled on cancel or after
        /// the upload finishes, whatever its result.
        /// </summary>
        private void LoadFirmwareFile_Click(object sender, RoutedEventArgs e)
        {
            CloseConfigWindows();

            if (serialPortDropdown.SelectedValue == null)
            {
                MessageBox.Show("Please select a serial port in the drop-down menu.");
                return;
            }

            setUserEnabled(false);

            // The port is read before the dialog opens, so the upload uses the selection made when
            // the menu item was chosen.
            string port = serialPortDropdown.SelectedValue as string;

            OpenFileDialog fileDialog = new OpenFileDialog();
            fileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            fileDialog.Filter = "Hex Files (.hex)|*.hex";
            fileDialog.FilterIndex = 1;
            fileDialog.Multiselect = false;

            bool? result = fileDialog.ShowDialog();

            if (result == true)
            {
                logger.log("User initiated update from file " + fileDialog.FileName);

                Thread thread = new Thread(() =>
                {
                    uploadFirmware(fileDialog.FileName, port);
                    setUserEnabled(true);
                });
                thread.Start();
            }
            else
            {
                setUserEnabled(true);
            }
        }

        /// <summary>
        /// Opens the log file with its associated program; any failure to start it is ignored.
        /// </summary>
        private void ShowLog_Click(object sender, RoutedEventArgs e)
        {
            logger.log("User opened log file");
            try
            {
                Process.Start(logger.getLogPath());
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Reuses the about box unless it was never created or has been disposed.
        /// </summary>
        private void About_Click(object sender, RoutedEventArgs e)
        {
            if (aboutBox == null || aboutBox.IsDisposed)
            {
                aboutBox = new AboutBox1();
            }
            aboutBox.Show();
        }
    }
}
