using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Xunit;

namespace Tests;

public class SocketTests
{
    /// <summary>
    /// One connection is shared by all tests. Touching Parts.Host first brings up the host so the
    /// listener on port 19935 exists before connecting.
    /// </summary>
    private static readonly Lazy<ClientWebSocket> socket = new(() =>
    {
        _ = Parts.Host;
        var client = new ClientWebSocket();
        client.ConnectAsync(new Uri("ws://127.0.0.1:19935/"), CancellationToken.None).Wait();
        return client;
    });

    /// <summary>
    /// Each message goes as one complete JSON text frame.
    /// </summary>
    private static void Send(object message) =>
        socket.Value.SendAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(message)), WebSocketMessageType.Text, true, CancellationToken.None).Wait();

    /// <summary>
    /// Messages are handled asynchronously, so reads retry every 20 ms for up to 5 s. The last
    /// value is returned even if it never arrived, so the assertion reports the failure.
    /// </summary>
    private static T Poll<T>(Func<T> read, Func<T, bool> arrived)
    {
        var until = DateTime.UtcNow.AddSeconds(5);
        var value = read();
        while (!arrived(value) && DateTime.UtcNow < until)
        {
            Thread.Sleep(20);
            value = read();
        }
        return value;
    }

    private static DocumentInfo Document(string processName, int processId) =>
        Poll(() => Parts.Documents(processName, processId, "title"), d => d.Length > 0).SingleOrDefault();

    private static ApplicationStatus? Status(string processName, int processId) =>
        Parts.Host.StatusProviders.Select(p => p.GetApplicationStatus(new ActiveProcess { ProcessName = processName, ProcessId = processId }, 0)).FirstOrDefault(s => s != null);

    private static void AssertDocument(DocumentInfo document, string name, string group, string type)
    {
        Assert.NotNull(document);
        Assert.Equal((name, group, type), (document.DocumentName, document.DocumentGroupName, document.DocumentType));
    }

    [Fact]
    public void PlainPageIsNamedByItsUrlAndGroupedByItsHost()
    {
        // Every test uses its own process ids so that messages on the shared socket don't mix.
        Send(new { ProcessName = "chrome", ProcessId = 801, Title = "Page", Url = "https://example.com/a?b=1" });

        var document = Document("chrome", 801);
        AssertDocument(document, "https://example.com/a?b=1", "example.com", "website");
        Assert.Equal("Page", document.Title);
    }

    [Fact]
    public void GivenDocumentTypeUsesItsNameAndGroupElseTheDocumentAndHost()
    {
        Send(new { ProcessName = "chrome", ProcessId = 802, Url = "https://mail.example.com/", DocumentType = "mail", DocumentName = "Inbox", DocumentGroup = "Work" });
        // Without a DocumentName, the group comes from Document: its host for a website, its file
        // name for an application window.
        Send(new { ProcessName = "chrome", ProcessId = 803, Url = "https://example.com/", DocumentType = "website", Document = "https://docs.example.org/x" });
        Send(new { ProcessName = "chrome", ProcessId = 804, Url = "https://example.com/", DocumentType = "applicationwindow", Document = "/opt/editor/editor.exe" });

        AssertDocument(Document("chrome", 802), "Inbox", "Work", "mail");
        AssertDocument(Document("chrome", 803), "https://docs.example.org/x", "docs.example.org", "website");
        AssertDocument(Document("chrome", 804), "/opt/editor/editor.exe", "editor.exe", "applicationwindow");
    }

    [Fact]
    public void UnparsableUrlGivesNoDocument()
    {
        Send(new { ProcessName = "chrome", ProcessId = 805, Url = "not a url", IsPrivate = false });

        // Status is polled first as proof the message was handled, so the empty document list that
        // follows is meaningful.
        Assert.Equal(ApplicationStatus.Public, Poll(() => Status("chrome", 805), s => s != null));
        Assert.Empty(Parts.Documents("chrome", 805, "title"));
    }

    [Fact]
    public void MessageWithoutProcessIdAnswersOtherChromiumBrowsersByName()
    {
        // With no ProcessId, the document is given to another Chromium browser's process under any
        // id, and the capitalised name still matches.
        Send(new { ProcessName = "Chrome", Url = "https://example.net/" });

        AssertDocument(Document("msedge", 806), "https://example.net/", "example.net", "website");
    }

    [Fact]
    public void StatusIsPrivateOrPublicFromTheMessageAndNothingWithoutOne()
    {
        Send(new { ProcessName = "chrome", ProcessId = 807, Url = "https://example.com/", IsPrivate = true });
        Send(new { ProcessName = "chrome", ProcessId = 808, Url = "https://example.com/", IsPrivate = false });

        Assert.Equal(ApplicationStatus.Private, Poll(() => Status("chrome", 807), s => s != null));
        Assert.Equal(ApplicationStatus.Public, Poll(() => Status("chrome", 808), s => s != null));
        // Nothing was sent for firefox, so no provider answers and there is nothing to poll.
        Assert.Null(Status("firefox", 809));
    }
}
