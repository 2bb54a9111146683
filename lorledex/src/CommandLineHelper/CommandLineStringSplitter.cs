using System.Text;

namespace lorledex.CommandLineHelper;

/// <summary>
/// Splits an options file's text into arguments as a command line is split: whitespace, line
/// breaks included, separates them, and double quotes keep a value with spaces whole.
/// </summary>
public static class CommandLineStringSplitter
{
    public static IEnumerable<string> SplitCommandLine(string commandLine)
    {
        var arg = new StringBuilder();
        var inQuotes = false;
        var started = false;
        foreach (var c in commandLine)
        {
            if (c == '"')
            {
                inQuotes = !inQuotes;
                started = true;
            }
            else if (char.IsWhiteSpace(c) && !inQuotes)
            {
                if (started)
                {
                    yield return arg.ToString();
                    arg.Clear();
                    started = false;
                }
            }
            else
            {
                arg.Append(c);
                started = true;
            }
        }
        if (started)
        {
            yield return arg.ToString();
        }
    }
}
