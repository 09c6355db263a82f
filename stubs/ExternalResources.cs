// Stand-in for the host CAD application's API: external resource types, references, load data and
// contents, keynote and classification tables, worksharing failures, link callbacks and debug switches.
// The host itself is not rebuilt; this only lets the add-in run.
using System;
using System.Collections.Generic;
using System.IO;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Resource types here are bare objects, told apart only by reference; in Revit,
    /// ExternalResourceType is a GuidEnum that carries a Guid.
    /// </summary>
    public class ExternalResourceType
    {
        internal ExternalResourceType()
        {
        }
    }

    public static class ExternalResourceTypes
    {
        public static class BuiltInExternalResourceTypes
        {
            public static ExternalResourceType CADLink { get; } = new ExternalResourceType();
            public static ExternalResourceType IFCLink { get; } = new ExternalResourceType();
            public static ExternalResourceType DWFMarkup { get; } = new ExternalResourceType();
            public static ExternalResourceType RevitLink { get; } = new ExternalResourceType();
            public static ExternalResourceType PointCloud { get; } = new ExternalResourceType();
            public static ExternalResourceType KeynoteTable { get; } = new ExternalResourceType();
            public static ExternalResourceType AssemblyCodeTable { get; } = new ExternalResourceType();
            public static ExternalResourceType DecalMap { get; } = new ExternalResourceType();
            public static ExternalResourceType DecalBumpMap { get; } = new ExternalResourceType();
            public static ExternalResourceType DecalCutOut { get; } = new ExternalResourceType();
        }
    }

    public static class ExternalResourceUtils
    {
        public static bool IsTypeVisiableIfSouceNotFound(ExternalResourceType resourceType)
        {
            return resourceType != ExternalResourceTypes.BuiltInExternalResourceTypes.DecalMap
                && resourceType != ExternalResourceTypes.BuiltInExternalResourceTypes.DecalBumpMap
                && resourceType != ExternalResourceTypes.BuiltInExternalResourceTypes.DecalCutOut;
        }
    }

    public class ExternalResourceReference
    {
        private readonly Dictionary<string, string> m_referenceInformation;

        public ExternalResourceReference(Guid serverId, IDictionary<string, string> referenceInformation, string version, string inSessionPath)
        {
            ServerId = serverId;
            m_referenceInformation = new Dictionary<string, string>(referenceInformation);
            Version = version;
            InSessionPath = inSessionPath;
        }

        public Guid ServerId { get; }
        public string Version { get; set; }
        public string InSessionPath { get; set; }

        public IDictionary<string, string> GetReferenceInformation()
        {
            return m_referenceInformation;
        }
    }

    public enum ExternalResourceLoadStatus
    {
        Uninitialized,
        Success,
        Failure,
        ResourceAlreadyCurrent
    }

    public class ExternalResourceLoadContent
    {
        public ExternalResourceLoadStatus LoadStatus { get; set; } = ExternalResourceLoadStatus.Uninitialized;
        public string Version { get; set; } = string.Empty;
        public bool IsDownloaded { get; private set; }

        public void SetIsDownloaded(bool isDownloaded)
        {
            IsDownloaded = isDownloaded;
        }

        public void Sync(ExternalResourceLoadContent other)
        {
            LoadStatus = other.LoadStatus;
            Version = other.Version;
            IsDownloaded = other.IsDownloaded;
        }
    }

    public class ModelPath
    {
        internal ModelPath(string userVisiblePath)
        {
            UserVisiblePath = userVisiblePath;
        }

        public string UserVisiblePath { get; }
    }

    public static class ModelPathUtils
    {
        /// <summary>
        /// The stub wraps any string in a plain ModelPath, whereas Revit returns a FilePath, or a
        /// ServerPath for a server path.
        /// </summary>
        public static ModelPath ConvertUserVisiblePathToModelPath(string path)
        {
            return new ModelPath(path);
        }
    }

    public class LinkLoadContent : ExternalResourceLoadContent
    {
        public ModelPath LinkDataPath { get; private set; }

        public void SetLinkDataPath(ModelPath path)
        {
            LinkDataPath = path;
        }
    }

    public class KeyBasedTreeEntry
    {
        internal KeyBasedTreeEntry(string key, string text, string parentKey)
        {
            Key = key;
            Text = text;
            ParentKey = parentKey;
        }

        public string Key { get; }
        public string Text { get; }
        public string ParentKey { get; }
    }

    /// <summary>Entries are added while a table is read and become visible once BuildEntries is called.</summary>
    public class KeyBasedTreeEntriesLoadContent : ExternalResourceLoadContent
    {
        private readonly List<KeyBasedTreeEntry> m_pending = new List<KeyBasedTreeEntry>();
        private List<KeyBasedTreeEntry> m_entries = new List<KeyBasedTreeEntry>();

        public IList<KeyBasedTreeEntry> Entries
        {
            get { return m_entries.AsReadOnly(); }
        }

        public void Reset()
        {
            m_pending.Clear();
            m_entries = new List<KeyBasedTreeEntry>();
        }

        internal void AddEntry(KeyBasedTreeEntry entry)
        {
            m_pending.Add(entry);
        }

        public void BuildEntries()
        {
            m_entries = new List<KeyBasedTreeEntry>(m_pending);
        }
    }

    /// <summary>Reads a tab-separated table, one entry a line, into a key-based content.</summary>
    internal static class TabSeparatedTable
    {
        internal static bool Load(string path, KeyBasedTreeEntriesLoadContent content, bool thirdColumnIsParent)
        {
            string[] lines;
            try
            {
                lines = File.ReadAllLines(path);
            }
            catch (Exception)
            {
                return false;
            }
            foreach (string line in lines)
            {
                if (line.Trim().Length == 0)
                    continue;
                string[] fields = line.Split('\t');
                if (fields.Length < 2)
                    return false;
                string parent = thirdColumnIsParent && fields.Length > 2 ? fields[2] : null;
                content.AddEntry(new KeyBasedTreeEntry(fields[0], fields[1], parent));
            }
            return true;
        }
    }

    public static class KeynoteEntries
    {
        public static bool LoadKeynoteEntriesFromFile(string path, KeyBasedTreeEntriesLoadContent content)
        {
            return TabSeparatedTable.Load(path, content, true);
        }
    }

    public static class ClassificationEntries
    {
        public static bool LoadClassificationEntriesFromFile(string path, KeyBasedTreeEntriesLoadContent content)
        {
            return TabSeparatedTable.Load(path, content, false);
        }
    }

    public class ExternalResourceLoadContext
    {
    }

    public class ExternalResourceBrowserData
    {
    }

    public class ExternalResourceLoadData
    {
        private readonly Guid m_loadRequestId;
        private readonly ExternalResourceLoadContent m_content;
        private ExternalResourceReference m_reference;

        public ExternalResourceLoadData(Guid loadRequestId, ExternalResourceType resourceType,
            ExternalResourceReference reference, ExternalResourceLoadContent content)
        {
            m_loadRequestId = loadRequestId;
            ExternalResourceType = resourceType;
            m_reference = reference;
            m_content = content;
        }

        /// <summary>A copy holds a snapshot of the other's content as it is now.</summary>
        public ExternalResourceLoadData(ExternalResourceLoadData other)
            : this(other.m_loadRequestId, other.ExternalResourceType, other.m_reference, new ExternalResourceLoadContent())
        {
            m_content.Sync(other.m_content);
        }

        public ExternalResourceType ExternalResourceType { get; }

        public Guid GetLoadRequestId()
        {
            return m_loadRequestId;
        }

        public ExternalResourceReference GetExternalResourceReference()
        {
            return m_reference;
        }

        public void SetExternalResourceReference(ExternalResourceReference reference)
        {
            m_reference = reference;
        }

        public ExternalResourceLoadContent GetLoadContent()
        {
            return m_content;
        }
    }

    public enum ResourceVersionStatus
    {
        Current,
        OutOfDate,
        Invalid
    }

    public class FailureDefinitionId
    {
        public FailureDefinitionId(Guid guid)
        {
            Guid = guid;
        }

        public Guid Guid { get; }
    }

    public enum FailureSeverity
    {
        Warning,
        Error
    }

    public enum FailureResolutionType
    {
        DeleteElements
    }

    /// <summary>The resolution that deletes the failing elements.</summary>
    public class DeleteElements
    {
    }

    public class FailureDefinition
    {
        private readonly Dictionary<FailureResolutionType, Tuple<string, Type>> m_resolutions =
            new Dictionary<FailureResolutionType, Tuple<string, Type>>();

        private readonly FailureDefinitionId m_id;
        private readonly FailureSeverity m_severity;
        private readonly string m_message;

        private FailureDefinition(FailureDefinitionId id, FailureSeverity severity, string message)
        {
            m_id = id;
            m_severity = severity;
            m_message = message;
        }

        /// <summary>
        /// The stub only builds the object and keeps no list of definitions, whereas Revit also
        /// registers the new definition in the failure definition registry, which it allows only
        /// while an application starts up.
        /// </summary>
        public static FailureDefinition CreateFailureDefinition(FailureDefinitionId id, FailureSeverity severity, string message)
        {
            return new FailureDefinition(id, severity, message);
        }

        public void AddResolutionType(FailureResolutionType resolutionType, string caption, Type resolutionClass)
        {
            m_resolutions[resolutionType] = Tuple.Create(caption, resolutionClass);
        }
    }

    public class ExternalResourceReferenceUpdatedDataForWorksharing
    {
        public ExternalResourceReferenceUpdatedDataForWorksharing(ExternalResourceReference updatedReference)
        {
            UpdatedReference = updatedReference;
        }

        public ExternalResourceReferenceUpdatedDataForWorksharing(FailureDefinitionId failureDefinitionId)
        {
            FailureDefinitionId = failureDefinitionId;
        }

        public ExternalResourceReference UpdatedReference { get; }
        public FailureDefinitionId FailureDefinitionId { get; }
    }

    public interface IGetLocalPathForOpenCallback
    {
        string GetLocalPathForOpen(ExternalResourceReference desiredReference);
    }

    public interface IOnLocalLinkSharedCoordinatesSavedCallback
    {
        void OnLocalLinkSharedCoordinatesSaved(ExternalResourceReference changedReference);
    }

    public class CADLinkOperations
    {
        public IOnLocalLinkSharedCoordinatesSavedCallback SharedCoordinatesSavedCallback { get; private set; }

        public void SetOnLocalLinkSharedCoordinatesSavedCallback(IOnLocalLinkSharedCoordinatesSavedCallback callback)
        {
            SharedCoordinatesSavedCallback = callback;
        }
    }

    public class RevitLinkOperations : CADLinkOperations
    {
        public IGetLocalPathForOpenCallback LocalPathForOpenCallback { get; private set; }

        public void SetGetLocalPathForOpenCallback(IGetLocalPathForOpenCallback callback)
        {
            LocalPathForOpenCallback = callback;
        }
    }

    public class ExternalResourceServerExtensions
    {
        private readonly RevitLinkOperations m_revitLinkOperations = new RevitLinkOperations();
        private readonly CADLinkOperations m_cadLinkOperations = new CADLinkOperations();

        public RevitLinkOperations GetRevitLinkOperations()
        {
            return m_revitLinkOperations;
        }

        public CADLinkOperations GetCADLinkOperations()
        {
            return m_cadLinkOperations;
        }
    }

    /// <summary>The host's debug switches; all are off until the host turns them on.</summary>
    public static class ExternalResourceReferenceDebugModes
    {
        private static bool s_allowLogger;
        private static bool s_throwRevitNeedsUpdate;
        private static bool s_throwDriveNeedsUpdate;

        public static bool AllowAutodeskDriveLogger() { return s_allowLogger; }
        public static bool ThrowRevitNeedsUpdateException() { return s_throwRevitNeedsUpdate; }
        public static bool ThrowAutodeskDriveNeedsUpdateException() { return s_throwDriveNeedsUpdate; }

        public static void SetAllowAutodeskDriveLogger(bool on) { s_allowLogger = on; }
        public static void SetThrowRevitNeedsUpdateException(bool on) { s_throwRevitNeedsUpdate = on; }
        public static void SetThrowAutodeskDriveNeedsUpdateException(bool on) { s_throwDriveNeedsUpdate = on; }

        /// <summary>Shows nothing here: there is no host window.</summary>
        public static void PostDebugWarnMessage(string message, string author, string date)
        {
        }
    }
}
