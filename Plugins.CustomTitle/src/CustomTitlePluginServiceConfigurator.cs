/*
 * Creates one instance of each retriever and registers them as singletons. The custom-title
 * retriever is built with the same jump-list instance that is registered. The same custom-title
 * object is then registered both as IDocumentRetreiver and under its own type, so both resolutions
 * share that one instance, and the plugin constructor receives these same objects.
 */
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.CustomTitle
{
    public class CustomTitlePluginServiceConfigurator : ManicTime.IServiceConfigurator
    {
        private readonly PluginContext _pluginContext;

        public CustomTitlePluginServiceConfigurator(PluginContext pluginContext)
        {
            _pluginContext = pluginContext;
        }

        public void ConfigureServices(IServiceCollection services)
        {
            var jumpListRecentFileRetriever = new JumpListRecentFileRetriever();

            services.AddSingleton(jumpListRecentFileRetriever);

            var customTitleRetreiver = new CustomTitleRetreiver(_pluginContext.AssemblyDir, _pluginContext.ContentDir, jumpListRecentFileRetriever);

            services.AddSingleton<ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking.IDocumentRetreiver>(customTitleRetreiver);

            services.AddSingleton(customTitleRetreiver);
        }
    }
}
