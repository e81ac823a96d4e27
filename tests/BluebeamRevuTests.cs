using System.Text;
using Xunit;

namespace Tests;

public class BluebeamRevuTests
{
    private static readonly string LocalAppData = Parts.TempDir();

    private static void WriteCache(int version, params (string Directory, string FileName, DateTime LastWrite)[] records)
    {
        // On Unix, .NET takes LocalApplicationData from XDG_DATA_HOME, so the Revu cache folder
        // ends up under this test's temp directory.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", LocalAppData);
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), $@"Bluebeam Software\Revu\{version}");
        Directory.CreateDirectory(folder);
        using var writer = new BinaryWriter(File.Create(Path.Combine(folder, "MRUDocs.bin")), Encoding.UTF8);
        // This writes the MRUDocs.bin layout the retriever reads: a header, a record count, then
        // for each record its directory, file name and last-write ticks, followed by fields the
        // assertions never look at.
        writer.Write(1u);
        writer.Write(0L);
        writer.Write((uint)records.Length);
        foreach (var record in records)
        {
            writer.Write(0L);
            writer.Write(false);
            writer.Write(record.Directory);
            writer.Write(record.FileName);
            writer.Write(record.LastWrite.Ticks);
            writer.Write(1);
            writer.Write("category");
            writer.Write(" description ");
        }
    }

    [Fact]
    public void RevuWindowAnswersTheNewestRecordOfItsPdf()
    {
        // Two records hold Plan A.pdf. The one written on 1 June must win over the 1 January one
        // because it is newer.
        WriteCache(21, ("/old", "Plan A.pdf", new DateTime(2026, 1, 1)), ("/plans", "Plan A.pdf", new DateTime(2026, 6, 1)), ("/other", "Plan B.pdf", new DateTime(2026, 2, 1)));

        // The second title shows that any text in front of the file name is ignored.
        foreach (var title in new[] { "Plan A.pdf - Revu", "(50% of original size) - Plan A.pdf - Revu" })
        {
            var document = Assert.Single(Parts.Documents("Revu.exe", 7, title, 21));
            Assert.Equal("Plan A.pdf", document.DocumentGroupName);
            Assert.Equal(Path.Combine("/plans", "Plan A.pdf"), document.DocumentName);
            Assert.Equal("PDF", document.DocumentType);
        }
    }

    [Fact]
    public void NothingForUnlistedTitlesOtherProcessesOrAMissingCache()
    {
        WriteCache(22, ("/plans", "Plan A.pdf", new DateTime(2026, 6, 1)));

        Assert.Empty(Parts.Documents("Revu.exe", 7, "Plan C.pdf - Revu", 22));
        Assert.Empty(Parts.Documents("notepad.exe", 7, "Plan A.pdf - Revu", 22));
        // Version 99 has no cache folder, so the missing file gives no document instead of an
        // error.
        Assert.Empty(Parts.Documents("Revu.exe", 7, "Plan A.pdf - Revu", 99));
    }
}
