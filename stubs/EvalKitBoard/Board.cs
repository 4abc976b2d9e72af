// Stand-in for the EvalKit hardware: the core board and the interface boards in slots 1..4 (emitter,
// pyro or thermopile detector), answering the framed register protocol on a pseudo-terminal that is
// linked to /dev/ttyUSB<N>. Plain register memory with the flasher's special registers and the auto mode on top.
namespace EvalKitBoard
{
    public enum SlotType { Empty, Emitter, Pyro, Thermopile }

    public enum SlotState { App, Boot }

    public class Board : IDisposable
    {
        // Registers, as offsets inside a board's address space (board base = 0x1000 * slot, core = 0).
        public const int DeviceId = 0x00, SerialNumber = 0x1C, ErrorFlag = 0x20, FlashMode = 0x28, DeviceReset = 0x29,
            Enable = 0x2B, FirmwareVersion = 0xB0, AppStartAddress = 0xB8, AppEndAddress = 0xBC, PageSizeRegister = 0xC8,
            BlockSizeRegister = 0xCC, RamWriteBlock = 0xE4, FlashWritePage24 = 0xF4, FlashErasePage = 0xF8, FlashChecksum = 0xFC;

        // Application registers, at the addresses of the parameter XML files of the EvalKit app (ElbeLix.EvalKit.Serial).
        public const int SoftwareVersion = 0x04, SuppliedVoltage = 0x24, HardwareVersion = 0x2C, Power = 0x44, MaxPower = 0x48,
            Frequency = 0x4C, U = 0x50, I = 0x54, P = 0x58, R = 0x5C, Gains = 0x60, ChannelCount = 0xB0, Measurement = 0xDC;

        // Auto mode, core registers: 0x002B on/off, bit n-1 of 0x0030 switches slot n (1..4) on, which streams the block at
        // its start address (0x0030 + 2n, 2 bytes LE, bit 15 set) of its length (0x0039 + n) every pollRate-th (0x003D + n)
        // period of 0x00F0 (µs, 4 bytes LE).
        public const int AutoMode = 0x2B, AutoModeSlots = 0x30, AutoModePeriod = 0xF0;

        // Boot data of every interface board: word addresses (flash byte address = 2 * word address).
        public const uint AppStart = 0x7000, AppEnd = 0x2B000, PageSize = 0x400, BlockSize = 0x80;
        public const uint CoreId = 0x00100100;

        // Error codes, answered as 02 00 20 02 lo hi cks 03 and kept in register 0x0020.
        public const ushort NoBoard = 1, NotInBootloader = 2, BadFrame = 3, BadRequest = 4;

        /// <summary>Register memory, indexed by the 15-bit address (board base in the high nibble).</summary>
        public readonly byte[] Memory = new byte[0x8000];

        readonly SlotType[] types = new SlotType[5];
        readonly SlotState[] states = new SlotState[5];
        readonly byte[][] flash = new byte[5][];
        readonly List<byte>[] ram = new List<byte>[5];
        readonly object sendLock = new object();
        Pty pty;
        Thread thread, streamThread;
        volatile bool running;

        public string PortName { get; private set; }
        public string PtyName => pty?.Name;

