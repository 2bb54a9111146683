/*
 * Holds the API key, environment, input file, proxy and logging options that the verb option
 * classes inherit. The CommandLine library parses these into read-only properties. Because each
 * property has only a getter, the parser fills an instance through the constructor rather than
 * through setters. The constructor only copies each argument into its readonly backing field.
 * Subclasses chain to it and place their own parameters ahead of these.
 */
using CommandLine;

namespace lorledex.CommandLineHelper;

public class BaseCommandLineOptions
{
    /// <summary>
    /// Parameter order and types must stay aligned with the option properties below, because the
    /// parser matches constructor arguments to them when it builds this immutable object.
    /// </summary>
    public BaseCommandLineOptions(
        string apiKey, string environment, string file, string proxyHost, int? proxyPort, string proxyUsername,
        string proxyPassword, bool excludeLogFile, string logFolder, bool beta)
    {
        _apiKey = apiKey;
        _environment = environment;
        _file = file;
        _proxyHost = proxyHost;
        _proxyPort = proxyPort;
        _proxyUsername = proxyUsername;
        _proxyPassword = proxyPassword;
        _excludeLogFile = excludeLogFile;
        _logFolder = logFolder;
        _beta = beta;
    }

    /// <summary>
    /// Key, env and file are marked Required, so the parser rejects a command line that omits any
    /// of them before an instance is built.
    /// </summary>
    [Option('k', "key", Required = true, HelpText = "The API key to use with the Lorledex CLI tool.")]
    public string ApiKey
    {
        get => _apiKey;
    }

    [Option('e', "env", Required = true, HelpText = "The environment name or id.")]
    public string Environment
    {
        get => _environment;
    }

    [Option('f', "file", Required = true, HelpText = "The path and filename of the file.")]
    public string File
    {
        get => _file;
    }

    [Option("proxyhost", Required = false, HelpText = "Proxy host.")]
    public string ProxyHost
    {
        get => _proxyHost;
    }

    /// <summary>
    /// The type is nullable, so an omitted --proxyport leaves the value null instead of zero.
    /// </summary>
    [Option("proxyport", Required = false, HelpText = "Proxy port.")]
    public int? ProxyPort
    {
        get => _proxyPort;
    }

    [Option("proxyusername", Required = false, HelpText = "Proxy username.")]
    public string ProxyUsername
    {
        get => _proxyUsername;
    }

    [Option("proxypassword", Required = false, HelpText = "Proxy password.")]
    public string ProxyPassword
    {
        get => _proxyPassword;
    }

    [Option("excludelogfile", Required = false, HelpText = "Exclude log file. No log files will be generated.")]
    public bool ExcludeLogFile
    {
        get => _excludeLogFile;
    }

    [Option("logfolder", Required = false, HelpText = "The path to write out log files.")]
    public string LogFolder
    {
        get => _logFolder;
    }

    [Option("beta", Required = false)]
    public bool Beta
    {
        get => _beta;
    }


    private readonly string _apiKey;
    private readonly string _environment;
    private readonly string _file;
    private readonly string _proxyHost;
    private readonly int? _proxyPort;
    private readonly string _proxyUsername;
    private readonly string _proxyPassword;
    private readonly bool _excludeLogFile;
    private readonly string _logFolder;
    private readonly bool _beta;
}
