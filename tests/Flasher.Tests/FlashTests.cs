/*
 * Drives the built flasher as a separate process against test boards and then checks the board's
 * flash image and slot state. Two board subclasses change only how replies reach the port. One
 * sends each byte 150 ms apart and one cuts a reply short, so the flasher's reading and recovery
 * are tested while the board's logic stays the same.
 */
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
            // The hex file's 16 bytes land at byte offset 0xE000 of slot 1's flash image.
            Assert.Equal(HexData, board.Flash(1).Skip(0xE000).Take(16));
            // The next byte is still 0xFF: only the record's bytes change, and the rest of the
            // page stays erased.
            Assert.Equal(0xFF, board.Flash(1)[0xE010]);
            Assert.Equal(4711u, board.SerialNumberOf(1));
            // App state shows the flasher left the slot out of bootloader mode at the end.
            Assert.Equal(SlotState.App, board.State(1));
        }

        [Fact]
        public void Flash_without_a_checksum_writes_a_record_across_a_page_boundary()
        {
            using var board = new Board();
            board.Start(71);
            // 16 bytes at hex byte address 0xE7F8: 8 at the end of a page (0x800 bytes) and 8 at the start of the next.
            string dir = NewDirectory("app.hex", ":10E7F800000102030405060708090A0B0C0D0E0F99\n:00000001FF\n");

            var (code, output) = Run(dir, "-p", board.PortName, "-i", "1", "-f", "app.hex");

            Assert.True(code == 0, output);
            // Both halves arrive, so the flasher wrote pages 28 and 29 (0xE7F8 / 0x800 = 28,
            // 0xE807 / 0x800 = 29).
            Assert.Equal(HexData, board.Flash(1).Skip(0xE7F8).Take(16));
        }

        /// <summary>Sends every frame byte by byte, 150 ms apart.</summary>
        class ByteByByteBoard : Board
        {
            public override void Send(byte[] frame)
            {
                foreach (byte b in frame)
                {
                    base.Send(new[] { b });
                    // A 10-byte reply thus takes about 1.5 s to arrive, so the flasher has to wait
                    // across many partial reads.
                    Thread.Sleep(150);
                }
            }
        }

        [Fact]
        public void Flash_with_replies_coming_byte_by_byte_writes_the_file()
        {
            using var board = new ByteByByteBoard();
            board.Start(71);

            var (code, output) = Run(NewDirectory(), "-p", board.PortName, "-i", "1", "-f", "app.hex", "-k", HexChecksum);

            Assert.True(code == 0, output);
            Assert.Equal(HexData, board.Flash(1).Skip(0xE000).Take(16));
        }

        /// <summary>Breaks off its replies to reads of slot 1's flash mode after their head.</summary>
        class BrokenFlashModeBoard : Board
        {
            /// <summary>
            /// Keeps only the first four bytes (02, address high, address low, length) of a reply
            /// whose address is 0x90 followed by the flash mode register; every other frame goes
            /// out whole.
            /// </summary>
            public override void Send(byte[] frame) => base.Send(frame[1] == 0x90 && frame[2] == Board.FlashMode ? frame[..4] : frame);
        }

        [Fact]
        public void Flash_where_the_flash_mode_reply_breaks_off_still_ends_with_the_app_started()
        {
            using var board = new BrokenFlashModeBoard();
            board.Start(71);

            var (code, output) = Run(NewDirectory(), "-p", board.PortName, "-i", "1", "-f", "app.hex", "-k", HexChecksum);

            Assert.True(code == 0, output);
            // Even with that reply cut off, the run exits 0 and the slot ends in App state.
            Assert.Equal(SlotState.App, board.State(1));
        }
    }
}
