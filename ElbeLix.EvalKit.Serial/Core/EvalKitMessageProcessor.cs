/*
 * Frames EvalKit serial traffic in two modes. In request mode, each read pulls one frame straight
 * from the socket: start 0x02, address high and low, a count byte, that many data bytes, a
 * checksum and end 0x03. SetAutoModeStartFrames with a non-empty list turns on auto mode.
 * HandleReceivedByteAsync then only queues incoming bytes, and ReadEventData cuts the queue into
 * frames. ReadDataAsync registers the four-byte start it expects and polls until ReadEventData
 * stores the matching frame. All of this state is static, so every instance shares one queue, one
 * answer table and one mode flag.
 */
using ElbeLix.EvalKit.Serial.Data;
using ElbeLix.EvalKit.Serial.Data.ReadWrite;
using static ElbeLix.EvalKit.Common.Utils.Utilities.Checksum;
using LanriRen.Serial.Exceptions;
using LanriRen.Serial.Messaging;
using LanriRen.Serial.Messaging.Implementation;
using LanriRen.Serial.Sockets;
using System.Buffers;
using System.Collections.Concurrent;

namespace ElbeLix.EvalKit.Serial.Core {
    public class EvalKitMessageProcessor : IEvalKitMessageProcessor {
        private readonly EvalKitSocket _socket;
        /// <summary>
        /// Bytes received in auto mode that wait for ReadEventData. HandleReceivedByteAsync fills
        /// the queue, and it is emptied when auto mode is switched on.
        /// </summary>
        private static ConcurrentQueue<byte> _receivedBytes = new();
        /// <summary>
        /// Starts of the frames streamed in auto mode. Only the first four bytes of each entry are
        /// compared.
        /// </summary>
        private static List<byte[]> _autoModeStartFrames = new();

        /// <summary>
        /// Pending answers keyed by the hex text of their four-byte start, so that keys compare by
        /// value. For example, { 0x02, 0x01, 0x0A, 0x04 } becomes "02-01-0A-04".
        /// </summary>
        private static ConcurrentDictionary<string, FrameInforamtion> _framesToWaitFor = new();
        /// <summary>
        /// Keyed by byte arrays, which compare by reference here. A lookup only hits with the same
        /// array instance that ReadDataAsync registered in FrameInforamtion and that ReadEventData
        /// stores under.
        /// </summary>
        private static ConcurrentDictionary<byte[], byte[]> _autoModeAnswers = new();
        /// <summary>
        /// Switches ReadDataAsync, WriteDataAsync and HandleReceivedByteAsync between the two
        /// modes. Only SetAutoModeStartFrames sets it.
        /// </summary>
        private static bool _isAutoModeActive = false;

        public List<byte[]> AutoModeStartFrames { get => _autoModeStartFrames; }
        protected static readonly ArrayPool<byte> ArrayPool = ArrayPool<byte>.Shared;

        private static List<byte> _allBytes = new();
        /// <summary>
        /// Four-byte start that ReadEventData treats as an error frame and returns along with the
        /// event frames.
        /// </summary>
        private static List<byte> _errorRegister = new() { 0x02, 0x00, 0x20, 0x02 };

        /// <summary>
        /// Serializes ReadEventData, so two callers never cut frames from the queue at the same
        /// time.
        /// </summary>
        private static readonly object _lock = new object();
        public EvalKitMessageProcessor(EvalKitSocket socket) {
            _socket = socket;
        }

