/*
 * Reports the file open in a running Inventor process named InventorSE as a tracked document.
 * GetDocumentInfo attaches to the running COM application, reads the active document's full path
 * and returns it as the document, with its folder as the group. The COM reference is released
 * after each query, and the attribute turns off caching so every call asks Inventor again.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common.Win32.COM;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;

namespace Plugins.AutoDeskInventor
{
	[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.DoNotCache)]
	public class InventorRetriever : DocumentRetreiverBase
	{
		/// <summary>
		/// Compared after casting ErrorCode to uint, because COMException.ErrorCode is a signed
		/// int.
		/// </summary>
		private const uint ServerCallRetryLater = 0X8001010A;
		private readonly Dictionary<string, DocumentInfo> assemblyPathToDocumentInfo = new Dictionary<string, DocumentInfo>();
		protected override bool CheckForProcess(ApplicationInfo application)
		{
			// Case-insensitive comparison with no extension, so "inventorse" also matches.
			return string.Equals(application.ProcessName, @"InventorSE", StringComparison.OrdinalIgnoreCase);
		}

		protected override DocumentInfo GetDocumentInfo(ApplicationInfo application)
		{
			try
			{
				// Only the ServerCallRetryLater error is turned into a null result; any other
				// exception reaches the caller.
				return GetDocumentInfoFromINVENTOR();
			}
			catch (COMException e) when ((uint)e.ErrorCode == ServerCallRetryLater)
			{
				// Inventor is busy; no document this time.
				return null;
			}
		}

		private DocumentInfo GetDocumentInfoFromINVENTOR()
		{
			DocumentInfo retVal = null;
			dynamic oInv = null;

			try
			{
				oInv = MarshalEx.GetActiveObject("Inventor.Application");
				dynamic activeDocument = ReflectionDynamicWrapperExtension.Dynamic(oInv).ActiveDocument;
				dynamic fullFileName = ReflectionDynamicWrapperExtension.Dynamic(activeDocument).FullFileName;

				// A null or empty path returns no document, but the finally block still releases
				// oInv.
				if (string.IsNullOrEmpty(fullFileName))
				{
					return null;
				}

				// For example, C:\Parts\bracket.ipt gives the group C:\Parts and the full path as
				// the name.
				retVal = new DocumentInfo()
				{
					DocumentGroupName = System.IO.Path.GetDirectoryName(fullFileName),
					DocumentName = fullFileName,
					DocumentType = "CAD File(INV)",
				};
			}
			finally
			{
				// Release the COM reference to the running application
				if (oInv != null)
				{
					// oInv stays null if GetActiveObject threw, so there is nothing to release
					// then.
					Marshal.ReleaseComObject(oInv);
				}
			}

			return retVal;
		}
	}
}
