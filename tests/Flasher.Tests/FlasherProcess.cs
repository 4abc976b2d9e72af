using System.Diagnostics;
using EvalKitBoard;

namespace Flasher.Tests
{
    /// <summary>Runs the built flasher (valsaFen.dll next to the tests) as a user runs it.</summary>
    static class FlasherProcess
    {
        // 16 bytes at hex byte address 0xE000 = word address 0x7000, the first application page.
        public const string Hex = ":10E00000000102030405060708090A0B0C0D0E0F98\n:00000001FF\n";
        /// <summary>
        /// The 16 data bytes of the Hex line (0 to 15), which the checksum and memory checks
        /// compare against.
        /// </summary>
        public static readonly byte[] HexData = Enumerable.Range(0, 16).Select(i => (byte)i).ToArray();

        /// <summary>The stand-in's flash checksum after flashing Hex: byte sum of the erased (0xFF) application area with HexData in it.</summary>
        public static string HexChecksum =>
            ((uint)(0xFF * (2 * (Board.AppEnd - Board.AppStart) - HexData.Length) + HexData.Sum(b => b))).ToString("X8");

        /// <summary>
        /// Each call makes its own temporary directory, so tests never share or overwrite each
        /// other's hex files.
        /// </summary>
        public static string NewDirectory(string hexName = "app.hex", string hex = Hex)
        {
            string dir = Directory.CreateTempSubdirectory("flasher-tests").FullName;
            File.WriteAllText(Path.Combine(dir, hexName), hex);
            return dir;
        }

        public static (int Code, string Output) Run(string workingDirectory, params string[] args)
        {
            // Only standard output is captured. Standard error still reaches the test console.
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = workingDirectory, RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "valsaFen.dll"));
            foreach (string arg in args) start.ArgumentList.Add(arg);
            using var process = Process.Start(start);
            // Reading starts before the wait, so a child that fills the pipe cannot block while
            // WaitForExit waits on it.
            var output = process.StandardOutput.ReadToEndAsync();
            if (!process.WaitForExit(TimeSpan.FromMinutes(2)))
            {
                // Kill(true) ends the whole process tree, so nothing is left holding the serial
                // port.
                process.Kill(true);
                Assert.Fail("valsaFen did not end within 2 minutes: " + string.Join(" ", args));
            }
            // The output task completes once the exited process closes its end of the pipe.
            return (process.ExitCode, output.Result);
        }
    }
}
