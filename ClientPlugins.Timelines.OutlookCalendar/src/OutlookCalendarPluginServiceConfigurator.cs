/*
 * Registers the plugin's services with the dependency container. The wizard view model is
 * transient, so each resolution gets a new one.
 */
using Microsoft.Extensions.DependencyInjection;
using ManicTime;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarPluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddTransient<AddOutlookCalendarSourceTimelineViewModel>();
            // The loader and the fetcher are singletons, so one instance of each is shared by
            // every resolution and registration.
            services.AddSingleton<OutlookCalendarDayViewLoader>();
            services.AddSingleton<OutlookCalendarActivityFetcher>();
        }
    }
}
