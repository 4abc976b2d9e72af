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
            Assert.False(Directory.Exists(Path.Combine(dir, "temp")));
        }
    }
}