        /// <summary>Types of slots 1..4; default: emitter, pyro, thermopile, empty.</summary>
        public Board(params SlotType[] slotTypes)
        {
            if (slotTypes == null || slotTypes.Length == 0)
                slotTypes = new[] { SlotType.Emitter, SlotType.Pyro, SlotType.Thermopile, SlotType.Empty };
            BitConverter.GetBytes(CoreId).CopyTo(Memory, DeviceId);
            BitConverter.GetBytes(10000).CopyTo(Memory, AutoModePeriod);
            for (int slot = 0; slot <= 4; slot++)
            {
                System.Text.Encoding.ASCII.GetBytes("1.0.0").CopyTo(Memory, 0x1000 * slot + SoftwareVersion);
                System.Text.Encoding.ASCII.GetBytes("1.0").CopyTo(Memory, 0x1000 * slot + HardwareVersion);
                if (slot == 0) continue;
                types[slot] = slot <= slotTypes.Length ? slotTypes[slot - 1] : SlotType.Empty;
                if (types[slot] == SlotType.Empty) continue;
                int b = 0x1000 * slot;
                flash[slot] = Enumerable.Repeat((byte)0xFF, (int)(2 * AppEnd)).ToArray();
                ram[slot] = new List<byte>();
                if (types[slot] == SlotType.Emitter)
                {
                    BitConverter.GetBytes(12f).CopyTo(Memory, b + SuppliedVoltage);
                    BitConverter.GetBytes(0.3f).CopyTo(Memory, b + Power);
                    BitConverter.GetBytes(500f).CopyTo(Memory, b + MaxPower);
                    BitConverter.GetBytes((ushort)10).CopyTo(Memory, b + Frequency);
                    new[] { 5f, 0.06f, 0.3f, 83.3f }.SelectMany(BitConverter.GetBytes).ToArray().CopyTo(Memory, b + U);
                }
                else
                    Array.Fill(Memory, (byte)128, b + Gains, 8);
                BitConverter.GetBytes(AppStart).CopyTo(Memory, b + AppStartAddress);
                BitConverter.GetBytes(AppEnd).CopyTo(Memory, b + AppEndAddress);
                BitConverter.GetBytes((ushort)PageSize).CopyTo(Memory, b + PageSizeRegister);
                BitConverter.GetBytes((ushort)BlockSize).CopyTo(Memory, b + BlockSizeRegister);
                SetState(slot, SlotState.App);
            }
        }

        public SlotType Type(int slot) => types[slot];
        public SlotState State(int slot) => states[slot];
        /// <summary>Flash memory of a slot, indexed by byte address (as in the hex file).</summary>
        public byte[] Flash(int slot) => flash[slot];
        public uint SerialNumberOf(int slot) => BitConverter.ToUInt32(Memory, 0x1000 * slot + SerialNumber);

        /// <summary>Opens the pty, links /dev/ttyUSB&lt;link&gt; to it and answers requests until disposed.</summary>
        public void Start(int link)
        {
            pty = new Pty();
            PortName = "/dev/ttyUSB" + link;
            // Links that a killed stand-in left: its number, or a pty that is gone or taken again (this one).
            foreach (var stale in Directory.GetFiles("/dev", "ttyUSB*").Select(x => new FileInfo(x)).Where(x => x.LinkTarget != null))
                if (stale.FullName == PortName || stale.LinkTarget == pty.Name || !File.Exists(stale.LinkTarget)) stale.Delete();
            File.CreateSymbolicLink(PortName, pty.Name);
            running = true;
            thread = new Thread(Serve) { IsBackground = true, Name = "EvalKitBoard " + PortName };
            thread.Start();
            streamThread = new Thread(Stream) { IsBackground = true, Name = "EvalKitBoard auto mode " + PortName };
            streamThread.Start();
        }

        /// <summary>Sends one whole frame in one write (replies, or frames a board sends by itself).</summary>
        public virtual void Send(byte[] frame)
        {
            lock (sendLock) pty.Write(frame);
        }

        /// <summary>02 hi lo len data cks 03, cks = two's complement of the sum of hi..data.</summary>
        public static byte[] Frame(int address, int length, byte[] data)
        {
            var frame = new List<byte> { 0x02, (byte)(address >> 8), (byte)address, (byte)length };
            frame.AddRange(data);
            frame.Add((byte)-frame.Skip(1).Sum(x => x));
            frame.Add(0x03);
            return frame.ToArray();
        }

        void Serve()
        {
            var buffer = new byte[4096];
            var frame = new List<byte>();
            while (running)
            {
                int n = pty.Read(buffer, 100);
                for (int i = 0; i < n; i++)
                {
                    if (frame.Count == 0 && buffer[i] != 0x02) continue;
                    frame.Add(buffer[i]);
                    if (frame.Count >= 4 && frame.Count == 6 + ((frame[1] & 0x80) != 0 ? 0 : frame[3]))
                    {
                        Answer(frame.ToArray());
                        frame.Clear();
                    }
                }
            }
        }

