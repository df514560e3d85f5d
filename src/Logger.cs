using System;
using System.Linq;
using System.IO;

namespace Welsavio
{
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
}
