// Stand-in for the host application's SDK: the document-tracking types that document plug-ins use.
using System;

namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    /// <summary>The active window as the host sees it.</summary>
    public class ApplicationInfo
    {
        public string ProcessName { get; set; }
        public int? ProcessId { get; set; }
        public string WindowTitle { get; set; }
        public int? ProductMajorPart { get; set; }
    }

    /// <summary>A retriever's answer; the host keeps it only with a non-empty group name.</summary>
    public class DocumentInfo
    {
        public const string TypeUrl = "url";
        public const string TypeFile = "file";
        public const string TypeDomain = "domain";

        public string DocumentGroupName { get; set; }
        public string DocumentName { get; set; }
        public string DocumentType { get; set; }
        public string Title { get; set; }
    }

    public interface IDocumentRetreiver
    {
        DocumentInfo GetDocument(ApplicationInfo application);
    }
}

namespace ManicTime.Client.Tracker
{
    public enum DocumentCacheOption
    {
        None,
        GlobalStatic,
    }

    /// <summary>How the host calls a retriever: lowest CallOrder first, answers cached as DocumentCacheOption says.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DocumentRetreiverAttribute : Attribute
    {
        public DocumentCacheOption DocumentCacheOption { get; set; }
        public int CallOrder { get; set; } = 100;
    }
}

namespace ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking
{
    using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

    /// <summary>Answers only for the processes that CheckForProcess accepts.</summary>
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

namespace ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking
{
    public enum ApplicationStatus
    {
        Normal,
        Private,
    }

    public enum ApplicationStatusPriority
    {
        BeforeNormal,
        Normal,
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ApplicationStatusProviderAttribute : Attribute
    {
        public ApplicationStatusPriority ApplicationStatusPriority { get; set; } = ApplicationStatusPriority.Normal;
    }

    public class ActiveProcess
    {
        public string ProcessName { get; set; }
        public int? ProcessId { get; set; }
    }

    public interface IApplicationStatusProvider
    {
        ApplicationStatus? GetApplicationStatus(ActiveProcess process, nint windowHandle);
    }
}
