/*
 * Runs the flasher against the test board with a checksum argument that does not match the board's
 * flash sum, and expects exit code 1, the device checksum printed and the mismatch message.
 */
using EvalKitBoard;
using static Flasher.Tests.FlasherProcess;

namespace Flasher.Tests
{
    public class ChecksumTests
    {
        [Fact]
        public void Flash_of_a_detector_with_a_wrong_checksum_exits_1()
        {
            using var board = new Board();
            board.Start(72);

            var (code, output) = Run(NewDirectory(), "-p", board.PortName, "-i", "2", "-f", "app.hex", "-k", "00000000");

            Assert.Equal(1, code);
            Assert.Contains("DeviceCheckSum: " + HexChecksum, output);
            Assert.Contains("Error: Die Checksummen sind nicht identisch!", output);
        }
    }
}
