/*
 * Runs the auto mode stream of the EvalKit device layer against the test board. The board pushes
 * measurement frames on its own, while request telegrams still go out and get their replies
 * between those frames. AutoMode switches the stream on through parameter writes and raw writes.
 * It then runs two loops: one feeds received bytes to the message processor, and one pulls
 * complete frames every 16 ms into a list guarded by a lock. OffAsync has to run before the device
 * is closed, because the switch-off reply only arrives through the stream.
 */
using ElbeLix.EvalKit.Common.Utils.Utilities;
using ElbeLix.EvalKit.Serial.Core;
using ElbeLix.EvalKit.Serial.Telegrams;
using EvalKitBoard;
using Microsoft.Extensions.DependencyInjection;
using static Serial.Tests.EvalKit;

namespace Serial.Tests
{
    public class AutoModeTests
    {
        // Slot 1 streams the measurement block of the pyro detector in slot 2: 2 channels of 2 bytes.
        static readonly byte[] StartFrame = { 0x02, 0xA0, 0xDC, 0x04 };

        [Fact]
        public async Task Auto_mode_streams_frames_through_the_message_processor_and_answers_requests_between_them_until_off()
        {
            using var board = new Board();
            board.Start(83);
            await using var services = Services();
            var device = await ConnectAsync(services, board.PortName);
            await using var stream = await AutoMode.OnAsync(device);

            var frames = await stream.FramesAsync(5);
            // A request sent while frames stream in; the 5 s limit turns a lost reply into a
            // failure instead of a hang.
            var answer = await device.Telegram.ExecuteAsync(new ReadDataTelegram(new byte[] { 0x20, 0xB0 }, new byte[] { 1 }, 1)).WaitAsync(TimeSpan.FromSeconds(5));
            await stream.OffAsync();

            Assert.All(frames, x => Assert.Equal(StartFrame, x.Take(4)));
            // Each frame is 10 bytes: 4 head bytes, 4 data bytes, the checksum at index 8 over
            // indexes 1 to 7, and 03 at the end.
            Assert.All(frames, x => Assert.True(x.Count == 10 && Checksum.Check(x.Skip(1).Take(7).ToArray(), x[8]) && x[9] == 0x03));
            // The first channel's two bytes must take more than one value over the five frames.
            Assert.True(frames.Select(x => BitConverter.ToUInt16(x.ToArray(), 4)).Distinct().Count() > 1, "the values change over time");
            Assert.Equal(new byte[] { 2 }, answer);
            Assert.Equal(0, board.Memory[Board.AutoMode]);
            // After switch-off, a read of 0x002B goes through the ordinary telegram path again and
            // shows 0.
            Assert.Equal(new byte[] { 0 }, await device.Telegram.ExecuteAsync(new ReadDataTelegram(new byte[] { 0x00, 0x2B }, new byte[] { 1 }, 1)));
            await services.GetRequiredService<IEvalKitDeviceManager>().CloseDeviceAsync(board.PortName);
        }

        /// <summary>Loses its replies to reads of 0x2FF0, as a board pulled after a request went out.</summary>
        sealed class LosingBoard : Board
        {
            public override void Send(byte[] frame)
            {
                // Reply heads carry the read address with 0x80 added to its high byte, so 0xAF
                // 0xF0 marks the reply to a read of 0x2FF0.
                if (frame[1] != 0xAF || frame[2] != 0xF0) base.Send(frame);
            }
        }

        [Fact]
        public async Task In_auto_mode_a_request_whose_answer_is_lost_fails_and_the_next_is_answered()
        {
            using var board = new LosingBoard();
            board.Start(84);
            await using var services = Services();
            var device = await ConnectAsync(services, board.PortName);
            await using var stream = await AutoMode.OnAsync(device);

            // Not awaited yet: the second request is queued behind it and must still be answered
            // once this one times out.
            var lost = device.Telegram.ExecuteAsync(new ReadDataTelegram(new byte[] { 0x2F, 0xF0 }, new byte[] { 1 }, 1));
            var answer = await device.Telegram.ExecuteAsync(new ReadDataTelegram(new byte[] { 0x20, 0xB0 }, new byte[] { 1 }, 1)).WaitAsync(TimeSpan.FromSeconds(10));
            await stream.OffAsync();

            await Assert.ThrowsAsync<TimeoutException>(() => lost);
            Assert.Equal(new byte[] { 2 }, answer);
            await services.GetRequiredService<IEvalKitDeviceManager>().CloseDeviceAsync(board.PortName);
        }

