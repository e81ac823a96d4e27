using System.Diagnostics;
using System.Text;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using OpenMcdf;
using Plugins.CustomTitle;
using Xunit;

namespace Tests;

public class CustomTitleTests
{
    private static readonly string ContentDir = Path.Combine(Parts.DataDir, "Plugins", "Plugins.CustomTitle");
    private static readonly string ConfigHome = Parts.TempDir();
    private static int probes;

    private static DocumentInfo Document(string process, int processId, string title) =>
        Parts.Documents(process, processId, title).SingleOrDefault(d => d.DocumentType == "Custom title");

    private static void UseRules(string rules)
    {
        // Touching the host starts it, which creates the plugin's content folder before the rules
        // file is written there.
        _ = Parts.Host;
        // The paint rule comes only from this common file; the check on "p - Paint" depends on it.
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "00 Common Rules.txt"), "paint\t^(.+) - Paint$\n");
        // Each call adds a unique probe rule and polls until that rule answers. This makes sure
        // the rewritten rules are loaded before the test queries them. The loop gives up after 10
        // seconds.
        var probe = "probe-" + Interlocked.Increment(ref probes);
        File.WriteAllText(Path.Combine(ContentDir, "Window Titles.txt"), rules + $"probe\t^({probe})$\n");
        var watch = Stopwatch.StartNew();
        // Every probe uses a new process id, 900000 plus the counter, so a cached answer from an
        // earlier probe cannot end the wait.
        while (Document("probe", 900000 + probes, probe) == null && watch.Elapsed < TimeSpan.FromSeconds(10))
        {
            Thread.Sleep(50);
        }
    }

    private static void WriteJumpList(string name, params (string Path, DateTime LastUsed)[] entries)
    {
        // On Unix, .NET resolves ApplicationData from XDG_CONFIG_HOME, so the Recent folder the
        // retriever reads lies under ConfigHome.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
        var folder = Path.Combine(ConfigHome, "Microsoft", "Windows", "Recent", "AutomaticDestinations");
        Directory.CreateDirectory(folder);
        var file = Path.Combine(folder, name + ".automaticDestinations-ms");
        // The file is deleted first so that a rewrite starts a new compound file and drops the old
        // entries.
        File.Delete(file);
        using var root = RootStorage.Create(file);
        using var writer = new BinaryWriter(root.CreateStream("DestList"));
        // Version 4 makes the reader use a 130-byte fixed part and a 4-byte trailer. The header is
        // 4 + 4 + 24 = 32 bytes, which matches its HeaderSize.
        writer.Write(4);
        writer.Write(entries.Length);
        writer.Write(new byte[24]);
        foreach (var entry in entries)
        {
            var fixedPart = new byte[130];
            BitConverter.TryWriteBytes(fixedPart.AsSpan(0x64), entry.LastUsed.ToFileTimeUtc());
            // The path length is a count of UTF-16 characters, stored at byte 128 = 130 - 2, where
            // the reader looks for it.
            BitConverter.TryWriteBytes(fixedPart.AsSpan(128), (ushort)entry.Path.Length);
            writer.Write(fixedPart);
            writer.Write(Encoding.Unicode.GetBytes(entry.Path));
            // This is the 4-byte trailer that the reader skips for version 2 and later.
            writer.Write(0);
        }
    }

    [Fact]
    public void StartCreatesTheRulesFileOrMovesTheOldOne()
    {
        _ = Parts.Host;
        Assert.True(File.Exists(Path.Combine(ContentDir, "Window Titles.txt")));

        var dataDir = Parts.TempDir();
        var contentDir = Path.Combine(dataDir, "content");
        Start(dataDir, contentDir);
        var lines = File.ReadAllLines(Path.Combine(contentDir, "Window Titles.txt"));
        Assert.NotEmpty(lines);
        // A newly created rules file holds only comment lines, so it matches nothing.
        Assert.All(lines, l => Assert.StartsWith("#", l));

        // An old ruleset left in the data folder is moved into the content folder and replaces the
        // rules file there.
        File.WriteAllText(Path.Combine(dataDir, "custom-title.ruleset.xml"), "old rules");
        Start(dataDir, contentDir);
        Assert.False(File.Exists(Path.Combine(dataDir, "custom-title.ruleset.xml")));
        Assert.Equal("old rules", File.ReadAllText(Path.Combine(contentDir, "Window Titles.txt")));

        static void Start(string dataDir, string contentDir)
        {
            var jumpList = new JumpListRecentFileRetriever();
            new CustomTitlePlugin(new GlobalAppSettings(dataDir), jumpList, new CustomTitleRetreiver(dataDir, contentDir, jumpList)).Dispose();
        }
    }

    [Fact]
    public void DocumentFromTheRulesReloadedOnEdit()
    {
        // The notepad rule takes the group from its first pattern ("a.txt") and the name from a
        // later one ("a"). Calc has a single pattern, used for both. Word shows the templates
        // "[$1]" and "$1 (doc)".
        UseRules("# comment\nnotepad\t^(.+) - Notepad$\t\t\t^(.+)\\.txt - Notepad$\ncalc\t^Calc: (.+)$\nword\t^(.+) - Word$\t\t\t^(.+) - Word$\t[$1]\t$1 (doc)\n");

        var notepad = Document("Notepad", 11, "a.txt - Notepad");
        Assert.Equal(("a.txt", "a"), (notepad.DocumentGroupName, notepad.DocumentName));
        var calc = Document("calc", 12, "Calc: sums");
        Assert.Equal(("sums", "sums"), (calc.DocumentGroupName, calc.DocumentName));
        var word = Document("word", 13, "x - Word");
        Assert.Equal(("[x]", "x (doc)"), (word.DocumentGroupName, word.DocumentName));
        Assert.Equal("p", Document("paint", 14, "p - Paint").DocumentName);
        // A title that no pattern matches, or a process that has no rule, gives null.
        Assert.Null(Document("notepad", 15, "Untitled"));
        Assert.Null(Document("excel", 16, "a.txt - Notepad"));

        // Rewriting the file must reload the rules. Now a single pattern gives "a" as the name.
        UseRules("notepad\t^(.+)\\.txt - Notepad$\n");
        Assert.Equal("a", Document("notepad", 17, "a.txt - Notepad").DocumentName);
    }

    [Fact]
    public void SameWindowAnswersFromTheCache()
    {
        UseRules("notepad\t^(.+) - Notepad$\n");

        var first = Document("notepad", 21, "a.txt - Notepad");
        // The same process id and title give back the cached instance. A different id builds a new
        // one.
        Assert.Same(first, Document("notepad", 21, "a.txt - Notepad"));
        Assert.NotSame(first, Document("notepad", 22, "a.txt - Notepad"));
    }

    [Fact]
    public void JumpListPathWhileTheSettingIsOnElseTheTitleNameCachedAfterTheRetries()
    {
        // \S+ stops at the first space, so every numbered title still yields "report.txt". Because
        // the titles differ, each one misses the cache.
        UseRules("notepad\t^(\\S+) - Notepad\n");
        var now = DateTime.UtcNow;
        var pid = Environment.ProcessId;
        // other.txt is the newest entry but does not match the name. Of the two report.txt paths,
        // /docs/new is newer than /docs/old, which is one minute older.
        WriteJumpList("a", ("/docs/old/report.txt", now.AddMinutes(-1)), ("/docs/new/report.txt", now), ("/docs/other.txt", now.AddMinutes(1)));
        // This entry was used one minute before the process started, so it must not be taken.
        WriteJumpList("b", ("/docs/before-start.txt", Process.GetCurrentProcess().StartTime.ToUniversalTime().AddMinutes(-1)));
        try
        {
            // While the setting is off, the name comes from the title rather than the jump list.
            Assert.Equal("report.txt", Document("notepad", pid, "report.txt - Notepad").DocumentName);
            Parts.Host.Settings.Set(Consts.IsCustomTitleEnabled, "true");
            Assert.Equal("/docs/new/report.txt", Document("notepad", pid, "report.txt - Notepad (1)").DocumentName);
            WriteJumpList("a", ("/docs/newer/report.txt", now.AddMinutes(2)));
            Assert.Equal("/docs/newer/report.txt", Document("notepad", pid, "report.txt - Notepad (2)").DocumentName);

            // There is no usable entry for before-start.txt. Each retry builds a new document
            // until the retries run out, and after that the cached one is returned, so documents 4
            // and 5 are the same object.
            var documents = Enumerable.Range(0, 6).Select(_ => Document("notepad", pid, "before-start.txt - Notepad")).ToArray();
            Assert.All(documents, d => Assert.Equal("before-start.txt", d.DocumentName));
            Assert.NotSame(documents[0], documents[1]);
            Assert.Same(documents[4], documents[5]);
        }
        finally
        {
            // The host is shared by all tests, so the setting is switched off again even if an
            // assertion fails.
            Parts.Host.Settings.Set(Consts.IsCustomTitleEnabled, "false");
        }

        Assert.Equal("report.txt", Document("notepad", pid, "report.txt - Notepad (3)").DocumentName);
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
        // The first retry check is false. At least one of the next five must report that the limit
        // is exceeded.
        Assert.False(cache.CheckJumpListFileRetryExceeded(true));
        Assert.Contains(true, Enumerable.Range(0, 5).Select(_ => cache.CheckJumpListFileRetryExceeded(true)).ToArray());

        // A new title on the same process clears both the cached document and the retry count.
        Assert.Null(cache.GetOrClearFromCache(new ApplicationInfo { ProcessId = 1, WindowTitle = "b" }));
        Assert.False(cache.CheckJumpListFileRetryExceeded(false));
        Assert.Null(cache.GetOrClearFromCache(a));
    }
}
