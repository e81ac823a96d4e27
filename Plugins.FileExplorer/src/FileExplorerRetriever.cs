using System.Collections;
using System.Runtime.InteropServices;

using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Shared.Logging;

using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.FileExplorer;

using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;

[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.NoCaching)]
public class FileExplorerRetriever : DocumentRetreiverBase
{
	protected override bool CheckForProcess(ApplicationInfo application)
	{
		return string.Equals(application.ProcessName, @"explorer", StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Finds the Shell window whose HWND equals the tracked window handle and returns its folder.
	/// Locations outside the file system return null. A new Shell.Application is created on each
	/// call and released in finally.
	/// </summary>
	protected override DocumentInfo GetDocumentInfo(ApplicationInfo application)
	{
		object shell = null;
		try
		{
			var shellType = Type.GetTypeFromProgID("Shell.Application");
			if (shellType == null)
				return null;
			shell = Activator.CreateInstance(shellType);
			foreach (var window in (IEnumerable)ReflectionDynamicWrapperExtension.AsDynamicWrapper(shell).Windows())
			{
				if (Convert.ToInt64(ReflectionDynamicWrapperExtension.AsDynamicWrapper(window).HWND) != application.WindowHandle.ToInt64())
					continue;
				var document = ReflectionDynamicWrapperExtension.AsDynamicWrapper(window).Document;
				var folder = ReflectionDynamicWrapperExtension.AsDynamicWrapper(document).Folder;
				var self = ReflectionDynamicWrapperExtension.AsDynamicWrapper(ReflectionDynamicWrapperExtension.AsDynamicWrapper(folder).Self);
				if (!(bool)self.IsFileSystem)
					return null;
				string path = self.Path;
				// For example, "C:\Work\Docs" gives group "C:\Work". A drive root gives a null
				// group, because GetDirectoryName returns null for it.
				return new DocumentInfo()
				{
					DocumentGroupName = System.IO.Path.GetDirectoryName(path),
					DocumentName = path,
					DocumentType = "Folder",
				};
			}
			return null;
		}
		catch (Exception e)
		{
			ApplicationLog.WriteError(e);
			return null;
		}
		finally
		{
			if (shell != null)
				Marshal.ReleaseComObject(shell);
		}
	}
}
