using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Xunit;

namespace Tests;

public class FileExplorerTests
{
    /// <summary>
    /// Single also checks that exactly one retriever of this type name is registered.
    /// </summary>
    private static DocumentInfo Document(string processName) =>
        Assert.Single(Parts.Host.DocumentRetreivers, r => r.GetType().Name == "FileExplorerRetriever")
            .GetDocument(new ApplicationInfo { ProcessName = processName, ProcessId = 4242, WindowTitle = "Documents", WindowHandle = 4242 });

    [Fact]
    public void ExplorerWindowWithoutAShellAnswersNothingWithoutThrowing()
    {
        Assert.Null(Document("explorer"));
        // The process name is matched ignoring case. Without an Explorer shell window, the
        // retriever returns null instead of throwing.
        Assert.Null(Document("EXPLORER"));
    }

    [Fact]
    public void OtherProcessAnswersNothing()
    {
        Assert.Null(Document("notepad"));
    }
}
