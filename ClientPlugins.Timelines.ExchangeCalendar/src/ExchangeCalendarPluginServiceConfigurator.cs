/*
 * Registers the plugin's authentication, calendar, data-access and wizard types with the host's
 * dependency injection container, so the host can build them and their dependencies.
 */
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using ManicTime;
using ManicTime.Office365Calendar;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarPluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddSingleton<Office365Authentication>();
            services.AddSingleton<Office365CalendarService>();
            // The wizard view model is transient, so each resolution gets a new instance. Every
            // other registration is a singleton shared by all consumers of the container.
            services.AddTransient<AddExchangeCalendarSourceTimelineViewModel>();
            services.AddSingleton<ExchangeCalendarDayViewLoader>();
            services.AddSingleton<Office365Credentials>();
            services.AddSingleton<DataAccessApi>();
            services.AddSingleton<ExchangeCalendarActivityFetcher>();
        }
    }
}
