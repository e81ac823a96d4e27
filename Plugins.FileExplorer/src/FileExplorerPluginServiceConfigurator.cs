/*
 * Registers FileExplorerRetriever as the IDocumentRetreiver implementation when the plugin
 * configures its services.
 */
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.FileExplorer;

public class FileExplorerPluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        // As a singleton, one instance serves every resolution of IDocumentRetreiver from this
        // container.
        services.AddSingleton<IDocumentRetreiver, FileExplorerRetriever>();
    }
}
