// Stand-in for the host program's plug-in interfaces and its part of loading plug-ins.
using System.IO;
using System.Reflection;
using ManicTime;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Text;
using Finkit.ManicTime.Shared.AppSettings;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace ManicTime
{
    public interface IServiceConfigurator
    {
        void ConfigureServices(IServiceCollection services);
    }
}

namespace Finkit.ManicTime.Shared.Plugins
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
    }
}

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    public class PluginSpec
    {
        public PluginSpec(string name) => Name = name;

        public string Name { get; }
    }

    public class PluginContext
    {
        public PluginContext(PluginSpec spec, string assemblyDir, string contentDir)
        {
            Spec = spec;
            AssemblyDir = assemblyDir;
            ContentDir = contentDir;
        }

        public PluginSpec Spec { get; }
        public string AssemblyDir { get; }
        public string ContentDir { get; }
    }

    /// <summary>
    /// Loads the plug-in assemblies of a folder (ClientPlugins.*.dll, Plugins.*.dll) into one service collection
    /// beside the host's own services, then creates every [Plugin] class and keeps it until disposed.
    /// </summary>
    public sealed class PluginHost : IDisposable
    {
        private readonly ServiceProvider provider;
        private readonly List<object> plugins = new();

        public IServiceProvider Services => provider;
        public GlobalAppSettings Settings { get; }
        public TimelineRegistry Registry { get; }

        private PluginHost(string pluginDir, string dataDir)
        {
            Settings = new GlobalAppSettings(dataDir);
            Registry = new TimelineRegistry();
            var services = new ServiceCollection();
            services.AddSingleton(Settings);
            services.AddSingleton<IPE>(new AppSettingsWriter());
            services.AddSingleton(Registry);
            services.AddSingleton<ITimelineTypeRegistry>(Registry);
            services.AddSingleton<ISourceTypeRegistry>(Registry);
            services.AddSingleton<ITimelineFactory>(Registry);
            services.AddSingleton<ITimelineEntityFactory>(Registry);
            services.AddSingleton<ITranslator, KeyTranslator>();
            services.AddSingleton<TimelinesMessageClient>();

            var parts = Directory.GetFiles(pluginDir, "*.dll")
                .Where(f => Path.GetFileName(f).StartsWith("Plugins.") || Path.GetFileName(f).StartsWith("ClientPlugins."))
                .OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => Assembly.LoadFrom(f))
                .Select(a => (Assembly: a, Context: new PluginContext(new PluginSpec(a.GetName().Name), Path.GetDirectoryName(a.Location),
                    Path.Combine(dataDir, "Plugins", a.GetName().Name))))
                .ToList();

            foreach (var part in parts)
            {
                Directory.CreateDirectory(part.Context.ContentDir);
                foreach (var type in LoadableTypes(part.Assembly).Where(t => typeof(IServiceConfigurator).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    ((IServiceConfigurator)Create(type, null, part.Context)).ConfigureServices(services);
                }
            }

            provider = services.BuildServiceProvider();
            foreach (var part in parts)
            {
                foreach (var type in LoadableTypes(part.Assembly).Where(t => t.GetCustomAttribute<PluginAttribute>() != null))
                {
                    plugins.Add(Create(type, provider, part.Context));
                }
            }
        }

        public static PluginHost Load(string pluginDir, string dataDir) => new(pluginDir, dataDir);

        public IEnumerable<IDocumentRetreiver> DocumentRetreivers => provider.GetServices<IDocumentRetreiver>()
            .OrderBy(r => r.GetType().GetCustomAttribute<DocumentRetreiverAttribute>()?.CallOrder ?? 0);

        public IEnumerable<IApplicationStatusProvider> StatusProviders => provider.GetServices<IApplicationStatusProvider>();

        private static object Create(Type type, IServiceProvider services, PluginContext context)
        {
            var constructor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
            var arguments = constructor.GetParameters().Select(p => p.ParameterType == typeof(PluginContext) ? context
                : p.ParameterType.IsGenericType && p.ParameterType.GetGenericTypeDefinition() == typeof(Func<>)
                    ? typeof(PluginHost).GetMethod(nameof(Factory), BindingFlags.NonPublic | BindingFlags.Static)
                        .MakeGenericMethod(p.ParameterType.GetGenericArguments()[0]).Invoke(null, new object[] { services })
                    : services.GetRequiredService(p.ParameterType)).ToArray();
            return constructor.Invoke(arguments);
        }

        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null);
            }
        }

        private static Func<T> Factory<T>(IServiceProvider services) => () => services.GetRequiredService<T>();

        public void Dispose()
        {
            foreach (var plugin in plugins.OfType<IDisposable>())
            {
                plugin.Dispose();
            }

            provider.Dispose();
        }
    }
}
