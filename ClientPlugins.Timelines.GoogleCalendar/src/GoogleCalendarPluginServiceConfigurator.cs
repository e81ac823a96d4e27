/*
 * Registers the plugin's services with the dependency container: a shared calendar service built
 * on the plugin's content directory, a shared importer, fetcher and day view loader, and a new
 * add-timeline view model on every resolution.
 */
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarPluginServiceConfigurator : IServiceConfigurator
{
    private readonly PluginContext pluginContext;

    public GoogleCalendarPluginServiceConfigurator(PluginContext pluginContext)
    {
        this.pluginContext = pluginContext;
    }

    public void ConfigureServices(IServiceCollection services)
    {
        // The service instance is created here, during configuration, rather than when first
        // resolved.
        services.AddSingleton(new GoogleCalendarService(pluginContext.ContentDir));
        services.AddSingleton<GoogleCalendarImporter>();
        services.AddSingleton<GoogleCalendarActivityFetcher>();
        services.AddSingleton<GoogleCalendarDayViewLoader>();
        services.AddTransient<AddGoogleCalendarTimelineViewModel>();
    }
}
