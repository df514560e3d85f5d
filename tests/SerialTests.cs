using System.IO;
using Xunit;

namespace Welsavio.Tests
{
    public class SerialTests
    {
        [Fact]
        public void OpenTriesAgainAfterPortFailedToOpen()
        {
            // getIPconfig, toggleWebconfig and saveIP_Click catch the IOException of a missing or busy port; the next click opens again
            string missingPort = Path.Combine(Path.GetTempPath(), "welsavio-no-such-port");
            Serial serial = new Serial();

            Assert.Throws<IOException>(() => serial.Open(missingPort));
            serial.Close();
            Assert.Throws<IOException>(() => serial.Open(missingPort));
        }
    }
}
