/*
 * Links browser document data held by DocumentSocketServer to the tracker. The configurator
 * registers a document retriever and a privacy status provider, and both look up the server's
 * static caches by process id, then by process name. The retriever must exist first, since its
 * constructor builds those caches.
 */
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.Socket
{

    public class SocketDocumentRetreiver : IDocumentRetreiver
    {
        DocumentSocketServer mainServer;

        public SocketDocumentRetreiver()
        {
            // Building the server creates the static caches, with three-minute entries, and starts
            // its five-second timer.
            mainServer = new DocumentSocketServer();
        }


        public DocumentInfo GetDocument(ApplicationInfo application)
        {

            return DocumentSocketServer.GetDocument(application.ProcessName, application.ProcessId);
        }
    }

    public class SocketPluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            // Built eagerly here, so the server starts when services are configured.
            services.AddSingleton<IDocumentRetreiver>(new SocketDocumentRetreiver());
            services.AddSingleton<IApplicationStatusProvider, SocketStatusProvider>();
        }
    }

    [ApplicationStatusProvider(ApplicationStatusPriority = ApplicationStatusPriority.Normal)]
    public class SocketStatusProvider : IApplicationStatusProvider
    {
        public ApplicationStatus? GetApplicationStatus(ActiveProcess process, nint windowHandle)
        {
            var isPrivate = DocumentSocketServer.IsPrivate(process.ProcessName, process.ProcessId);
            // Null means no cached message for this process, so no status is given.
            if (isPrivate != null)
            {
                return isPrivate == true ? ApplicationStatus.Private : ApplicationStatus.Public;
            }

            return null;
        }
    }
}
