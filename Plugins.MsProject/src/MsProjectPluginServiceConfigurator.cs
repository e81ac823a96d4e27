namespace Plugins.MsProject;

using Microsoft.Extensions.DependencyInjection;

using ManicTime;

using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

public class MsProjectPluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        // One MsProjectRetriever instance serves every IDocumentRetreiver request for the
        // container's lifetime.
        services.AddSingleton<IDocumentRetreiver, MsProjectRetriever>();
    }
}
