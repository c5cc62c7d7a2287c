using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Reflection;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Finkit.ManicTime.Shared.Logging;

namespace Plugins.Acrobat
{
    [DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.CacheUntillApplicationChanges)]
    public class AcrobatRetreiver : DocumentRetreiverBase
    {
        private bool _cachedDocumentIsNull;
        private string _cachedWindowTitle;
        private DocumentInfo _cachedDocumentInfo;

        protected override bool CheckForProcess(ApplicationInfo application)
        {
            return string.Equals(application.ProcessName,
                @"Acrobat",
                StringComparison.OrdinalIgnoreCase);
        }

        protected override DocumentInfo GetDocumentInfo(ApplicationInfo application)
        {
            if (_cachedDocumentIsNull)
                return null;

            if (_cachedWindowTitle != application.WindowTitle)
            {
                _cachedDocumentInfo = GetDocumentInfoOfAcrobat();
                _cachedWindowTitle = application.WindowTitle;
            }

            return _cachedDocumentInfo;
        }

        private DocumentInfo GetDocumentInfoOfAcrobat()
        {
            object comAcroAppInstance = null;
            object comAcAVDoc = null;
            object comAcPDDoc = null;
            object comJSObject = null;
            object documentPath = null;

            try
            {
                comAcroAppInstance = Activator.CreateInstance(Type.GetTypeFromProgID(@"AcroExch.App"));
                comAcAVDoc = InvokeOnCOMObject(comAcroAppInstance, @"GetActiveDoc", BindingFlags.InvokeMethod, null);
                comAcPDDoc = InvokeOnCOMObject(comAcAVDoc, @"GetPDDoc", BindingFlags.InvokeMethod);
                comJSObject = InvokeOnCOMObject(comAcPDDoc, @"GetJSObject", BindingFlags.InvokeMethod);
                documentPath = InvokeOnCOMObject(comJSObject, @"DocumentPathProperty", BindingFlags.GetProperty);
                if (documentPath != null)
                {
                    var uriPathString = documentPath.ToString();
                    if (uriPathString.StartsWith(@"/"))
                    {
                        // "/D/Docs/a.pdf" is on drive D:, "/server/share/a.pdf" on the share \\server\share.
                        uriPathString = uriPathString.IndexOf('/', 1) == 2
                            ? uriPathString.Substring(1, 1) + ":" + uriPathString.Substring(2)
                            : "/" + uriPathString;
                        uriPathString = uriPathString.Replace('/', '\\');
                        return new DocumentInfo
                        {
                            DocumentGroupName = Path.GetFileName(uriPathString),
                            DocumentName = uriPathString,
                            DocumentType = "Acrobat"
                        };
                    }
                }
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
                _cachedDocumentIsNull = true;
            }
            finally
            {
                if (comJSObject != null)
                    Marshal.ReleaseComObject(comJSObject);
                if (comAcPDDoc != null)
                    Marshal.ReleaseComObject(comAcPDDoc);
                if (comAcAVDoc != null)
                    Marshal.ReleaseComObject(comAcAVDoc);
                if (comAcroAppInstance != null)
                    Marshal.ReleaseComObject(comAcroAppInstance);
            }

            return null;
        }

        private static object InvokeOnCOMObject(object comObject, string methodName, BindingFlags flags,
            params object[] args)
        {
            return comObject.GetType().InvokeMember(methodName, flags, null, comObject, args);
        }
    }
}
