using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using JumpList.Automatic;

namespace Plugins.CustomTitle;

public class JumpListRecentFileRetriever
{
    /// <summary>
    /// Parsed jump-list files are kept per path and reparsed only when their write time changes.
    /// </summary>
    private readonly Dictionary<string, AutomaticDestinationWithTimestamp> automaticDestinations = new(StringComparer.OrdinalIgnoreCase);

    public bool IsEnabled { get; private set; }

    public void SetIsEnabled(bool isEnabled)
    {
        IsEnabled = isEnabled;
    }

    /// <summary>
    /// Returns the path of the newest entry whose file name equals documentGroupName, ignoring
    /// case, and that was modified no earlier than the process start. This keeps files from earlier
    /// runs out. The flag is false only when the process or the folder cannot be read. A null path
    /// with true means nothing matched.
    /// </summary>
    public (string, bool) GetRecentFilePathDocument(string documentGroupName, int processId)
    {
        DateTime processStartTime;
        string[] files;
        try
        {
            using var process = Process.GetProcessById(processId);
            processStartTime = process.StartTime.ToUniversalTime();

            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Recent", "AutomaticDestinations");
            files = Directory.GetFiles(folder, "*.automaticDestinations-ms");
        }
        catch (Exception)
        {
            return (null, false);
        }

        string recentFilePath = null;
        var recentFileTime = processStartTime;
        foreach (var file in files)
        {
            var automaticDestination = GetAutomaticDestination(file);
            if (automaticDestination == null)
            {
                continue;
            }

            foreach (var entry in automaticDestination.DestListEntries)
            {
                if (entry.LastModified >= recentFileTime && string.Equals(Path.GetFileName(entry.Path), documentGroupName, StringComparison.OrdinalIgnoreCase))
                {
                    recentFilePath = entry.Path;
                    recentFileTime = entry.LastModified;
                }
            }
        }

        return (recentFilePath, true);
    }

    /// <summary>
    /// Files that cannot be read or parsed return null and are skipped by the caller.
    /// </summary>
    private AutomaticDestination GetAutomaticDestination(string file)
    {
        try
        {
            var timestamp = File.GetLastWriteTimeUtc(file);
            if (!automaticDestinations.TryGetValue(file, out var cached) || cached.Timestamp != timestamp)
            {
                cached = new AutomaticDestinationWithTimestamp(new AutomaticDestination(file), timestamp);
                automaticDestinations[file] = cached;
            }

            return cached.AutomaticDestination;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
