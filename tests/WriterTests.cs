/*
 * Tests MessageWriter and MgaLogger on files in fresh temp folders. A second message written to
 * the same file must leave only that message, and a new logger must create its folder, empty the
 * earlier log file and append each message as its own line after a bracketed date and time.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace mga_downloader.Tests;

public class MessageWriterTests
{
    [Fact]
    public void SecondMessageReplacesTheFirst()
    {
        var filename = Path.Combine(Directory.CreateTempSubdirectory("mga-msg-").FullName, "result.txt");

        MessageWriter.Write(filename, "-1;Eerste bericht");
        MessageWriter.Write(filename, "1;Tweede");

        Assert.Equal(["1;Tweede"], File.ReadAllLines(filename));
    }
}

public class MgaLoggerTests
{
    [Fact]
    public void NewLoggerCreatesFolderStartsEmptyAndWritesStampedLines()
    {
        var logFolder = Path.Combine(Directory.CreateTempSubdirectory("mga-log-").FullName, "log");
        var logFile = Path.Combine(logFolder, "mga_downloader.log");

        // A first logger writes a line so that the second constructor's emptying of the file can
        // be seen.
        new MgaLogger(logFolder).Write("vorige run");
        var logger = new MgaLogger(logFolder);

        Assert.Empty(File.ReadAllLines(logFile));

        logger.Write("eerste");
        logger.Write("tweede");

        var lines = File.ReadAllLines(logFile);
        Assert.Equal(2, lines.Length);
        // Expects a four-digit year, two-digit date and time fields, one space, then the message.
        Assert.Matches(new Regex(@"^\[\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\] eerste$"), lines[0]);
        Assert.Matches(new Regex(@"^\[\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\] tweede$"), lines[1]);
    }
}
