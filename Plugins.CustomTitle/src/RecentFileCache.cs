using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle;

/// <summary>
/// Holds one result for the last process id and title pair. It also counts jump-list misses and
/// resets the count when the pair changes.
/// </summary>
public class RecentFileCache
{
    private const int MaxJumpListFileRetries = 3;

    private int? processId;
    private string windowTitle;
    private DocumentInfo document;
    private int jumpListFileRetries;

    public DocumentInfo GetOrClearFromCache(ApplicationInfo application)
    {
        if (application.ProcessId == processId && application.WindowTitle == windowTitle)
        {
            return document;
        }

        processId = application.ProcessId;
        windowTitle = application.WindowTitle;
        document = null;
        jumpListFileRetries = 0;
        return null;
    }

    public void Cache(ApplicationInfo application, DocumentInfo documentInfo)
    {
        processId = application.ProcessId;
        windowTitle = application.WindowTitle;
        document = documentInfo;
    }

    public bool CheckJumpListFileRetryExceeded(bool increment)
    {
        if (increment)
        {
            jumpListFileRetries++;
        }

        // With MaxJumpListFileRetries at 3, this first returns true on the fourth counted miss.
        return jumpListFileRetries > MaxJumpListFileRetries;
    }
}
