/*
 * Runs the built program with no host set and checks the exit code and printed output when
 * argument parsing fails, whether the arguments are given directly or through an options file.
 * Each case stops before any request would need a server. The last test calls
 * CommandLineStringSplitter directly on the same kind of text an options file holds.
 */
using lorledex.CommandLineHelper;

namespace lorledex.Tests;

/// <summary>
/// Runs the program as a user does; every case here stops at an argument check, before any server call.
/// </summary>
public class ProgramTests
{
    /// <summary>
    /// Joins stdout and stderr, because the tests only need the message to appear on one of them.
    /// </summary>
    private static (int ExitCode, string Output) Run(params string[] args)
    {
        var result = Lorledex.Run(null, args);
        return (result.ExitCode, result.StdOut + result.StdErr);
    }

    [Fact]
    public void BadArgumentsShowTheUsageAndTheErrorAndExitWithOne()
    {
        // Only passed as an option value; these runs stop before anything is written to it.
        var file = Path.Combine(Path.GetTempPath(), "lorledex-tests", "out.csv");
        var cases = new (string[] Args, string Message)[]
        {
            ([], "No verb selected."),
            (["nosuchverb"], "Verb 'nosuchverb' is not recognized."),
            (["csvexport", "-k", "key", "-e", "env", "-d", "ds"], "Required option 'f, file' is missing."),
            (["csvimport", "-k", "key", "-e", "env", "-f", file, "-d", "ds", "--action", "bogus"], "Option --action is invalid."),
            (["csvexport", "-k", "key", "-e", "env", "-f", file, "-d", "ds", "--listvalue", "bogus"], "Option -l, --listvalue is invalid."),
            (["csvimport", "-k", "key", "-e", "env", "-f", file, "-d", "ds", "--action", "update_nominated"], "Option --fields is required when --action update_nominated."),
            (["csvexport", "-k", "key", "-e", "env", "-f", file, "-d", "ds", "--logfolder", "/no/such/folder"], "Option --logFolder /no/such/folder specified. Folder doesn't exist."),
        };
        foreach (var (args, message) in cases)
        {
            var (exitCode, output) = Run(args);
            Assert.Equal(1, exitCode);
            Assert.Contains(message, output);
            Assert.Contains("Copyright (C)", output);
        }
    }

    [Fact]
    public void OptionsVerbRunsTheVerbWrittenInTheFile()
    {
        var optionsFile = Path.Combine(Path.GetTempPath(), $"lorledex-options-{Guid.NewGuid()}.txt");
        // Mixes CRLF and LF line breaks and quotes a value containing a space. The f option is
        // left out so the loaded options fail a known check.
        File.WriteAllText(optionsFile, "csvexport -k key\r\n-e \"my env\"\n-d ds");
        try
        {
            var (exitCode, output) = Run("options", "-o", optionsFile);
            Assert.Equal(1, exitCode);
            Assert.Contains("Required option 'f, file' is missing.", output);
            Assert.Contains("The errors above were from using the options loaded from the options file", output);
            Assert.Contains(optionsFile, output);
        }
        finally
        {
            File.Delete(optionsFile);
        }

        // The file was deleted in the finally block, so this run reaches the check for a missing
        // options file.
        var missing = Run("options", "-o", optionsFile);
        Assert.Equal(1, missing.ExitCode);
        Assert.Contains($"Option --optionsfile {optionsFile} specified. File doesn't exist.", missing.Output);
    }

    [Fact]
    public void SplitterKeepsQuotedValuesWholeAndTreatsLineBreaksAsWhitespace()
    {
        // Line breaks and the tab count as separators, the double space yields no empty argument,
        // and the quotes are removed from "my env".
        var args = CommandLineStringSplitter.SplitCommandLine("csvexport -k key\r\n-e \"my env\"\n\t-d  ds").ToList();
        Assert.Equal(["csvexport", "-k", "key", "-e", "my env", "-d", "ds"], args);
    }
}