        /// <summary>
        /// Serializes the request into a SerialWriter and sends the written bytes. The request must
        /// implement IHasTelegramId, or the cast throws.
        /// </summary>
        public async Task WriteAsync(ISerialRequestWriter request, CancellationToken cancellationToken) {
            TelegramId id = ((IHasTelegramId)request).Id;

            SerialWriter writer = new();
            request.WriteData(writer);

            await WriteDataAsync(id, writer.WrittenMemory.ToArray().ToList(), cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// The first two written bytes are the address and the rest is data, so WriteData must
        /// begin with the two address bytes. For example, 00 20 05 goes out as address 00 20 with
        /// data 05. The input buffer is asked to be cleared only while auto mode is off.
        /// </summary>
        private async ValueTask WriteDataAsync(TelegramId id, List<byte> data, CancellationToken cancellationToken) {
            await _socket.WriteAsync(data.Skip(2).ToList(), data.Take(2).ToList(), cancellationToken, !_isAutoModeActive).ConfigureAwait(false);
        }

        /// <summary>
        /// An empty result skips ReadData. That happens on a cancelled wait, a failed auto-mode
        /// checksum or a frame with zero data bytes.
        /// </summary>
        public async Task ReadAsync(IEvalKitResponseReader response, CancellationToken cancellationToken) {
            var (telegramId, buffer) = await ReadDataAsync(cancellationToken, response.IsResponseToWriteRequest, response.AnswerFrameStart).ConfigureAwait(false);

            if(buffer.Length > 0) { response.ReadData(new SerialReader(buffer)); }
        }

        /// <summary>
        /// Returns only the data bytes, without the start, address, count, checksum and end. The
        /// telegram id is always default, because no branch fills it.
        /// </summary>
        public async Task<(TelegramId telegramId, ReadOnlyMemory<byte> data)> ReadDataAsync(CancellationToken cancellationToken, bool isResponseToWriteRequest, byte[] frameStart) {
            //EvalKit autoMode is running 
            if(_isAutoModeActive) {
                // In auto mode the expected start is the only way to match an answer, so it is
                // required.
                if(frameStart == null) {
                    throw new ArgumentNullException("frameStart");
                }

                // Registering before waiting lets ReadEventData store the matching frame in
                // _autoModeAnswers instead of returning it as an event. A second read with the
                // same start replaces the earlier registration.
                var frameStartString = BitConverter.ToString(frameStart);
                FrameInforamtion frameInformation = new(frameStart, isResponseToWriteRequest);
                _framesToWaitFor[frameStartString] = frameInformation;

                int counter = 0;
                var waited = System.Diagnostics.Stopwatch.StartNew();
                // Polls about once per millisecond for up to 500 ms, until the answer is present
                // or the token is cancelled.
                do {
                    counter++; await Task.Delay(1).ConfigureAwait(false); // waits without taking the CPU from the receiving loop
                } while(!(_autoModeAnswers.ContainsKey(frameStart)) && !cancellationToken.IsCancellationRequested && waited.ElapsedMilliseconds < 500);

                // On cancellation the registration stays in _framesToWaitFor, so a later frame
                // with this start is still stored as an answer.
                if(cancellationToken.IsCancellationRequested) {
                    return (default, new byte[] { });
                }
                else if(!_autoModeAnswers.ContainsKey(frameStart)) { // the answer is lost (e.g. the board was pulled): the next requests go on
                    _framesToWaitFor.Remove(frameStartString, out _);
                    throw new TimeoutException($"The answer {frameStartString} did not come within 500 ms.");
                }
                else {
                    var frame = _autoModeAnswers[frameStart];

                    // The checksum covers index 1 up to, but not including, the checksum at
                    // Length-2. For the 7-byte frame 02 00 20 01 05 cs 03, the bytes 00 20 01 05
                    // are checked against cs. A failed check returns empty data and leaves both
                    // the registration and the stored answer in place.
                    if(!Check(frame.Skip(1).Take(frame.Length - 3).ToArray(), frame.Skip(frame.Length - 2).First())) {
                        return (default, new byte[] { });
                    }

                    _framesToWaitFor.Remove(frameStartString, out _);
                    // The data lies between the four-byte header and the checksum and end. In the
                    // 7-byte example, Skip(4).Take(1) yields 05.
                    var data = _autoModeAnswers[frameStart].Skip(4).Take(_autoModeAnswers[frameStart].Length - 6).ToArray().AsMemory();
                    // Removes the answer under the same array instance it was stored under, so the
                    // next read with this start waits for a fresh frame.
                    _autoModeAnswers.Remove(frameInformation.FrameData, out _);

                    return (default, data);
                }
            }
            //The Evalkit autoMode is not cyclic running
            else {
                // Request mode reads the four header bytes straight from the port: start, address
                // high, address low and count.
                byte[] buffer = new byte[4];

                await _socket.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);

                // parse frame
                var start = buffer[0];
                if(start != 0x02) { throw new InvalidSerialResponseException($"Invalid start code. Expected: 0x02, Actual: {start}"); }

                var byteAddressHigh = buffer[1];

                var byteAddressLow = buffer[2];

                var dataCount = buffer[3];
                // For a write response, only a header addressed 00 20 keeps its count. Any other
                // address is treated as carrying no data, so the checksum and end are read right
                // after the header.
                if(isResponseToWriteRequest) {
                    if((byteAddressHigh != 0x00) || (byteAddressLow != 0x20)) {
                        dataCount = 0;
                    }
                }

                byte[] messageBuffer = new byte[dataCount];

                if(dataCount != 0x00) {
                    await _socket.ReadAsync(messageBuffer, cancellationToken).ConfigureAwait(false);
                }

                // The trailer is always two bytes: checksum, then end code.
                byte[] endMessageBuffer = new byte[2];

                await _socket.ReadAsync(endMessageBuffer, cancellationToken).ConfigureAwait(false);

                var checksum = endMessageBuffer[endMessageBuffer.Length - 2];

                var end = endMessageBuffer[endMessageBuffer.Length - 1];
                if(end != 0x03) { throw new InvalidSerialResponseException($"Invalid end code. Expected: 0x03, Actual: {end}"); }
                // The checksum covers the address, count and data bytes, not the start byte.
                if(!Check(buffer.Skip(1).Concat(messageBuffer).ToArray(), checksum)) { throw new InvalidSerialResponseException($"Invalid checksum: {checksum}"); }

                return (default, messageBuffer.AsMemory());
            }
        }

        /// <summary>
        /// Pairs a registered start with a flag for write responses. For a write response,
        /// ReadEventData ignores the count byte when it finds the frame's end.
        /// </summary>
        internal class FrameInforamtion {
            internal FrameInforamtion(byte[] frameData, bool isWriteResponse) {
                FrameData = frameData;
                IsWriteResponse = isWriteResponse;
            }
            internal byte[] FrameData { get; set; }
            internal bool IsWriteResponse { get; set; }
        }

        /// <summary>
        /// Outside auto mode, a call only waits about 1 ms. In auto mode, each call moves one batch
        /// of port bytes into the queue.
        /// </summary>
        public async Task HandleReceivedByteAsync() {
            if(!_isAutoModeActive) { await Task.Delay(1).ConfigureAwait(false); return; } // no stream: what comes answers the requests of the normal mode
            byte[] memoryBuffer = new byte[Math.Max(1, _socket.BytesToRead)]; // all bytes that came, at least one: each read takes a turn of the port, and only bytes that came reach the queue
            try {
                // The read is given 100 ms. If it throws, the empty finally lets the exception
                // reach the caller, and nothing from this call is queued.
                await _socket.ReadAsync(memoryBuffer, new CancellationTokenSource(100).Token).ConfigureAwait(false);

                foreach (var buffer in memoryBuffer) {
                    _receivedBytes.Enqueue(buffer);
                    _allBytes.Add(buffer);
                }
            }
            finally {
            }
        }

        /// <summary>
        /// Clears the port's input buffer, with 100 ms to finish.
        /// </summary>
        public async Task ClearBufferAsync() {
            var cancellationToken = new CancellationTokenSource(100).Token;
            await _socket.ClearInBufferAsync(cancellationToken);
        }

        /// <summary>
        /// Sends the two-byte payload 01 00 to the given address without clearing the input buffer,
        /// with 500 ms to finish. It leaves _isAutoModeActive unchanged.
        /// </summary>
        public async Task DeactivateAutoModeAsync(byte[] autoModeAddress) { 
            // Stop command
            var cancellationToken = new CancellationTokenSource(500).Token;
            await _socket.WriteAsync(new() { 0x01, 0x00 }, autoModeAddress.ToList(), cancellationToken, false).ConfigureAwait(false);
        }

        /// <summary>
        /// A non-empty list turns auto mode on and drops bytes queued before it. An empty list
        /// turns auto mode off and leaves the queue as it is. The list is kept by reference, so
        /// later changes by the caller affect matching.
        /// </summary>
        public void SetAutoModeStartFrames(List<byte[]> startFrames) { 
            _autoModeStartFrames = startFrames;

            if(startFrames.Count > 0) {
                _isAutoModeActive = true;
                _receivedBytes.Clear();
            }
            else {
                _isAutoModeActive = false;
            }
        }

        /// <summary>
        /// Cuts whole frames from the queue while at least bytesPerFrame bytes are queued. Once
        /// four bytes are held, the oldest is dropped until they match a start frame, a registered
        /// answer start or the error start. The count byte at index 3 then sets the length: with a
        /// count of 02, the frame can end once 8 bytes are held and the last one is 0x03. If the
        /// 8th byte is not 0x03, bytes keep being added until one is.
        /// </summary>
        public List<List<byte>> ReadEventData(CancellationToken cancellationToken, int bytesPerFrame) {
            lock (_lock) {
                List<List<byte>> automodeFrames = new();

                while ((_receivedBytes.Count >= bytesPerFrame)) {
                    List<byte> automodeFrame = new();
                    bool isEndFrame = false;
                    bool isWaitFrame = false;
                    bool isWriteResponseFrame = false;
                    byte[] waitFrameAddress = new byte[0];
                    byte evalKitByteCount = 0x00;
                    byte frameDataBytesCount = 0x00;
                    bool startframeFound = false;
                    bool isErrorFrame = false;

                    do {
                        bool dequeued = false;
                        DateTime now = DateTime.Now;
                        byte result = 0x00;

                        // Busy-waits for up to one second with no delay, while still holding
                        // _lock.
                        do {
                            dequeued = _receivedBytes.TryDequeue(out result);
                        } while (!dequeued && now.AddSeconds(1) > DateTime.Now);

                        if(!dequeued) { return automodeFrames; } // no byte for a second: the unfinished frame is dropped

                        automodeFrame.Add(result);

                        //startframe. Search offset for startframe
                        if(automodeFrame.Count >= 4 && !startframeFound) {
                            do {
                                // With no start frames configured, the loop exits before the
                                // answer and error checks, so the frame is taken unchanged from
                                // its first byte.
                                if (_autoModeStartFrames.Count == 0) {
                                    break;
                                }

                                var isAutoModeStartFrame = _autoModeStartFrames
                                    .Any(x => (automodeFrame[0] == x[0] && automodeFrame[1] == x[1] && automodeFrame[2] == x[2] && automodeFrame[3] == x[3]));

                                if(isAutoModeStartFrame) {
                                    startframeFound = true;
                                }

                                // The held list is exactly four bytes at this point, which matches
                                // the four-byte keys that ReadDataAsync builds.
                                var frameStartString = BitConverter.ToString(automodeFrame.ToArray());

                                // A registered answer start wins: the break skips the error check,
                                // so such a frame is never returned as an error.
                                if(_framesToWaitFor.ContainsKey(frameStartString)) {
                                    var frameInformation = _framesToWaitFor[frameStartString];
                                    startframeFound = true;
                                    isWaitFrame = true;
                                    waitFrameAddress = frameInformation.FrameData;
                                    isWriteResponseFrame = frameInformation.IsWriteResponse;
                                    break;
                                }

                                if(automodeFrame[0] == _errorRegister[0] &&
                                    automodeFrame[1] == _errorRegister[1] &&
                                    automodeFrame[2] == _errorRegister[2] &&
                                   automodeFrame[3] == _errorRegister[3]) {
                                    startframeFound = true;
                                    isErrorFrame = true;
                                }

                                // Dropping the oldest byte slides the window by one. For 05 02 00
                                // 20 against a start of 02 00 20 01, the 05 is dropped and the
                                // loop waits for the next byte.
                                if(!startframeFound) {
                                    automodeFrame.RemoveAt(0);
                                }
                            } 
                            while (automodeFrame.Count >= 4 && !startframeFound);

                        }

                        if(evalKitByteCount != 0x00 || isWriteResponseFrame) {
                            frameDataBytesCount++;
                        }

                        // For a write response the count stays 0, so the frame ends at the first
                        // 0x03 from the sixth byte on.
                        if(automodeFrame.Count >= 4 && evalKitByteCount == 0x00 && !isWriteResponseFrame) {
                            evalKitByteCount = automodeFrame[3];
                        }

                        if(4 + evalKitByteCount + 2 <= automodeFrame.Count && automodeFrame.Last() == 0x03) {
                            isEndFrame = true;
                        }
                    } while (!isEndFrame);

                    // Error frames go to the caller, registered answers are stored for
                    // ReadDataAsync, and every other completed frame is returned as an event.
                    if (isErrorFrame) {
                        automodeFrames.Add(automodeFrame);
                    }
                    else {
                        if (isWaitFrame && waitFrameAddress is not null) {
                            _autoModeAnswers[waitFrameAddress] = automodeFrame.ToArray();
                        }
                        else {
                            if (isEndFrame) {
                                automodeFrames.Add(automodeFrame);
                            }
                        }
                    }
                }
                return automodeFrames;
            }
        }

        /// <summary>
        /// Casts to IEvalKitResponseReader, so any other reader type throws InvalidCastException.
        /// </summary>
        public async Task ReadAsync(ISerialResponseReader response, CancellationToken cancellationToken = default) {
            await ReadAsync((IEvalKitResponseReader)response, cancellationToken);
        }
    }
}
