/*
 * Tests how replies and stream frames are cut out of the byte stream. The cases are replies
 * arriving in pieces, an error frame, a spoilt checksum, and a stream frame cut off at both ends.
 * LineBoard changes only the bytes and their timing on the way out, so each test isolates one line
 * error while the board logic stays the same.
 */
using ElbeLix.EvalKit.Serial.Core;
using ElbeLix.EvalKit.Serial.Telegrams;
using EvalKitBoard;
using Microsoft.Extensions.DependencyInjection;
using static Serial.Tests.EvalKit;

namespace Serial.Tests
{
    /// <summary>The rules of the frames 02 hi lo len data cks 03 the jobs rest on.</summary>
    public class FramingTests
    {
        /// <summary>The stand-in board with a faulty line: frames split into pieces, or a checksum spoilt.</summary>
        class LineBoard : Board
        {
            /// <summary>
            /// Bytes per piece; 0 sends each frame whole.
            /// </summary>
            public int PieceSize;
            /// <summary>
            /// Address in a reply head whose checksum gets spoilt; -1 matches no head, since a head
            /// address is never negative.
            /// </summary>
            public int SpoiltAddress = -1;

            public override void Send(byte[] frame)
            {
                // Raises the checksum byte, the second to last, by one, so it no longer fits the
                // frame.
                if ((frame[1] << 8 | frame[2]) == SpoiltAddress) frame[^2]++;
                foreach (var piece in frame.Chunk(PieceSize == 0 ? frame.Length : PieceSize))
                {
                    base.Send(piece);
                    // The pause lets each piece arrive apart from the next.
                    if (PieceSize != 0) Thread.Sleep(10);
                }
            }
        }

        [Fact]
        public async Task A_reply_split_across_reads_is_read_whole()
        {
            using var board = new LineBoard { PieceSize = 3 };
            board.Start(85);
            await using var services = Services();
            var device = services.GetRequiredService<IEvalKitDeviceManager>().GetDevice(board.PortName);

            // A 10-byte reply in pieces of 3 bytes, so the reader has to join four pieces (3, 3,
            // 3, 1).
            var id = await device.Telegram.ExecuteAsync(new ReadDataTelegram(new byte[] { 0x00, 0x00 }, new byte[] { 4 }, 4));
            var version = await device.Telegram.ExecuteAsync(new ReadDataTelegram(new byte[] { 0x10, 0x04 }, new byte[] { 8 }, 8));

            Assert.Equal(Board.CoreId, BitConverter.ToUInt32(id));
            // The version field is 8 bytes, padded with NULs.
            Assert.Equal("1.0.0\0\0\0", System.Text.Encoding.ASCII.GetString(version));
            await services.GetRequiredService<IEvalKitDeviceManager>().CloseDeviceAsync(board.PortName);
        }

        [Fact]
        public async Task An_error_frame_from_0x0020_gives_the_error_code_and_the_next_reply_is_in_step()
        {
            using var board = new Board();
            board.Start(86);
            await using var services = Services();
            var device = services.GetRequiredService<IEvalKitDeviceManager>().GetDevice(board.PortName);

            // A write to interface 4, where no board sits, is answered with an error frame from
            // 0x0020 instead of a plain reply.
            var error = await device.Telegram.ExecuteAsync(new WriteDataTelegram(new byte[] { 0x40, 0x2B }, new byte[] { 1 }, 1));
            // This read proves the error frame left nothing behind that would shift later replies.
            var id = await device.Telegram.ExecuteAsync(new ReadDataTelegram(new byte[] { 0x00, 0x00 }, new byte[] { 4 }, 4));

            Assert.Equal(BitConverter.GetBytes(Board.NoBoard), error);
            Assert.Equal(Board.CoreId, BitConverter.ToUInt32(id));
            await services.GetRequiredService<IEvalKitDeviceManager>().CloseDeviceAsync(board.PortName);
        }

        [Fact]
        public async Task In_auto_mode_an_answer_with_a_wrong_checksum_gives_no_data()
        {
            // 0x904C is the head of the reply to a read of 0x104C, since reply heads add 0x80 to
            // the high byte.
            using var board = new LineBoard { SpoiltAddress = 0x904C };
            board.Start(87);
            await using var services = Services();
            var device = services.GetRequiredService<IEvalKitDeviceManager>().GetDevice(board.PortName);
            await using var stream = await AutoModeTests.AutoMode.OnAsync(device);

            var answer = await device.Telegram.ExecuteAsync(new ReadDataTelegram(new byte[] { 0x10, 0x4C }, new byte[] { 2 }, 2)).WaitAsync(TimeSpan.FromSeconds(5));
            await stream.OffAsync();

            // The reply is dropped rather than returned with bad data.
            Assert.Empty(answer);
            await services.GetRequiredService<IEvalKitDeviceManager>().CloseDeviceAsync(board.PortName);
        }

        [Fact]
        public async Task In_auto_mode_a_frame_whose_rest_does_not_come_is_dropped()
        {
            using var board = new Board();
            board.Start(88);
            await using var services = Services();
            var device = services.GetRequiredService<IEvalKitDeviceManager>().GetDevice(board.PortName);
            // One read goes through the telegram service first, before a processor of its own is
            // set up on the same socket.
            await device.Telegram.ExecuteAsync(new ReadDataTelegram(new byte[] { 0x00, 0x00 }, new byte[] { 4 }, 4));
            var socket = (EvalKitSocket)device.Socket;
            var processor = new EvalKitMessageProcessor(socket);
            processor.SetAutoModeStartFrames(new List<byte[]> { new byte[] { 0x02, 0xA0, 0xDC, 0x04 } });

            // Listening starts in the middle of a frame, and the stream stops in the middle of the next one.
            var frame = Board.Frame(0xA0DC, 4, new byte[] { 1, 2, 3, 4 });
            // The frame is 10 bytes: frame[4..] is its last 6 bytes (data, checksum, 03) and
            // frame[..6] the first 6 (head and two data bytes), 12 bytes in all.
            board.Send(frame[4..].Concat(frame[..6]).ToArray());
            // Waits up to about 2 s until all 12 bytes are in the port's buffer.
            for (int i = 0; i < 200 && socket.BytesToRead < 12; i++) await Task.Delay(10);
            await processor.HandleReceivedByteAsync();
            // Run apart and limited to 5 s, so a read that waits for the missing rest fails the
            // test instead of hanging it.
            var frames = await Task.Run(() => processor.ReadEventData(CancellationToken.None, frame.Length)).WaitAsync(TimeSpan.FromSeconds(5));
            // Clears the static start frames so later tests do not see them.
            processor.SetAutoModeStartFrames(new List<byte[]>());

            // Neither the tail without a head nor the head without its rest counts as a frame.
            Assert.Empty(frames);
            await services.GetRequiredService<IEvalKitDeviceManager>().CloseDeviceAsync(board.PortName);
        }
    }
}
