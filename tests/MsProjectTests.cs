using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Xunit;

namespace Tests;

public class MsProjectTests
{
    private static DocumentInfo Document(string processName) =>
        Assert.Single(Parts.Host.DocumentRetreivers, r => r.GetType().Name == "MsProjectRetriever")
            .GetDocument(new ApplicationInfo { ProcessName = processName, ProcessId = 4242, WindowTitle = "Plan.mpp - Project" });

    [Fact]
    public void ProjectThatCannotBeReachedAnswersNothingWithoutThrowing()
    {
        Assert.Null(Document("WINPROJ"));
        Assert.Null(Document("winproj"));
    }

    [Fact]
    public void OtherProcessAnswersNothing()
    {
        Assert.Null(Document("notepad"));
    }
}
