using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Shared.Logging;

using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.MsProject;
using System.Runtime.InteropServices;

using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;

[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.Document)]
public class MsProjectRetriever : DocumentRetreiverBase
{
	/// <summary>
	/// HRESULT that a busy COM server returns when it rejects a call and asks the caller to retry
	/// later.
	/// </summary>
	private const uint RPC_E_SERVERCALL_RETRYLATER = 0x8001010Au;

	protected override bool CheckForProcess(ApplicationInfo application)
	{
		return string.Equals(application.ProcessName, @"WINPROJ", StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// The last document per window title, used only when Project reports it is busy.
	/// </summary>
	private readonly Dictionary<string, DocumentInfo> _cachedDocuments = new();

	protected override DocumentInfo GetDocumentInfo(ApplicationInfo application)
	{
		try
		{
			var document = GetActiveMsProject();
			if (document != null)
				_cachedDocuments[application.WindowTitle ?? string.Empty] = document;
			return document;
		}
		catch (Exception e) when ((e as COMException ?? e.InnerException as COMException)?.HResult == unchecked((int)RPC_E_SERVERCALL_RETRYLATER))
		{
			return _cachedDocuments.TryGetValue(application.WindowTitle ?? string.Empty, out var document) ? document : null;
		}
		catch (Exception e)
		{
			ApplicationLog.WriteError(e);
			return null;
		}
	}

	private DocumentInfo GetActiveMsProject()
	{
		dynamic microsoftProject = null;
		try
		{
			// Attaches to the running Project instance instead of starting one. The reference is
			// released in finally.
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
