using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// The parts, loaded once per test run through the host stand-in, as example/ loads them.
/// </summary>
public static class Parts
{
    public static string DataDir { get; } = TempDir();

    private static readonly Lazy<PluginHost> host = new(() => PluginHost.Load(AppContext.BaseDirectory, DataDir));

    public static PluginHost Host => host.Value;

    public static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "plugins-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Runs the action with standard error, where the host stand-in logs, captured; answers what was logged.
    /// </summary>
    public static string Log(Action action)
    {
        var log = new StringWriter();
        var stderr = Console.Error;
        Console.SetError(log);
        try
        {
            action();
        }
        finally
        {
            Console.SetError(stderr);
        }
        return log.ToString();
    }

    public static DocumentInfo[] Documents(string processName, int processId, string title, int? version = null) =>
        Host.DocumentRetreivers
            .Select(r => r.GetDocument(new ApplicationInfo { ProcessName = processName, ProcessId = processId, WindowTitle = title, ProductMajorPart = version }))
            .Where(d => d != null)
            .ToArray();
}
