// Stand-in of the host program's application tracking SDK: what the tracker hands a plug-in about
// the active application, and what it asks of it (the document, the private/public status).
using System;

namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    public class ApplicationInfo
    {
        public string ProcessName { get; set; }
        public int? ProcessId { get; set; }
        public string WindowTitle { get; set; }
        public IntPtr WindowHandle { get; set; }
    }

    public class DocumentInfo
    {
        public string Title { get; set; }
        public string DocumentType { get; set; }
        public string DocumentName { get; set; }
        public string DocumentGroupName { get; set; }

        public override string ToString()
        {
            return $"{DocumentType}: {DocumentName} (group {DocumentGroupName}, title {Title})";
        }
    }

    public interface IDocumentRetreiver
    {
        DocumentInfo GetDocument(ApplicationInfo application);
    }

    public class ActiveProcess
    {
        public string ProcessName { get; set; }
        public int? ProcessId { get; set; }
    }

    public enum ApplicationStatus
    {
        Unknown,
        Public,
        Private,
        ApplicationMode
    }

    public interface IApplicationStatusProvider
    {
        /// <summary>Null when the provider has no opinion on the process.</summary>
        ApplicationStatus? GetApplicationStatus(ActiveProcess process, IntPtr windowHandle);
    }
}

namespace ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking
{
    using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

    public enum DocumentCacheOption
    {
        DoNotCache,
        CacheUntillApplicationChanges
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DocumentRetreiverAttribute : Attribute
    {
        public DocumentCacheOption DocumentCacheOption { get; set; }
    }

    public abstract class DocumentRetreiverBase : IDocumentRetreiver
    {
        public DocumentInfo GetDocument(ApplicationInfo application)
        {
            return CheckForProcess(application) ? GetDocumentInfo(application) : null;
        }

        protected abstract bool CheckForProcess(ApplicationInfo application);

        protected abstract DocumentInfo GetDocumentInfo(ApplicationInfo application);
    }
}
