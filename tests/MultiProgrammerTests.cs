/*
 * Writes the default MultiProgrammer configuration to a temporary file and reads it back with
 * Configuration.Read. Each theory case feeds Read one bad input and checks its exact error text.
 */
using RENDANOR.MultiProgrammer.Lib;
using Xunit;

namespace RENDANOR.Tests;

public class MultiProgrammerTests
{
    [Fact]
    public void DefaultConfigurationReadsBack()
    {
        string file = Path.Combine(Directory.CreateTempSubdirectory("mp").FullName, "config.txt");
        Configuration.CreateDefault(file);
        // The default names Windows paths; make each named file exist so that Read accepts it.
        foreach (string line in File.ReadAllLines(file))
        {
            // Every default line has the form key = value. The value after the first '=' is a file
            // path on every line except the port line.
            string value = line.Split('=')[1].Trim();
            if (line.StartsWith("port")) continue;
            string folder = Path.GetDirectoryName(value);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            File.WriteAllText(value, "");
        }
        Configuration.Read(file, out string port, out string application, out bool wait, out bool clearOnly, out List<string> hexFiles);
        Assert.False(string.IsNullOrEmpty(port));
        Assert.EndsWith("ST-LINK_CLI.exe", application);
        // The hex file list keeps its order, and the third entry is the bootloader image.
        Assert.Equal(3, hexFiles.Count);
        Assert.EndsWith("MesSyII_Bootloader.hex", hexFiles[2]);
        Assert.True(wait);
        Assert.False(clearOnly);
    }

    [Theory]
    [InlineData("port = COM1\nport = COM2\n", "Key PORT already set.")]
    [InlineData("port = COM1\nspeed = 5\n", "Unexpected token (speed) read.")]
    [InlineData("port\n", "Unexpected input file format detected.")]
    [InlineData("port = COM1\n", "Key APPLICATION not set.")]
    public void ConfigurationLineErrors(string content, string message)
    {
        // GetTempFileName makes an empty file that the content then overwrites. The cases are a
        // repeated key, an unknown key, a line without '=' and a missing APPLICATION key.
        string file = Path.GetTempFileName();
        File.WriteAllText(file, content);
        var e = Assert.Throws<Exception>(() => Configuration.Read(file, out _, out _, out _, out _, out _));
        Assert.Equal(message, e.Message);
    }
}
