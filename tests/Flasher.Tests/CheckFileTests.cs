/*
 * Runs the valsaFen flasher as a process through FlasherProcess.Run, each time in a fresh
 * directory. The tests check its help text, the address range printed by a check (-c) with -d, and
 * exit code 8 for hex that does not parse. A check can also take a .cpf package holding the hex in
 * a subfolder and an info.json with a checksum.
 */
using System.IO.Compression;
using static Flasher.Tests.FlasherProcess;

namespace Flasher.Tests
{
    public class CheckFileTests
    {
        [Theory]
        [InlineData(null)]
        [InlineData("-h")]
        public void Help_is_printed_and_exits_0(string option)
        {
            // With no arguments at all, help is printed just as with -h.
            var (code, output) = Run(NewDirectory(), option == null ? new string[0] : new[] { option });

            Assert.Equal(0, code);
            Assert.Contains("Syntax: valsaFen <-p port> <-f hexfile>", output);
        }

        [Theory]
        [InlineData("app.hex")]
        [InlineData("pkg.cpf")]
        public void Check_with_d_prints_the_address_range(string file)
        {
            string dir = NewDirectory("app.hex");
            // For the package case, the hex goes into the zip under fw/ and the loose file is
            // removed, so only the package can supply it.
            if (file.EndsWith(".cpf"))
            {
                using var zip = ZipFile.Open(Path.Combine(dir, file), ZipArchiveMode.Create);
                zip.CreateEntryFromFile(Path.Combine(dir, "app.hex"), "fw/app.hex");
                using (var json = new StreamWriter(zip.CreateEntry("info.json").Open())) json.Write("{\"checksum\":\"047B7088\"}");
                File.Delete(Path.Combine(dir, "app.hex"));
            }

            var (code, output) = Run(dir, "-c", "-f", file, "-d");

            Assert.Equal(0, code);
            Assert.Contains("Hex-StartAddr: \t0x00E000", output);
            Assert.Contains("Hex-EndAddr: \t0x00E010", output);
            // After the check, no temp folder is left behind from unpacking the package.
            Assert.False(Directory.Exists(Path.Combine(dir, "temp")));
        }

        [Theory]
        [InlineData(":020000021000EC\n" + Hex, "0x01E000", "0x01E010")] // extended segment 0x1000: data at 0x10000 + 0xE000
        [InlineData(":10E00000000102030405060708090A0B0C0D0E0F98\n:0400000300001000E9\n:00000001FF\n", "0x00E000", "0x00E010")] // with a start segment address
        public void Check_with_d_prints_the_address_range_of_the_data_records(string hex, string start, string end)
        {
            // The expected ranges come from the data records only. An extended segment record
            // shifts them by 0x10000, while a start segment record does not move them.
            var (code, output) = Run(NewDirectory("app.hex", hex), "-c", "-f", "app.hex", "-d");

            Assert.Equal(0, code);
            Assert.Contains("Hex-StartAddr: \t" + start, output);
            Assert.Contains("Hex-EndAddr: \t" + end, output);
        }

        [Theory]
        [InlineData(":10E0000000010203\n")] // a line cut short
        [InlineData(":10E00000000102030405060708090A0B0C0D0E0F99\n:00000001FF\n")] // a wrong line checksum
        public void Check_of_a_file_that_does_not_parse_exits_8(string hex)
        {
            var (code, output) = Run(NewDirectory("app.hex", hex), "-c", "-f", "app.hex");

            // The flasher's output is the assertion message, so a different exit code shows what
            // it printed.
            Assert.True(code == 8, output);
        }
    }
}
