using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Logging.Console;
using Microsoft.Extensions.Options;

namespace lorledex;

/// <summary>
/// Writes each entry as "timestamp level: scopes => message", honouring TimestampFormat,
/// IncludeScopes and SingleLine.
/// </summary>
internal sealed class CustomFormatter(IOptionsMonitor<SimpleConsoleFormatterOptions> options) : ConsoleFormatter("custom")
{
    public override void Write<TState>(in LogEntry<TState> logEntry, IExternalScopeProvider? scopeProvider, TextWriter textWriter)
    {
        var settings = options.CurrentValue;
        var message = logEntry.Formatter(logEntry.State, logEntry.Exception);
        if (logEntry.Exception is not null)
        {
            // The exception and its stack trace follow the message, so SingleLine folds them onto
            // the same line as well.
            message += Environment.NewLine + logEntry.Exception;
        }

        var line = new StringBuilder();
        if (!string.IsNullOrEmpty(settings.TimestampFormat))
        {
            // The level follows the timestamp directly, so any separator has to be part of
            // TimestampFormat. Local time is used.
            line.Append(DateTime.Now.ToString(settings.TimestampFormat));
        }
        line.Append(logEntry.LogLevel).Append(':');
        if (settings.IncludeScopes)
        {
            // Each scope adds " scope =>", giving for example "Information: req1 => message".
            scopeProvider?.ForEachScope((scope, sb) => sb.Append(' ').Append(scope).Append(" =>"), line);
        }
        line.Append(settings.SingleLine ? " " + message.ReplaceLineEndings(" ") : Environment.NewLine + message);
        textWriter.WriteLine(line);
    }
}

/// <summary>
/// Registers the console logger with CustomFormatter.
/// </summary>
internal static class CustomFormatterExtensions
{
    public static ILoggingBuilder AddCustomFormatter(this ILoggingBuilder builder, Action<SimpleConsoleFormatterOptions> configure)
    {
        return builder.AddConsole(o => o.FormatterName = "custom")
                      .AddConsoleFormatter<CustomFormatter, SimpleConsoleFormatterOptions>(configure);
    }
}
