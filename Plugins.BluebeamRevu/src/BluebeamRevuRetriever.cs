/*
 * Resolves the PDF open in a Bluebeam Revu window to its full path by matching the window title
 * against the application's own recent-documents cache file. CheckForProcess picks Revu processes,
 * then GetDocumentInfo strips the title down to a bare file name. It reloads the cache for the
 * product major version only when the file's write time changes, and looks the name up there.
 * Parsed caches and their timestamps are kept per version in two dictionaries owned by this
 * instance.
 */
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Finkit.ManicTime.Shared.Logging;
using System.IO;
using System.Text;

namespace Plugins.BluebeamRevu;

[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.BetweenApplicationChanges)]
public class BluebeamRevuRetriever : DocumentRetreiverBase
{
    protected override bool CheckForProcess(ApplicationInfo application)
    {
        string? name = application.ProcessName;
        if (name == null)
        {
            return false;
        }

        // The comparison ignores case, so "REVU.EXE" also matches.
        return name.IsAnyOfIgnoringCase(new[]
        {
            "Revu.exe",
            "Bluebeam Revu.exe",
        });
    }

    protected override DocumentInfo? GetDocumentInfo(ApplicationInfo application)
    {
        // The major version selects which cache folder to read, so without it no lookup is
        // possible.
        if (application.ProductMajorPart == null) return null;
        try
        {
            string? windowTitle = RemoveAppNameFromTitle(application.WindowTitle);
            if (windowTitle == null) return null;
            EnsurePdfCacheInitialized(application.ProductMajorPart.Value);
            // Trailing asterisks are stripped before the lookup, so the title "Plan*.pdf - Revu"
            // yields "Plan*" and looks up the key "Plan".
            DocumentRecord? file = bluebeamPdfPaths
                .GetValueOrDefault(application.ProductMajorPart.Value)
                ?.GetValueOrDefault(windowTitle.TrimEnd('*'));
            if (file == null)
            {
                ApplicationLog.WriteInfo($"unable to find the pdf '{windowTitle}' in Bluebeam Document cache");
                return null;
            }

            return ConvertToDocumentInfo(file);
        }
        catch (Exception e)
        {
            ApplicationLog.WriteError(e);
            return null;
        }
    }

    /// <summary>
    /// Both dictionaries are keyed by product major version; the timestamp is the cache file's
    /// LastWriteTimeUtc at its last parse.
    /// </summary>
    private readonly Dictionary<int, DateTime> lastProcessedTimeStamp = new();
    private readonly Dictionary<int, IReadOnlyDictionary<string, DocumentRecord>> bluebeamPdfPaths = new();

    private static string? RemoveAppNameFromTitle(string? windowTitle)
    {
        if (string.IsNullOrEmpty(windowTitle))
        {
            return null;
        }

        // The zoom-prefixed form is tried first, so "(50% of original size) - Plan.pdf - Revu"
        // gives "Plan" and "Plan.pdf - Revu" gives "Plan" through the second pattern.
        return ExtractPdfNameFromWindowTitle(@"^\(\d+% of original size\) - (.*)\.pdf - Revu") ??
               ExtractPdfNameFromWindowTitle(@"^(.*)\.pdf - Revu");

        string? ExtractPdfNameFromWindowTitle(string pattern)
        {
            Match match;
            try
            {
                match = Regex.Match(windowTitle, pattern);
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
                return null;
            }

            if (!match.Success && match.Groups.Count < 2)
            {
                return null;
            }

            // Group 0 is the whole match, so the first capture group is taken and trimmed.
            return match.Groups
                .Cast<Group>()
                .Skip(1)
                .Select(group => group.ToString().Trim())
                .FirstOrDefault();
        }
    }

    private void EnsurePdfCacheInitialized(int version)
    {
        FileInfo fileInfo = new(GetCacheFilePath(version));
        // A missing file stores an empty map once per version, so the error is logged only once.
        // Lookups then find nothing until the file appears and its write time differs from the
        // stored default.
        if (!fileInfo.Exists)
        {
            if (!bluebeamPdfPaths.ContainsKey(version))
            {
                ApplicationLog.WriteError($"Bluebeam Document Cache file '{fileInfo.FullName}' does not exist.");
                bluebeamPdfPaths.Add(version, ReadOnlyDictionary<string, DocumentRecord>.Empty);
            }

            return;
        }

        // A null entry, left by a failed read, forces another read on the next call even if the
        // file is unchanged.
        if (bluebeamPdfPaths.GetValueOrDefault(version) == null ||
            fileInfo.LastWriteTimeUtc != lastProcessedTimeStamp.GetValueOrDefault(version))
        {
            // Records are keyed by file name without extension, and duplicates keep the newest
            // one. For example, "Plan.pdf" written in 2023 in one folder and "Plan.pdf" written in
            // 2024 in another resolve to the 2024 record.
            bluebeamPdfPaths[version] = ReadCacheFile(fileInfo)
                ?.Select(file => new { key = Path.GetFileNameWithoutExtension(file.FileName), value = file })
                .GroupBy(x => x.key)
                .Select(g => g.OrderByDescending(x => x.value.LastWriteTimeUtc).First())
                .ToDictionary(x => x.key, x => x.value);

            lastProcessedTimeStamp[version] = fileInfo.LastWriteTimeUtc;
        }
    }

    private DocumentRecord[]? ReadCacheFile(FileInfo fileInfo)
    {
        try
        {
            using FileStream fileStream = fileInfo.OpenRead();
            using BinaryReader reader = new(fileStream, Encoding.UTF8);
            // ReadString on this reader expects length-prefixed UTF-8 strings, and a truncated or
            // malformed file throws here and is logged below.
            return RecordReader.ReadRecords(reader);
        }
        catch (Exception e)
        {
            ApplicationLog.WriteError($"Retrieving Bluebeam Pdf Document '{fileInfo.FullName}' failed with exception", e);
            return null;
        }
    }

    private DocumentInfo ConvertToDocumentInfo(DocumentRecord item)
    {
        return new DocumentInfo
        {
            DocumentGroupName = item.FileName,
            DocumentName = Path.Combine(item.Directory, item.FileName),
            DocumentType = "PDF",
        };
    }

    /// <summary>
    /// We Are assuming that all versions of Bluebeam reside at %LOCALAPPDATA%\Bluebeam Software\Revu\{20|21|22|23|24}
    /// </summary>
    /// <param name="version">The integer value of the Assemblies' Product Major Part</param>
    private string GetCacheFilePath(int version)
    {
        // For version 21 this yields %LOCALAPPDATA%\Bluebeam Software\Revu\21\MRUDocs.bin.
        string localAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(Path.Combine(localAppDataPath, $@"Bluebeam Software\Revu\{version}"), @"MRUDocs.bin");
    }
}
