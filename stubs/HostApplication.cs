// Stand-in for the host CAD application's API: the application object, the add-in interface and
// the external service registry. The host itself is not rebuilt; this only lets the add-in run.
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.ApplicationServices
{
    public class ControlledApplication
    {
        /// <summary>
        /// Revit creates this object and hands it to OnStartup, and add-ins cannot construct it;
        /// here the journal name is whatever the caller passes in.
        /// </summary>
        public ControlledApplication(string journalFilename)
        {
            RecordingJournalFilename = journalFilename;
        }

        public string RecordingJournalFilename { get; }

        /// <summary>
        /// The stub appends the comment as a plain line to the named file, creating the file if it
        /// is absent, with the local time in front when timeStamp is set; Revit writes the comment
        /// into the journal of the running session.
        /// </summary>
        public void WriteJournalComment(string comment, bool timeStamp)
        {
            string stamp = timeStamp ? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") : "";
            File.AppendAllText(RecordingJournalFilename, stamp + comment + Environment.NewLine);
        }
    }
}

namespace Autodesk.Revit.DB
{
    public enum ExternalDBApplicationResult
    {
        Succeeded,
        Failed,
        Cancelled
    }

    public interface IExternalDBApplication
    {
        ExternalDBApplicationResult OnStartup(ApplicationServices.ControlledApplication application);
        ExternalDBApplicationResult OnShutdown(ApplicationServices.ControlledApplication application);
    }
}

namespace Autodesk.Revit.DB.ExternalService
{
    public class ExternalServiceId
    {
        public ExternalServiceId(Guid guid)
        {
            Guid = guid;
        }

        public Guid Guid { get; }
    }

    public static class ExternalServices
    {
        public static class BuiltInExternalServices
        {
            public static ExternalServiceId ExternalResourceService { get; } =
                new ExternalServiceId(new Guid("5F3BD8E2-8F6A-4C1D-9E0B-6A1C2D3E4F50"));
        }
    }

    public interface IExternalServer
    {
        Guid GetServerId();
        ExternalServiceId GetServiceId();
        string GetName();
        string GetVendorId();
        string GetDescription();
    }

    public class ExternalService
    {
        private readonly List<IExternalServer> m_servers = new List<IExternalServer>();

        /// <summary>
        /// The stub adds without any check, so a server added twice is listed twice by GetServers;
        /// Revit rejects a server whose id is already registered.
        /// </summary>
        public void AddServer(IExternalServer server)
        {
            m_servers.Add(server);
        }

        /// <summary>The servers added so far, in the order they were added (read by the host).</summary>
        public IList<IExternalServer> GetServers()
        {
            return m_servers.AsReadOnly();
        }
    }

    public static class ExternalServiceRegistry
    {
        private static readonly Dictionary<Guid, ExternalService> s_services = new Dictionary<Guid, ExternalService>();

        public static ExternalService GetService(ExternalServiceId serviceId)
        {
            ExternalService service;
            if (!s_services.TryGetValue(serviceId.Guid, out service))
            {
                service = new ExternalService();
                s_services[serviceId.Guid] = service;
            }
            return service;
        }
    }

    /// <summary>The members of a resource server that the host calls for links and loads.</summary>
    public interface IExternalResourceServer : IExternalServer
    {
        string GetShortName();
        string GetInformationLink();
        string GetIconPath();
        bool SupportsExternalResourceType(ExternalResourceType resourceType);
        void SetupBrowserData(ExternalResourceBrowserData browserData);
        bool IsResourceWellFormed(ExternalResourceReference extRef);
        bool AreSameResources(IDictionary<string, string> referenceInformation1, IDictionary<string, string> referenceInformation2);
        string GetInSessionPath(ExternalResourceReference err, string savedPath);
        void LoadResource(Guid loadRequestId, ExternalResourceType resourceType, ExternalResourceReference resourceReference,
            ExternalResourceLoadContext loadContext, ExternalResourceLoadContent content);
        ResourceVersionStatus GetResourceVersionStatus(ExternalResourceReference extRef);
        void GetTypeSpecificServerOperations(ExternalResourceServerExtensions extensions);
    }

    /// <summary>The members of a resource server that the host calls for local paths, batches and worksharing.</summary>
    public interface IExternalResourceServerInternal
    {
        bool SupportBatchLoad();
        void PreProcessResources(IList<ExternalResourceLoadData> loadData);
        bool CanHandleLocalPath(string fullPath, ExternalResourceType resourceType, bool isForFileOpen);
        ExternalResourceReference GetExternalResourceReferenceFromLocalPath(string fullPath, ExternalResourceType resourceType);
        string GetFullPathFromJournalPath(string journalPath);
        bool IsHiddenInUI();
        bool HasCustomServerNameForSessionPath();
        bool ResourceNeedsUpdateForWorksharing(ExternalResourceReference extRef);
        ExternalResourceReferenceUpdatedDataForWorksharing GetUpdatedResourceDataForWorksharing(ExternalResourceReference reference);
        string GetCacheRoot();
        bool RootBelongsToServer(string rootName);
    }
}
