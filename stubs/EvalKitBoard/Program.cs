// Stand-in for the EvalKit hardware: runs the stand-in board until it is stopped (Ctrl+C, SIGTERM).
// Usage: EvalKitBoard [--link N] [--slots emitter,pyro,thermopile,empty]
using System.Runtime.InteropServices;

namespace EvalKitBoard
{
    static class Program
    {
        static int Main(string[] args)
        {
            int link = 0;
            SlotType[] slots = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--link") link = int.Parse(args[i + 1]);
                if (args[i] == "--slots") slots = args[i + 1].Split(',').Select(s => Enum.Parse<SlotType>(s, true)).ToArray();
            }
            using var board = new Board(slots);
            board.Start(link);
            Console.WriteLine("EvalKit stand-in board on {0} ({1}), slots 1-4: {2}", board.PortName, board.PtyName,
                string.Join(", ", Enumerable.Range(1, 4).Select(board.Type)));
            var stop = new ManualResetEventSlim();
            using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.Set(); });
            using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); });
            stop.Wait();
            return 0;
        }
    }
}
