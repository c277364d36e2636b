using System;
using System.IO;
using System.Linq;
using System.Threading;
using Example;
using Xunit;

// The engine stand-in and the Harmony patches are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>Each test plays in a fresh level of the host example, in its own working folder (its config).</summary>
public abstract class Play : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("clienttools").FullName;
    internal Host Host { get; private set; }

    // The test runner keeps pool threads busy on this 2-core machine; the bundled voice works on the pool.
    static Play() => ThreadPool.SetMinThreads(16, 16);

    protected Play()
    {
        Directory.SetCurrentDirectory(folder);
        Host = new Host();
    }

    /// <summary>Runs the commands as typed; returns what the last one printed.</summary>
    protected string Run(params string[] commands) => commands.Select(Host.Run).ToArray().Last();

    /// <summary>Quits and starts the game again with the same config.</summary>
    protected void Restart()
    {
        Host.Dispose();
        Host = new Host();
    }

    protected string Config => File.ReadAllText(Host.ConfigPath);

    public void Dispose()
    {
        Host.Dispose();
        Directory.SetCurrentDirectory(Path.GetTempPath());
        Directory.Delete(folder, true);
    }
}
