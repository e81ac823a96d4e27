// The start: loads every plug-in part through the host stand-in and answers typed commands, one a line.
using System.Globalization;
using System.Text.RegularExpressions;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

// PLUGINS_DATA_DIR overrides the data folder, which otherwise sits in the temp directory.
var dataDir = Environment.GetEnvironmentVariable("PLUGINS_DATA_DIR") ?? Path.Combine(Path.GetTempPath(), "plugins-example");
using var host = PluginHost.Load(AppContext.BaseDirectory, dataDir);

string line;
while ((line = Console.ReadLine()) != null)
{
    // A double-quoted phrase counts as one word without its quotes: document chrome 42 "My page"
    // gives document, chrome, 42 and My page. A pair of quotes with nothing between gives an empty
    // word.
    var words = Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToArray();
    if (words.Length == 0)
    {
        continue;
    }

    // Missing arguments or bad numbers throw here. The catch below prints them and the loop reads
    // the next line.
    try
    {
        switch (words[0])
        {
            case "quit":
                return;
            case "document":
                var application = new ApplicationInfo
                {
                    ProcessName = words[1],
                    ProcessId = int.Parse(words[2]),
                    WindowTitle = words[3],
                    ProductMajorPart = words.Length > 4 ? int.Parse(words[4]) : null,
                };
                // Every retriever is asked. Only those that return a document print a line.
                foreach (var retreiver in host.DocumentRetreivers)
                {
                    var document = retreiver.GetDocument(application);
                    if (document != null)
                    {
                        Console.WriteLine($"{retreiver.GetType().Name}: group={document.DocumentGroupName} name={document.DocumentName} type={document.DocumentType} title={document.Title}");
                    }
                }
                break;
            case "status":
                foreach (var provider in host.StatusProviders)
                {
                    // Window handle 0 is passed because no real window exists here.
                    var status = provider.GetApplicationStatus(new ActiveProcess { ProcessName = words[1], ProcessId = int.Parse(words[2]) }, 0);
                    Console.WriteLine($"{provider.GetType().Name}: {status?.ToString() ?? "none"}");
                }
                break;
            case "dayview":
                var timeline = host.Registry.Restore(words[1], File.ReadAllText(words[2]));
                var done = new TaskCompletionSource<(Dictionary<Timeline, DayViewLoadResult>, Exception)>();
                host.Registry.DayViewLoaders[words[1]].BeginLoad(new Dictionary<Timeline, object> { [timeline] = timeline.Timestamp },
                    DateTime.Parse(words[3], CultureInfo.InvariantCulture), DateTime.Parse(words[4], CultureInfo.InvariantCulture),
                    (result, error) => done.TrySetResult((result, error)));
                // Blocks until the loader calls back. If the callback never comes, this waits
                // forever.
                var (results, loadError) = done.Task.Result;
                if (loadError != null)
                {
                    Console.WriteLine("error: " + loadError.Message);
                }
                // A load error still prints whatever results came back, skipping null entries.
                Print(results?.Values.Where(r => r != null).SelectMany(r => r.Activities) ?? Enumerable.Empty<Activity>());
                break;
            case "activities":
                var fetched = host.Registry.Restore(words[1], File.ReadAllText(words[2]));
                Print(host.Registry.ActivityFetchers[words[1]].Enumerate(fetched, int.Parse(words[3]), int.Parse(words[4]),
                    words.Length > 5 ? words[5] : null, DefaultNodeBehavior.Collapsed));
                break;
            case "setting":
                host.Settings.Set(words[1], words[2]);
                Console.WriteLine($"{words[1]} = {words[2]}");
                break;
            default:
                Console.WriteLine("commands: document, status, dayview, activities, setting, quit");
                break;
        }
    }
    catch (Exception e)
    {
        // Task.Result wraps failures in AggregateException, so the inner message is shown when
        // there is one.
        Console.WriteLine("error: " + (e.InnerException ?? e).Message);
    }
}

static void Print(IEnumerable<Activity> activities)
{
    foreach (var activity in activities)
    {
        // Falls back to the names of all groups, joined by commas, when no single group is set.
        var group = activity.Group?.DisplayName ?? string.Join(",", activity.Groups.Select(g => g.Name));
        Console.WriteLine($"{activity.StartTime:yyyy-MM-dd HH:mm} - {activity.EndTime:yyyy-MM-dd HH:mm} {activity.DisplayName ?? activity.Name} [{group}]");
    }
}