        /// <summary>While auto mode is on, each period one switched-on slot has its turn, in slot order, and sends its frame on every
        /// pollRate-th of its turns: a slot of poll rate 1 sends once in (period × switched-on slots). Switched off, each switched-on
        /// slot sends once more, all in one write. The periods keep to the clock (a late one is caught up, up to 100 ms), as from
        /// the core board's USB virtual port. The detector channels see the emitter's light chopped at its frequency: a square wave
        /// of raw ADC counts around 2048 + 16 (offset - 128), ± 2 gain, clipped to 0..4095.</summary>
        void Stream()
        {
            bool on = false;
            long turn = 0;
            var turns = new long[5];
            var time = System.Diagnostics.Stopwatch.StartNew();
            for (double due = 0; running;)
            {
                due = Math.Max(due + Math.Max(100, BitConverter.ToInt32(Memory, AutoModePeriod)) / 1000.0, time.Elapsed.TotalMilliseconds - 100);
                while (running && time.Elapsed.TotalMilliseconds < due) Thread.Sleep(1);
                lock (sendLock)
                {
                    bool last = on && Memory[AutoMode] == 0;
                    on = Memory[AutoMode] != 0;
                    var slots = Enumerable.Range(1, 4).Where(n => (Memory[AutoModeSlots] >> (n - 1) & 1) != 0 && Memory[AutoModeSlots + 9 + n] != 0).ToList();
                    if ((!on && !last) || slots.Count == 0) continue;
                    if (!last) slots = new List<int> { slots[(int)(turn++ % slots.Count)] };
                    int chopper = Enumerable.Range(1, 4).Where(s => types[s] == SlotType.Emitter).Select(s => (int)BitConverter.ToUInt16(Memory, 0x1000 * s + Frequency)).FirstOrDefault(10);
                    int light = Math.Sin(2 * Math.PI * chopper * time.Elapsed.TotalSeconds) >= 0 ? 1 : -1;
                    for (int slot = 1; slot <= 4; slot++)
                        for (int k = 0, b = 0x1000 * slot; k < 5 && types[slot] >= SlotType.Pyro; k++)
                            BitConverter.GetBytes((ushort)Math.Clamp(2048 + 16 * (Memory[b + Gains + 2 * k + 1] - 128) + light * 2 * Memory[b + Gains + 2 * k], 0, 4095)).CopyTo(Memory, b + Measurement + 2 * k);
                    var frames = new List<byte>();
                    foreach (int n in slots)
                    {
                        int start = BitConverter.ToUInt16(Memory, AutoModeSlots + 2 * n) & 0x7FFF, length = Memory[AutoModeSlots + 9 + n];
                        if (last || turns[n]++ % Math.Max(1, (int)Memory[AutoModeSlots + 13 + n]) == 0)
                            frames.AddRange(Frame(start | 0x8000, length, Memory.Skip(start).Take(length).ToArray()));
                    }
                    if (frames.Count > 0) Send(frames.ToArray());
                }
            }
        }

        void Answer(byte[] request)
        {
            // Under the send lock: a reply comes between two auto mode frames, and a stream sees a register change only after its reply.
            lock (sendLock)
            {
                int address = ((request[1] & 0x7F) << 8) | request[2];
                int length = request[3];
                ushort error;
                byte[] reply = null;
                if (request[^1] != 0x03 || (byte)request.Skip(1).Take(request.Length - 2).Sum(x => x) != 0)
                    error = BadFrame;
                else if ((request[1] & 0x80) != 0)
                    error = Read(address, length, out reply);
                else
                    error = Write(address, request.Skip(4).Take(length).ToArray());
                if (error != 0)
                {
                    BitConverter.GetBytes(error).CopyTo(Memory, ErrorFlag);
                    Send(Frame(ErrorFlag, 2, BitConverter.GetBytes(error)));
                }
                else
                    Send(Frame(address | ((request[1] & 0x80) << 8), length, reply ?? Array.Empty<byte>()));
            }
        }

