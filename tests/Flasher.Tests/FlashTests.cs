using EvalKitBoard;
using static Flasher.Tests.FlasherProcess;

namespace Flasher.Tests
{
    public class FlashTests
    {
        [Fact]
        public void Flash_with_serial_number_writes_the_file_and_the_number_and_restarts_the_app()
        {
            using var board = new Board();
            board.Start(71);

            var (code, output) = Run(NewDirectory(), "-p", board.PortName, "-i", "1", "-f", "app.hex", "-k", HexChecksum, "-n", "4711");

            Assert.True(code == 0, output);
            Assert.Equal(HexData, board.Flash(1).Skip(0xE000).Take(16));
            Assert.Equal(0xFF, board.Flash(1)[0xE010]);
            Assert.Equal(4711u, board.SerialNumberOf(1));
            Assert.Equal(SlotState.App, board.State(1));
        }
    }
}
