/*
 * Raises Changed when one file at a given path is created, changed, deleted or renamed, or when a
 * folder rename makes that file appear at its expected folder. Start builds two FileSystemWatcher
 * instances: one on the file's folder filtered by file name, and one on the parent folder that
 * reacts only to renames. Stop disables, detaches and disposes both. Start calls Stop first, so
 * calling Start again replaces the watchers instead of adding more. A shared lock guards the
 * watcher fields in Start, Stop and the file event handler.
 */
using System;
using System.IO;
using Finkit.ManicTime.Shared.Logging;

namespace Plugins.CustomTitle;

public class CustomTitleFileWatcher
{
    public event EventHandler Changed;

    readonly object thisLock;

    FileSystemWatcher fileWatcher;
    FileSystemWatcher folderWatcher;

    readonly string wantedFileName;
    readonly string wantedFilePath;
    readonly string wantedFolderPath;
    readonly string wantedParentFolderPath;

    public CustomTitleFileWatcher(string path)
    {
        this.thisLock = new object();
        // The empty delegate lets OnChange invoke Changed without a null check, even when nothing
        // has subscribed.
        this.Changed = delegate { };

        this.wantedFilePath = path;
        this.wantedFileName = Path.GetFileName(path);
        this.wantedFolderPath = Path.GetDirectoryName(path);
        // For a path such as C:\a\b\title.txt, the folder is C:\a\b and the parent folder is C:\a.
        this.wantedParentFolderPath = Path.GetDirectoryName(this.wantedFolderPath);
    }

    public void Start()
    {
        lock (this.thisLock)
        {
            this.Stop();

            try
            {
                this.fileWatcher = new FileSystemWatcher(this.wantedFolderPath, this.wantedFileName);
                this.fileWatcher.IncludeSubdirectories = false;
                this.fileWatcher.Created += FileChanged;
                this.fileWatcher.Changed += FileChanged;
                this.fileWatcher.Deleted += FileChanged;
                this.fileWatcher.Renamed += FileChanged;
                this.fileWatcher.EnableRaisingEvents = true;

                this.folderWatcher = new FileSystemWatcher(this.wantedParentFolderPath);
                this.folderWatcher.IncludeSubdirectories = false;
                this.folderWatcher.Renamed += FolderRenamed;
                this.folderWatcher.EnableRaisingEvents = true;
            }
            catch (Exception e)
            {
                // Failures, such as a missing folder, are logged rather than thrown; a file
                // watcher created before the failure stays active until Stop.
                ApplicationLog.WriteError(e);
            }
        }
    }

    public void Stop()
    {
        lock (this.thisLock)
        {
            if (this.fileWatcher != null)
            {
                // Raising is switched off before the handlers are detached and the watcher is
                // disposed.
                this.fileWatcher.EnableRaisingEvents = false;

                this.fileWatcher.Created -= FileChanged;
                this.fileWatcher.Changed -= FileChanged;
                this.fileWatcher.Deleted -= FileChanged;
                this.fileWatcher.Renamed -= FileChanged;
                this.fileWatcher.Dispose();
                this.fileWatcher = null;
            }

            if (this.folderWatcher != null)
            {
                this.folderWatcher.EnableRaisingEvents = false;

                this.folderWatcher.Renamed -= FolderRenamed;
                this.folderWatcher.Dispose();
                this.folderWatcher = null;
            }
        }
    }

    void FileChanged(object sender, FileSystemEventArgs e)
    {
        lock (this.thisLock)
        {
            // An event already queued can still arrive after Stop; the null check drops it.
            if (this.fileWatcher == null)
                return;

            // The path is compared ignoring case, so only the wanted file triggers a change.
            if (string.Compare(e.FullPath, this.wantedFilePath, StringComparison.OrdinalIgnoreCase) == 0)
                this.OnChange();
        }
    }

    void FolderRenamed(object sender, RenamedEventArgs e)
    {
        // Runs without the lock. It fires when the wanted folder was renamed and the file exists
        // at its new location, or when another folder was renamed to the wanted folder and
        // contains the file.
        if ((string.Compare(e.OldFullPath, this.wantedFolderPath, StringComparison.OrdinalIgnoreCase) == 0 && File.Exists(Path.Combine(e.FullPath, this.wantedFileName))) ||
            (string.Compare(e.FullPath, this.wantedFolderPath, StringComparison.OrdinalIgnoreCase) == 0 && File.Exists(Path.Combine(e.FullPath, this.wantedFileName))) ||
            (string.Compare(e.OldFullPath, this.wantedFilePath, StringComparison.OrdinalIgnoreCase) == 0))
        {
            this.OnChange();
        }
    }

    void OnChange()
    {
        // Subscribers run synchronously on the watcher's event thread; when called from
        // FileChanged, they run while the lock is held.
        this.Changed(this, EventArgs.Empty);
    }
}
