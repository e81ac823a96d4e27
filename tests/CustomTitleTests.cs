using System.Diagnostics;
using System.Text;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using OpenMcdf;
using Plugins.CustomTitle;
using Xunit;

namespace Tests;

public class CustomTitleTests
{
    private static readonly string PluginDir = CopyPart();
    private static readonly string ConfigHome = Parts.TempDir();
    private static readonly string JumpListDir = Path.Combine(ConfigHome, "Microsoft", "Windows", "Recent", "AutomaticDestinations");

    private static string CopyPart()
    {
        var dir = Parts.TempDir();
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Plugins.CustomTitle.dll"), Path.Combine(dir, "Plugins.CustomTitle.dll"));
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(typeof(CustomTitlePlugin).Assembly.Location), "00 Common Rules.txt"), "paint\t^(.+) - Paint$\n");
        return dir;
    }

    private static PluginHost Load(string dataDir, string rules = null)
    {
        if (rules != null)
        {
            Directory.CreateDirectory(Path.Combine(dataDir, "Plugins", "Plugins.CustomTitle"));
            WriteRules(dataDir, rules);
        }

        return PluginHost.Load(PluginDir, dataDir);
    }

    private static void WriteRules(string dataDir, string rules) =>
        File.WriteAllText(Path.Combine(dataDir, "Plugins", "Plugins.CustomTitle", "Window Titles.txt"), rules);

    private static DocumentInfo Document(PluginHost host, string process, int processId, string title) =>
        host.DocumentRetreivers.Select(r => r.GetDocument(new ApplicationInfo { ProcessName = process, ProcessId = processId, WindowTitle = title }))
            .SingleOrDefault(d => d != null);

    private static void WriteJumpList(string name, params (string Path, DateTime LastUsed)[] entries)
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
        Directory.CreateDirectory(JumpListDir);
        var file = Path.Combine(JumpListDir, name + ".automaticDestinations-ms");
        File.Delete(file);
        using (var root = RootStorage.Create(file))
        using (var writer = new BinaryWriter(root.CreateStream("DestList")))
        {
            writer.Write(4);
            writer.Write(entries.Length);
            writer.Write(new byte[24]);
            foreach (var entry in entries)
            {
                var fixedPart = new byte[130];
                BitConverter.TryWriteBytes(fixedPart.AsSpan(0x64), entry.LastUsed.ToFileTimeUtc());
                BitConverter.TryWriteBytes(fixedPart.AsSpan(128), (ushort)entry.Path.Length);
                writer.Write(fixedPart);
                writer.Write(Encoding.Unicode.GetBytes(entry.Path));
                writer.Write(0);
            }
        }
    }

    [Fact]
    public void StartMovesTheOldRulesFileOrCreatesTheDefaultOne()
    {
        var dataDir = Parts.TempDir();
        File.WriteAllText(Path.Combine(dataDir, "custom-title.ruleset.xml"), "old rules");
        using (Load(dataDir))
        {
            Assert.False(File.Exists(Path.Combine(dataDir, "custom-title.ruleset.xml")));
            Assert.Equal("old rules", File.ReadAllText(Path.Combine(dataDir, "Plugins", "Plugins.CustomTitle", "Window Titles.txt")));
        }

        var freshDir = Parts.TempDir();
        using (Load(freshDir))
        {
            var lines = File.ReadAllLines(Path.Combine(freshDir, "Plugins", "Plugins.CustomTitle", "Window Titles.txt"));
            Assert.NotEmpty(lines);
            Assert.All(lines, l => Assert.StartsWith("#", l));
        }
    }

    [Fact]
    public void DocumentFromTheRules()
    {
        using var host = Load(Parts.TempDir(),
            "# comment\nnotepad\t^(.+) - Notepad$\t\t\t^(.+)\\.txt - Notepad$\ncalc\t^Calc: (.+)$\nword\t^(.+) - Word$\t\t\t^(.+) - Word$\t\t$1 (doc)\t[$1]\n");

        var notepad = Document(host, "Notepad", 11, "a.txt - Notepad");
        Assert.Equal(("a.txt", "a", "Custom title"), (notepad.DocumentGroupName, notepad.DocumentName, notepad.DocumentType));
        var calc = Document(host, "calc", 12, "Calc: sums");
        Assert.Equal(("sums", "sums"), (calc.DocumentGroupName, calc.DocumentName));
        var word = Document(host, "word", 13, "x - Word");
        Assert.Equal(("[x]", "x (doc)"), (word.DocumentGroupName, word.DocumentName));
        Assert.Equal("p", Document(host, "paint", 14, "p - Paint").DocumentName);
        Assert.Null(Document(host, "notepad", 15, "Untitled"));
        Assert.Null(Document(host, "excel", 16, "a.txt - Notepad"));
    }

    [Fact]
    public void SameWindowAnswersFromTheCache()
    {
        using var host = Load(Parts.TempDir(), "notepad\t^(.+) - Notepad$\n");

        var first = Document(host, "notepad", 21, "a.txt - Notepad");
        Assert.Same(first, Document(host, "notepad", 21, "a.txt - Notepad"));
        Assert.NotSame(first, Document(host, "notepad", 22, "a.txt - Notepad"));
    }

    [Fact]
    public void EditedRulesTakeEffectWithoutRestart()
    {
        var dataDir = Parts.TempDir();
        using var host = Load(dataDir, "notepad\t^(.+) - Notepad$\n");
        Assert.Equal("a.txt", Document(host, "notepad", 30, "a.txt - Notepad").DocumentName);

        WriteRules(dataDir, "notepad\t^(.+)\\.txt - Notepad$\n");
        var watch = Stopwatch.StartNew();
        var processId = 31;
        while (Document(host, "notepad", processId++, "a.txt - Notepad").DocumentName != "a" && watch.Elapsed < TimeSpan.FromSeconds(10))
        {
            Thread.Sleep(50);
        }

        Assert.Equal("a", Document(host, "notepad", processId, "a.txt - Notepad").DocumentName);
    }

    [Fact]
    public void JumpListGivesTheRecentPathWhileTheSettingIsOn()
    {
        using var host = Load(Parts.TempDir(), "notepad\t^(\\S+) - Notepad\n");
        var now = DateTime.UtcNow;
        WriteJumpList("a", ("/docs/old/report.txt", now.AddMinutes(-1)), ("/docs/new/report.txt", now), ("/docs/other.txt", now.AddMinutes(1)));
        var pid = Environment.ProcessId;

        Assert.Equal("report.txt", Document(host, "notepad", pid, "report.txt - Notepad").DocumentName);
        host.Settings.Set(Consts.IsCustomTitleEnabled, "true");
        Assert.Equal("/docs/new/report.txt", Document(host, "notepad", pid, "report.txt - Notepad (1)").DocumentName);

        WriteJumpList("a", ("/docs/newer/report.txt", now.AddMinutes(2)));
        Assert.Equal("/docs/newer/report.txt", Document(host, "notepad", pid, "report.txt - Notepad (2)").DocumentName);

        host.Settings.Set(Consts.IsCustomTitleEnabled, "false");
        Assert.Equal("report.txt", Document(host, "notepad", pid, "report.txt - Notepad (3)").DocumentName);
    }

    [Fact]
    public void WithoutAJumpListEntrySinceProcessStartTheTitleNameIsCachedAfterTheRetries()
    {
        using var host = Load(Parts.TempDir(), "notepad\t^(.+) - Notepad$\n");
        WriteJumpList("b", ("/docs/before-start.txt", Process.GetCurrentProcess().StartTime.ToUniversalTime().AddMinutes(-1)));
        host.Settings.Set(Consts.IsCustomTitleEnabled, "true");

        var documents = Enumerable.Range(0, 6).Select(_ => Document(host, "notepad", Environment.ProcessId, "before-start.txt - Notepad")).ToArray();
        Assert.All(documents, d => Assert.Equal("before-start.txt", d.DocumentName));
        Assert.NotSame(documents[0], documents[1]);
        Assert.Same(documents[4], documents[5]);
    }

    [Fact]
    public void RecentFileCacheKeepsOneWindowAndItsRetries()
    {
        var cache = new RecentFileCache();
        var a = new ApplicationInfo { ProcessId = 1, WindowTitle = "a" };
        var document = new DocumentInfo();

        Assert.Null(cache.GetOrClearFromCache(a));
        cache.Cache(a, document);
        Assert.Same(document, cache.GetOrClearFromCache(new ApplicationInfo { ProcessId = 1, WindowTitle = "a" }));
        Assert.False(cache.CheckJumpListFileRetryExceeded(true));
        Assert.Contains(true, Enumerable.Range(0, 5).Select(_ => cache.CheckJumpListFileRetryExceeded(true)).ToArray());

        Assert.Null(cache.GetOrClearFromCache(new ApplicationInfo { ProcessId = 1, WindowTitle = "b" }));
        Assert.False(cache.CheckJumpListFileRetryExceeded(false));
        Assert.Null(cache.GetOrClearFromCache(a));
    }
}
