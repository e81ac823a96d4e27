using Finkit.ManicTime.Common.Win32.COM;

using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.MsProject;
using System.Runtime.InteropServices;

using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;

[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.Document)]
public class MsProjectRetriever : DocumentRetreiverBase
{
	private const uint RPC_E_SERVERCALL_RETRYLATER = 0x8001010Au;

	protected override bool CheckForProcess(ApplicationInfo application)
	{
		return string.Equals(application.ProcessName, @"WINPROJ", StringComparison.OrdinalIgnoreCase);
	}

	private readonly Dictionary<string, DocumentInfo> _cachedDocuments = new();

	private DocumentInfo GetActiveMsProject()
	{
		dynamic microsoftProject = null;
		try
		{
			microsoftProject = MarshalEx.GetActiveObject("MSProject.Application");
			var currentProject = ReflectionDynamicWrapperExtension.AsDynamicWrapper(microsoftProject).ActiveProject;
			var fullName = ReflectionDynamicWrapperExtension.AsDynamicWrapper(currentProject).FullName;
			if (string.IsNullOrEmpty(fullName))
				return null;
			return new DocumentInfo()
			{
				DocumentGroupName = System.IO.Path.GetDirectoryName(fullName),
				DocumentName = fullName,
				DocumentType = "Microsoft Project",
			};
		}
		finally
		{
			if(microsoftProject != null)
				Marshal.ReleaseComObject(microsoftProject);
		}
	}
}
