/*
 * Runs the built program as a child dotnet process in a fresh temp work folder, reads its standard
 * output, then checks the console text and the files left in that folder. One test uses the
 * shipped settings and expects the same no-browser result on the console, in result.txt and as the
 * single log line. The other temporarily replaces the settings with a blank or absent logFolder,
 * expects the error on the console and an empty work folder, and restores the shipped settings
 * afterwards.
 */
using System.Diagnostics;
using Xunit;

namespace mga_downloader.Tests;

/// <summary>
/// Starts the built program as a user does. The settings test rewrites the settings file in the
/// output folder, so these tests sit in one class and never run at once.
/// </summary>
public class ProgramTests
{
    /// <summary>
    /// Compared exactly, so it must match the program's text character for character in the
    /// console, in the result file and at the end of the log line.
    /// </summary>
    private const string NoBrowserResult = "-1;Geen geschikte browser gevondne. Installeer Google Chrome of Microsoft Edge.";

    /// <summary>
    /// The test assembly's folder also holds the built program and its settings file, so both are
    /// found there.
    /// </summary>
    private static readonly string _outputFolder = Path.GetDirectoryName(typeof(MgaLogger).Assembly.Location)!;
    private static readonly string _settingsFile = Path.Combine(_outputFolder, "mga-downloader.json");

    private static (string WorkFolder, string Console) RunProgram()
    {
        var workFolder = Directory.CreateTempSubdirectory("mga-run-").FullName;
        // The working folder is the new temp folder, so result.txt and the log folder are written
        // there and not next to the program.
        var start = new ProcessStartInfo("dotnet", [Path.Combine(_outputFolder, "mga_downloader.dll")])
        {
            WorkingDirectory = workFolder,
            RedirectStandardOutput = true,
        };
        using var process = Process.Start(start)!;
        // Reading all output before waiting keeps the child from blocking on a full output pipe.
        var console = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (workFolder, console);
    }

    [Fact]
    public void StartWithShippedSettingsEndsWithNoBrowserResult()
    {
        var (workFolder, console) = RunProgram();

        Assert.Contains(NoBrowserResult, console);
        Assert.Equal([NoBrowserResult], File.ReadAllLines(Path.Combine(workFolder, "result.txt")));
        // The log line starts with a bracketed time stamp, so only its ending is compared.
        var log = Assert.Single(File.ReadAllLines(Path.Combine(workFolder, "log", "mga_downloader.log")));
        Assert.EndsWith("] " + NoBrowserResult, log);
    }

    [Theory]
    [InlineData("", "The value cannot be an empty string")]
    [InlineData(null, "Value cannot be null")]
    public void LogFolderMistakeIsPrintedAndWritesNoResult(string? logFolder, string error)
    {
        var shipped = File.ReadAllText(_settingsFile);
        // A null value leaves the key out of the JSON, while an empty string gives { "logFolder":
        // "", "resultMessageFilename": "result.txt" }.
        var logFolderLine = logFolder == null ? "" : $"\"logFolder\": \"{logFolder}\", ";
        File.WriteAllText(_settingsFile, "{ " + logFolderLine + "\"resultMessageFilename\": \"result.txt\" }");
        try
        {
            var (workFolder, console) = RunProgram();

            Assert.Contains(error, console);
            // Neither a result file nor a log folder may be created when the log folder setting
            // fails.
            Assert.Empty(Directory.GetFileSystemEntries(workFolder));
        }
        finally
        {
            // Runs even when an assertion fails, so the next test sees the shipped settings again.
            File.WriteAllText(_settingsFile, shipped);
        }
    }
}