        /// <summary>Auto mode as the oscilloscope of the business layer runs it: set up, a receiving loop and a 16 ms frame loop.</summary>
        internal sealed class AutoMode : IAsyncDisposable
        {
            readonly IEvalKitDevice device;
            readonly EvalKitMessageProcessor processor;
            /// <summary>
            /// Complete frames collected by the reading loop; every access goes through a lock on
            /// this list.
            /// </summary>
            readonly List<List<byte>> frames = new();
            readonly CancellationTokenSource stop = new();
            /// <summary>
            /// The two loop tasks, awaited in OffAsync after stop is cancelled.
            /// </summary>
            Task receiving, reading;

            AutoMode(IEvalKitDevice device)
            {
                this.device = device;
                processor = new EvalKitMessageProcessor((EvalKitSocket)device.Socket);
            }

            public static async Task<AutoMode> OnAsync(IEvalKitDevice device)
            {
                var core = device.Parameters;
                // The start address parameter takes the low byte 0xDC first and then 0xA0, so the
                // board streams from 0xA0DC.
                await device.WriteAsync(core.Parameter("automodestartaddress1"), StartFrame[2], StartFrame[1]);
                await device.WriteAsync(core.Parameter("automodelength1"), StartFrame[3]);
                await device.WriteAsync(core.Parameter("pollRate1"), 1);
                await device.WriteAsync(core.Parameter("mode"), 1);
                await device.Telegram.ExecuteAsync(new WriteDataTelegram(new byte[] { 0x00, 0xF0 }, BitConverter.GetBytes(20000), 4));
                // Writing 1 to 0x002B switches the stream on; OffAsync writes 0 to the same
                // address.
                await device.Telegram.ExecuteAsync(new WriteDataTelegram(new byte[] { 0x00, 0x2B }, new byte[] { 1 }, 1));
                var autoMode = new AutoMode(device);
                // Tells the processor which head bytes open a stream frame, so it can tell those
                // frames apart from replies.
                autoMode.processor.SetAutoModeStartFrames(new List<byte[]> { StartFrame });
                autoMode.receiving = Task.Run(async () =>
                {
                    // An error in a single receive step is dropped, so the loop keeps running
                    // until stop is cancelled.
                    while (!autoMode.stop.IsCancellationRequested)
                        try { await autoMode.processor.HandleReceivedByteAsync(); } catch (Exception) { }
                });
                autoMode.reading = Task.Run(async () =>
                {
                    while (!autoMode.stop.IsCancellationRequested)
                    {
                        // Frame length is 4 + 4 + 2 = 10: head, data, then the checksum and end
                        // bytes.
                        var frames = autoMode.processor.ReadEventData(CancellationToken.None, 4 + StartFrame[3] + 2);
                        lock (autoMode.frames) autoMode.frames.AddRange(frames);
                        await Task.Delay(16);
                    }
                });
                return autoMode;
            }

            public async Task<List<List<byte>>> FramesAsync(int count)
            {
                // Polls up to 200 times at 10 ms, about 2 s, and then returns what it has, even if
                // fewer than count frames came.
                for (int i = 0; i < 200 && frames.Count < count; i++) await Task.Delay(10);
                // Returns a copy so the reading loop can keep adding.
                lock (frames) return frames.ToList();
            }

            /// <summary>Switches auto mode off (its reply comes in the stream), stops listening and drops what came after.</summary>
            public async Task OffAsync()
            {
                // A second call, such as DisposeAsync after an explicit OffAsync, returns at once.
                if (stop.IsCancellationRequested) return;
                // Sent while the receiving loop still runs, because the reply to this write comes
                // in the stream and only that loop passes it on.
                await device.Telegram.ExecuteAsync(new WriteDataTelegram(new byte[] { 0x00, 0x2B }, new byte[] { 0 }, 1)).WaitAsync(TimeSpan.FromSeconds(5));
                stop.Cancel();
                await Task.WhenAll(receiving, reading);
                // Clears the start frames, which the processor keeps in static fields shared by
                // every instance, so later tests see none.
                processor.SetAutoModeStartFrames(new List<byte[]>());
                // Drops frames and bytes that arrived after the switch-off.
                await processor.ClearBufferAsync();
            }

            public async ValueTask DisposeAsync()
            {
                await OffAsync();
            }
        }
    }
}