        /// <summary>A read: 0 and the data, or an error code. Falls through to the register memory.</summary>
        protected virtual ushort Read(int address, int length, out byte[] data)
        {
            data = null;
            int slot = address >> 12, register = address & 0xFFF;
            if (slot > 4 || (slot > 0 && types[slot] == SlotType.Empty)) return NoBoard;
            if (address + length > Memory.Length) return BadRequest;
            if (slot > 0 && register == FlashChecksum)
            {
                uint sum = 0;
                for (uint i = 2 * AppStart; i < 2 * AppEnd; i++) sum += flash[slot][i];
                BitConverter.GetBytes(sum).CopyTo(Memory, address);
            }
            data = Memory.Skip(address).Take(length).ToArray();
            return 0;
        }

        /// <summary>A write: 0 or an error code. Falls through to the register memory.</summary>
        protected virtual ushort Write(int address, byte[] data)
        {
            int slot = address >> 12, register = address & 0xFFF;
            if (slot > 4 || (slot > 0 && types[slot] == SlotType.Empty)) return NoBoard;
            if (address + data.Length > Memory.Length) return BadRequest;
            if (slot == 0 && register == DeviceReset)
            {
                Memory[Enable] = 0;
                return 0;
            }
            if (slot > 0 && register == FlashMode && data.Length == 1)
            {
                // 1: the application enters the bootloader (boot flag set), the bootloader starts the application.
                // Any other value is the boot flag (ClearBootflag writes 0).
                if (data[0] == 1)
                    SetState(slot, states[slot] == SlotState.App ? SlotState.Boot : SlotState.App);
                else
                    Memory[address] = data[0];
                return 0;
            }
            if (slot > 0 && (register == RamWriteBlock || register == FlashWritePage24 || register == FlashErasePage))
            {
                if (states[slot] != SlotState.Boot) return NotInBootloader;
                if (register == RamWriteBlock)
                {
                    ram[slot].AddRange(data);
                    return 0;
                }
                if (data.Length != 4) return BadRequest;
                uint word = BitConverter.ToUInt32(data);
                if (register == FlashErasePage) word -= word % PageSize;
                int count = register == FlashErasePage ? (int)(2 * PageSize) : ram[slot].Count;
                if (word < AppStart || 2 * word + count > 2 * AppEnd) return BadRequest;
                if (register == FlashErasePage)
                    Array.Fill(flash[slot], (byte)0xFF, (int)(2 * word), count);
                else
                {
                    ram[slot].CopyTo(flash[slot], (int)(2 * word));
                    ram[slot].Clear();
                }
                return 0;
            }
            data.CopyTo(Memory, address);
            return 0;
        }

        void SetState(int slot, SlotState state)
        {
            int b = 0x1000 * slot;
            states[slot] = state;
            // Device id, little endian: rev 00, type 01/02/03, 0x20, 0x80 in the bootloader.
            Memory[b + DeviceId] = 0x00;
            Memory[b + DeviceId + 1] = (byte)types[slot];
            Memory[b + DeviceId + 2] = 0x20;
            Memory[b + DeviceId + 3] = (byte)(state == SlotState.Boot ? 0x80 : 0x00);
            // 0x00B0 is the bootloader's firmware version, and the channel count of a detector's application.
            Array.Clear(Memory, b + FirmwareVersion, 8);
            if (state == SlotState.App && types[slot] != SlotType.Emitter)
                Memory[b + ChannelCount] = (byte)(types[slot] == SlotType.Pyro ? 2 : 4);
            else
                System.Text.Encoding.ASCII.GetBytes("1.0.0").CopyTo(Memory, b + FirmwareVersion);
            if (state == SlotState.Boot) Memory[b + FlashMode] = 1;
        }

        public void Dispose()
        {
            if (pty == null) return;
            running = false;
            thread?.Join();
            streamThread?.Join();
            if (new FileInfo(PortName).LinkTarget == pty.Name) File.Delete(PortName);
            pty.Dispose();
            pty = null;
        }
    }
}
