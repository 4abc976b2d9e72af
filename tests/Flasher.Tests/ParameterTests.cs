using EvalKitBoard;
using static Flasher.Tests.FlasherProcess;

namespace Flasher.Tests
{
    public class ParameterTests
    {
        [Theory]
        [InlineData("9", "app.hex", 4)]
        [InlineData("1", "missing.hex", 5)]
        public void Bad_interface_or_missing_file_ends_with_its_exit_code(string slot, string file, int expected)
        {
            using var board = new Board();
            board.Start(73);

            var (code, output) = Run(NewDirectory(), "-p", board.PortName, "-i", slot, "-f", file, "-k", HexChecksum);

            Assert.True(code == expected, output);
        }
    }
}
