/*
 * Checks the flasher's exit codes for bad input: an interface number out of range, a hex file that
 * does not exist, a file that fails to parse or lies outside the application area, and a port
 * where no board answers.
 */
using EvalKitBoard;
using static Flasher.Tests.FlasherProcess;

namespace Flasher.Tests
{
    public class ParameterTests
    {
        /// <summary>
        /// Interface 9 ends with 4, and a file that is not in the working directory ends with 5.
        /// </summary>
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

        [Theory]
        [InlineData(":10E0000000010203\n")] // a line cut short
        [InlineData(":10000000000102030405060708090A0B0C0D0E0F78\n:00000001FF\n")] // below the application area
        public void Flash_of_a_file_that_does_not_parse_or_fit_the_board_ends_with_8(string hex)
        {
            using var board = new Board();
            board.Start(73);

            var (code, output) = Run(NewDirectory("app.hex", hex), "-p", board.PortName, "-i", "2", "-f", "app.hex", "-k", HexChecksum);

            Assert.True(code == 8, output);
        }

        class SilentBoard : Board
        {
            /// <summary>
            /// Swallows every reply, so each request of the flasher goes unanswered.
            /// </summary>
            public override void Send(byte[] frame) { }
        }

        [Fact]
        public void A_port_where_no_board_answers_ends_with_1()
        {
            using var board = new SilentBoard();
            board.Start(73);

            var (code, output) = Run(NewDirectory(), "-p", board.PortName, "-i", "1", "-f", "app.hex", "-k", HexChecksum);

            Assert.True(code == 1, output);
        }
    }
}
