using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Xunit;

namespace Tests;

public class MsProjectTests
{
    private static (DocumentInfo Document, string Log) Document(string processName)
    {
        DocumentInfo document = null;
        // The retriever is picked by its type name, and Parts.Log captures whatever it logs while
        // the document is built.
        var log = Parts.Log(() => document = Assert.Single(Parts.Host.DocumentRetreivers, r => r.GetType().Name == "MsProjectRetriever")
            .GetDocument(new ApplicationInfo { ProcessName = processName, ProcessId = 4242, WindowTitle = "Plan.mpp - Project" }));
        return (document, log);
    }

    [Fact]
    public void ProjectThatCannotBeReachedAnswersNothingWithoutThrowing()
    {
        var (document, log) = Document("WINPROJ");
        Assert.Null(document);
        Assert.Contains("MSProject.Application", log);
        // A lowercase process name must also come back null rather than throw.
        Assert.Null(Document("winproj").Document);
    }

    [Fact]
    public void OtherProcessAnswersNothing()
    {
        // Any other process must yield no document and must log nothing at all.
        Assert.Equal((null, ""), Document("notepad"));
    }
}
