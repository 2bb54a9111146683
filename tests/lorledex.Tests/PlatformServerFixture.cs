using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace lorledex.Tests;

/// <summary>
/// Starts the built stand-in server (stubs/PlatformServer) on a free loopback port, waits until it
/// answers, and stops it on dispose. Host is "127.0.0.1:port", the value of LorledexHost.
/// </summary>
public sealed class PlatformServerFixture : IDisposable
{
    private readonly Process _server;

    public string Host { get; }

    public PlatformServerFixture()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Host = $"127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();

        _server = Lorledex.Start(null, null, Path.Combine(Lorledex.Root, "stubs/PlatformServer/bin/Debug/net10.0/PlatformServer.dll"), "--urls", "http://" + Host);
        _server.BeginOutputReadLine();
        _server.BeginErrorReadLine();
        using var client = new HttpClient();
        for (var until = DateTime.Now.AddSeconds(60); ; Thread.Sleep(200))
        {
            try
            {
                client.GetAsync($"http://{Host}/api/auth/api_key").Wait();
                return;
            }
            catch (Exception) when (DateTime.Now < until && !_server.HasExited)
            {
            }
        }
    }

    public void Dispose()
    {
        _server.Kill(true);
        _server.WaitForExit();
        _server.Dispose();
    }
}

/// <summary>
/// Tests in [Collection("server")] share one running server.
/// </summary>
[CollectionDefinition("server")]
public class ServerCollection : ICollectionFixture<PlatformServerFixture>
{
}

public record RunResult(int ExitCode, string StdOut, string StdErr);

/// <summary>
/// Runs the built program as a user does, against the server at host.
/// </summary>
public static class Lorledex
{
    /// <summary>
    /// The folder holding lorledex.sln.
    /// </summary>
    public static string Root { get; } = FindRoot();

    public static RunResult Run(string host, params string[] args) => RunIn(host, null, args);

    /// <summary>
    /// Runs `dotnet lorledex/bin/Debug/net10.0/lorledex.dll ARGS` in workingDir (null: the
    /// current folder) with LorledexHost=host. A run past timeoutSeconds is killed and gives exit
    /// code -1.
    /// </summary>
    public static RunResult RunIn(string host, string workingDir, string[] args, int timeoutSeconds = 180)
    {
        using var process = Start(host, workingDir, Path.Combine(Root, "lorledex/bin/Debug/net10.0/lorledex.dll"), args);
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(timeoutSeconds * 1000))
        {
            process.Kill(true);
            process.WaitForExit();
            return new RunResult(-1, stdout.Result, stderr.Result);
        }
        process.WaitForExit();
        return new RunResult(process.ExitCode, stdout.Result, stderr.Result);
    }

    internal static Process Start(string host, string workingDir, string dll, params string[] args)
    {
        var info = new ProcessStartInfo("dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            WorkingDirectory = workingDir ?? Environment.CurrentDirectory
        };
        info.ArgumentList.Add(dll);
        foreach (var arg in args)
        {
            info.ArgumentList.Add(arg);
        }
        if (host != null)
        {
            info.Environment["LorledexHost"] = host;
        }
        return Process.Start(info);
    }

    /// <summary>
    /// Runs a tool such as ogrinfo or ogr2ogr and returns what it printed.
    /// </summary>
    public static string Tool(string name, params string[] args)
    {
        var start = new ProcessStartInfo(name) { RedirectStandardOutput = true, RedirectStandardError = true };
        args.ToList().ForEach(start.ArgumentList.Add);
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "lorledex.sln")))
        {
            dir = dir.Parent;
        }
        return dir.FullName;
    }
}
