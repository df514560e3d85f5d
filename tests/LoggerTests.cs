using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Welsavio.Tests
{
    public class LoggerTests : IDisposable
    {
        private readonly string home;

        public LoggerTests()
        {
            // Under Mono, ApplicationData follows XDG_CONFIG_HOME: keep the log out of the user's own
            home = Path.Combine(Path.GetTempPath(), "welsavio-tests-" + Guid.NewGuid());
            Directory.CreateDirectory(home);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, "config"));
        }

        public void Dispose()
        {
            Directory.Delete(home, true);
        }

        private static string Message(string line)
        {
            Assert.Matches(@"^\[[^\]]+\] ", line);
            return line.Substring(line.IndexOf("] ") + 2);
        }

        [Fact]
        public void StartWritesBannerAndEntriesToLogFile()
        {
            Logger logger = new Logger();
            logger.log("User opened log file");

            string logPath = logger.getLogPath();
            Assert.StartsWith(home, logPath);
            string[] lines = File.ReadAllLines(logPath).Select(Message).ToArray();

            Assert.Equal(3, lines.Length);
            Assert.Equal("-----------------------------------------------------------------", lines[0]);
            Assert.Matches(@"^Starting WELSAVIO Firmware Updater v\d+\.\d+\.\d+.* on ", lines[1]);
            Assert.Equal("User opened log file", lines[2]);
        }

        [Fact]
        public void StartTruncatesOnlyLogLongerThan200Lines()
        {
            string logPath = new Logger().getLogPath();

            string[] full = Enumerable.Range(1, 200).Select(i => "old " + i).ToArray();
            File.WriteAllLines(logPath, full);
            new Logger();
            string[] kept = File.ReadAllLines(logPath);
            Assert.Equal(202, kept.Length);
            Assert.Equal(full, kept.Take(200));

            string[] longer = Enumerable.Range(1, 201).Select(i => "old " + i).ToArray();
            File.WriteAllLines(logPath, longer);
            new Logger();
            string[] lines = File.ReadAllLines(logPath);
            Assert.Equal(203, lines.Length);
            Assert.Equal(longer.Skip(1), lines.Take(200));
            Assert.Equal("Truncated file to 200 lines", Message(lines[200]));
            Assert.StartsWith("Starting WELSAVIO Firmware Updater v", Message(lines[202]));
        }
    }
}
