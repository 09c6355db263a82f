/*
 * Serves as a Revit external resource server for links, point clouds, decals and keynote or
 * classification tables whose files are local copies of items kept in a synced workspace. It is
 * generic over the item type T; derived classes supply item lookup, saved paths, versions,
 * in-session paths and syncing through the virtual hooks, and this base decides when to sync and
 * fills in Revit's load data. Loading runs two ways: PreProcessResources resolves a whole batch,
 * syncs what is stale, records a status per request and caches copies in m_batchLoadData, which
 * LoadResource then reads per request. Without a cached entry, LoadResource resolves and syncs one
 * item itself. Failures are kept per load request id in a static error map that GetInternalError
 * reads back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExternalService;
using AutodeskDrive.API;

namespace ConnectedDesktopDB
{
    /// <summary>
    /// Represent the server behavior of the ConnectedDesktop service.
    /// </summary>
    internal abstract class AutodeskDriveServerBase<T, S> :
            IExternalResourceServer, IExternalResourceServerInternal
    {
        /// <summary>
        /// Helper class to keep track of resource types and extensions supported.
        /// </summary>
        private class ResourceTypeData
        {
            /// <summary>
            /// File extensions, each with its leading dot, that CanHandleLocalPath accepts for the
            /// resource type; they are compared without regard to case.
            /// </summary>
            internal string[] Extensions
            {
                get; set;
            }

            /// <summary>
            /// Chooses which entry of m_LoadResourceFuncMap loads this resource type.
            /// </summary>
            internal ResourceType ResType
            {
                get; set;
            }
        }

        /// <summary>
        /// Per-request working record for a batch load. PreProcessResources creates one per load
        /// request with ResStatus FailToKnow. DoesResourceItemNeedSync then changes ResStatus and
        /// may rewrite ResRef, and UpdateLoadData turns the final status into a load status.
        /// </summary>
        internal class ResourceRefData
        {
            internal Guid LoadReqId
            {
                get; set;
            }

            internal ExternalResourceReference ResRef
            {
                get; set;
            }

            internal ExternalResourceType ResType
            {
                get; set;
            }

            internal ResourceItemStatus ResStatus
            {
                get; set;
            }

            /// <summary>
            /// Local file path that a derived GetItemsAndRefs may fill; PreProcessResources caches
            /// it so that LoadResource can set the link path for file-based types.
            /// </summary>
            internal string FilePath
            {
                get; set;
            }
        }

        /// <summary>
        /// Pairs a resolved item with the request record it came from. DoesResourceItemNeedSync
        /// writes its status changes into Ref, so they reach UpdateLoadData only when Ref is the
        /// same object that sits in the list passed to GetItemsAndRefs.
        /// </summary>
        internal class ItemAndRef
        {
            internal T Item
            {
                get; set;
            }

            internal ResourceRefData Ref
            {
                get; set;
            }
        }

        /// <summary>
        /// A class to retrieve the local path of a link.
        /// </summary>
        public class ConnectedDesktopDBLinkPathForOpen : IGetLocalPathForOpenCallback
        {
            private AutodeskDriveServerBase<T, S> m_server;

            /// <summary>
            /// Keeps the server so that later callbacks can resolve references through its
            /// overridden lookup hooks.
            /// </summary>
            public ConnectedDesktopDBLinkPathForOpen(AutodeskDriveServerBase<T, S> server)
            {
                m_server = server;
            }

            public string GetLocalPathForOpen(ExternalResourceReference desiredReference)
            {
                // Resolves the reference to an item and returns that item's saved path with
                // forward slashes turned into backslashes. A null item gives whatever path
                // GetSavedPath returns for it.
                return m_server.BuildFullServerPath(
                    m_server.GetItemFromExternalResourceReference(desiredReference)
                );
            }
        }

        /// <summary>
        /// A class to allow us to eventually save shared coordinates on a link.
        /// </summary>
        public class ConnectedDesktopDBSharedCoordinatesSaved : IOnLocalLinkSharedCoordinatesSavedCallback
        {
            public void OnLocalLinkSharedCoordinatesSaved(ExternalResourceReference changedReference)
            {
            }
        }

        /// <summary>
        /// Signature shared by LoadFileBasedResource and LoadKeyBasedResource, so that LoadResource
        /// can pick one by resource category and call it the same way.
        /// </summary>
        private delegate void LoadResourceFunc(ExternalResourceType resourceType, ExternalResourceLoadContent content, T resourceItem);

        /// <summary>
        /// An enum used to hold the two types of ExternalResourceTypes - file-based and key-based
        /// </summary>
        internal enum ResourceType
        {
            /// <summary>
            /// File-based types load by pointing the link content at a local file. Key-based types
            /// parse a text file into tree entries.
            /// </summary>
            FileBasedResourceType = 0,
            KeyBasedResourceType = 1,
            UnknownResourceType = 2
        }

        /// <summary>
        /// Result of comparing a resolved item with its reference. OutOfDate means the version or
        /// in-session path changed and the reference is rewritten. UpToDateButDownload means the
        /// reference matches but the local file is missing. FailToKnow means no item was found.
        /// </summary>
        internal enum ResourceItemStatus
        {
            OutOfDate = 0,
            UpToDate = 1,
            UpToDateButDownload = 2,
            FailToKnow = 3
        }

        /// <summary>
        /// These fields are static, so every instance shares them, and each run of the constructor
        /// replaces them for all instances. Holds one error entry per load request id and is read
        /// back through GetInternalError.
        /// </summary>
        protected static Dictionary<Guid, AutodeskDriveErrorData> m_errorMap;
        /// <summary>
        /// Id of the request LoadResource is handling at the moment. It is set at entry and reset
        /// to Guid.Empty in its finally block, so the catch blocks can file errors under it.
        /// </summary>
        protected static Guid m_currentLoadRequest;
        /// <summary>
        /// Failure id returned inside ExternalResourceReferenceUpdatedDataForWorksharing whenever a
        /// reference can't be converted.
        /// </summary>
        private static FailureDefinitionId m_failureDefId;
        private static FailureDefinition m_failureDef;
        /// <summary>
        /// Maps each supported ExternalResourceType to its extensions and category.
        /// SupportsFileExtensionForResourceType, GetLoadResourceFuncForResourceType and
        /// LoadResource index it directly, so they throw KeyNotFoundException for a type missing
        /// here.
        /// </summary>
        private static Dictionary<ExternalResourceType, ResourceTypeData> m_supportedTypes;
        private static Dictionary<ResourceType, LoadResourceFunc> m_LoadResourceFuncMap;
        /// <summary>
        /// Per-request cache that PreProcessResources fills in its finally block: a copy of the
        /// load data plus the file path. LoadResource uses an entry here in place of resolving the
        /// item again.
        /// </summary>
        private static Dictionary<Guid, Tuple<ExternalResourceLoadData, string>> m_batchLoadData;

        /// <summary>
        /// Derived classes decide what counts as "no item". Null checks elsewhere compare item
        /// against null directly, which for a value type T is never true.
        /// </summary>
        internal abstract bool IsNullItem(T resourceItem);

        public AutodeskDriveServerBase()
        {
            // Each new instance starts with an empty error map and no current request, which drops
            // errors that earlier instances recorded.
            m_errorMap = new Dictionary<Guid, AutodeskDriveErrorData>();
            m_currentLoadRequest = Guid.Empty;
            m_failureDefId = new FailureDefinitionId(new Guid("DC41842A-B7A7-4841-8EB9-0C496F3D4817"));
            // Registers the error shown when a reference can't be updated for worksharing, with a
            // resolution that deletes the affected elements.
            m_failureDef = FailureDefinition.CreateFailureDefinition(m_failureDefId, FailureSeverity.Error, ConnectedDesktopDBResource.LocalFileFailureMessage);
            m_failureDef.AddResolutionType(FailureResolutionType.DeleteElements, ConnectedDesktopDBResource.DeleteElementsButton, typeof(DeleteElements));
            m_batchLoadData = new Dictionary<Guid, Tuple<ExternalResourceLoadData, string>>();

            // Every built-in type listed here is a file-based type except the keynote and assembly
            // code tables, which are key-based and read ".txt" files.
            m_supportedTypes = new Dictionary<ExternalResourceType, ResourceTypeData>()
            {
                { ExternalResourceTypes.BuiltInExternalResourceTypes.CADLink,
                    new ResourceTypeData
                    {
                        Extensions = new string[]{ ".dwg", ".dxf", ".dgn", ".sat", ".skp"},
                        ResType = ResourceType.FileBasedResourceType
                    }
                },
                { ExternalResourceTypes.BuiltInExternalResourceTypes.IFCLink,
                    new ResourceTypeData
                    {
                        Extensions = new string[]{ ".ifc", ".ifcxml", ".ifczip"},
                        ResType = ResourceType.FileBasedResourceType
                    }
                },
                { ExternalResourceTypes.BuiltInExternalResourceTypes.DWFMarkup,
                    new ResourceTypeData
                    {
                        Extensions = new string[]{ ".dwf", ".dwfx"},
                        ResType = ResourceType.FileBasedResourceType
                    }
                },
                { ExternalResourceTypes.BuiltInExternalResourceTypes.RevitLink, 
                    new ResourceTypeData
                    {
                        Extensions = new string[]{ ".rvt"},
                        ResType = ResourceType.FileBasedResourceType
                    }
                },
                { ExternalResourceTypes.BuiltInExternalResourceTypes.PointCloud,
                    new ResourceTypeData
                    {
                        Extensions = new string[]{ ".rcp", ".rcs" },
                        ResType = ResourceType.FileBasedResourceType
                    }
                },
                { ExternalResourceTypes.BuiltInExternalResourceTypes.KeynoteTable,
                    new ResourceTypeData
                    {
                        Extensions = new string[]{ ".txt" },
                        ResType = ResourceType.KeyBasedResourceType
                    }
                },
                { ExternalResourceTypes.BuiltInExternalResourceTypes.AssemblyCodeTable,
                    new ResourceTypeData
                    {
                        Extensions = new string[]{ ".txt" },
                        ResType = ResourceType.KeyBasedResourceType
                    }
                }
            };
            // Must run after the initializer above, because it adds to the dictionary with Add and
            // would throw on a key that is already present.
            SetUpDecalTypes();

            // Only these two categories have a loader. A type whose category is
            // UnknownResourceType would fail the lookup in GetLoadResourceFuncForResourceType.
            m_LoadResourceFuncMap = new Dictionary<ResourceType, LoadResourceFunc>()
            {
                { ResourceType.FileBasedResourceType, LoadFileBasedResource },
                { ResourceType.KeyBasedResourceType, LoadKeyBasedResource }
            };
        }

        /// <summary>
        /// Also forms the prefix of in-session paths, as "&lt;ServerName&gt;://...", so a derived
        /// override changes both the displayed name and those paths.
        /// </summary>
        internal virtual string ServerName
        {
            get { return "Autodesk Drive Internal"; }
        }

        /// <summary>
        /// Get the internal error data associated with a particular load request Id.
        /// </summary>
        /// <param name="loadRequestId">The load request Id</param>
        /// <returns>The internal error data associated with the id passed in, if it exists, null otherwise</returns>
        internal AutodeskDriveErrorData GetInternalError(Guid loadRequestId)
        {
            // Returns null for ids that never failed. LoadResource and PreProcessResources
            // overwrite an id's entry on each new failure, so only the latest error per id is
            // kept.
            if (!m_errorMap.ContainsKey(loadRequestId))
            {
                return null;
            }
            AutodeskDriveErrorData errData;
            m_errorMap.TryGetValue(loadRequestId, out errData);
            return errData;
        }

        /// <summary>
        /// Check if the server supports the ExternalResourceType passed in.
        /// </summary>
        /// <param name="resourceType">The resource type</param>
        /// <returns>True if the type is supported, false otherwise.</returns>
        public bool SupportsExternalResourceType(ExternalResourceType resourceType)
        {
            return m_supportedTypes.ContainsKey(resourceType);
        }

        /// <summary>
        /// The list of file extensions that this Server supports for a certain ExternalResourceType
        /// </summary>
        /// <param name="resourceType">The external resource type</param>
        /// <param name="extension">The file extension.  Note - can contain '.'</param>
        /// <returns>True if extensions supported, false, otherwise</returns>
        internal bool SupportsFileExtensionForResourceType(ExternalResourceType resourceType, String extension)
        {
            // Requires resourceType to be a key of m_supportedTypes. The comparison is exact apart
            // from case, so ".DWG" matches ".dwg" but "dwg" without the dot doesn't.
            return Array.Exists(m_supportedTypes[resourceType].Extensions, 
                ext => string.Equals(ext, extension, StringComparison.OrdinalIgnoreCase));
        }

        private LoadResourceFunc GetLoadResourceFuncForResourceType(ExternalResourceType resourceType)
        {
            // Two lookups: type to category, then category to loader. For example, KeynoteTable
            // maps to KeyBasedResourceType, which selects LoadKeyBasedResource.
            return m_LoadResourceFuncMap[m_supportedTypes[resourceType].ResType];
        }

        /// <summary>
        /// Sets up the decal ExternalResource Types with their supported image file types.
        /// </summary>
        private void SetUpDecalTypes()
        {
            // The three decal types share this one ResourceTypeData instance, so changing it
            // affects all of them.
            ResourceTypeData decalData = new ResourceTypeData
            {
                Extensions = new string[] { ".bmp", ".jpg", ".jpeg", ".png", ".tif" },
                ResType = ResourceType.FileBasedResourceType
            };
            m_supportedTypes.Add(ExternalResourceTypes.BuiltInExternalResourceTypes.DecalMap, decalData);
            m_supportedTypes.Add(ExternalResourceTypes.BuiltInExternalResourceTypes.DecalBumpMap, decalData);
            m_supportedTypes.Add(ExternalResourceTypes.BuiltInExternalResourceTypes.DecalCutOut, decalData);
        }

        protected string GetVersionFromTime(DateTime time)
        {
            // A fixed culture keeps the tick string free of locale-specific formatting, so a
            // version string stays comparable across machines.
            CultureInfo enUS = new CultureInfo("en-us");
            // The version is the UTC tick count written as a decimal string. For example, a UTC
            // time one second after DateTime.MinValue has 10,000,000 ticks and gives "10000000".
            // Equal instants give equal strings whatever their DateTimeKind.
            return time.ToUniversalTime().Ticks.ToString(enUS);
        }

        /// <summary>
        /// Default version for derived classes that don't track one. Whatever this returns is
        /// compared with stored reference versions throughout this class.
        /// </summary>
        protected virtual string GetCurrentVersion(T resourceItem)
        {
            return GetVersionFromTime(DateTime.MinValue);
        }

        /// <summary>
        /// Lookup hooks for derived servers. In this base they return default(T), null, false or an
        /// empty result, so the calling methods see either no item or an empty item set.
        /// </summary>
        internal virtual T GetItemFromExternalResourceReference(ExternalResourceReference resourceReference)
        {
            return default(T);
        }

        internal virtual List<T> GetItemsFromExternalResourceReferences(List<ResourceRefData> resourceRefData)
        {
            return null;
        }

        internal virtual T GetItemFromFullPath(string fullPath)
        {
            return default(T);
        }

        internal virtual bool IsPathInWorkspace(string fullPath)
        {
            return false;
        }

        internal virtual List<T> GetItemsFromFullPaths(List<string> fullPaths)
        {
            return null;
        }

        /// <summary>
        /// Sync hooks called by DownloadItem and DownloadItems after FileClosedWithinRunningProcess
        /// has been given each item's local path.
        /// </summary>
        internal virtual void SyncItem(T resourceItem)
        {
        }

        internal virtual void SyncItems(List<T> resourceItem)
        {
        }

        internal virtual void FileClosedWithinRunningProcess(string path)
        {
        }

        /// <summary>
        /// Builds the reference information map for a local path. The worksharing code expects a
        /// "CDX_TYPE" entry and, for path references, a "CDX_FILE_PATH" entry.
        /// </summary>
        internal virtual Dictionary<string, string> GetReferenceMapFromFullPath(string fullPath)
        {
            return new Dictionary<string, string>();
        }

        /// <summary>
        /// Check the Autodesk Drive Status of an ExternalResourceReference
        /// - whether it's in sync with the server or not.
        /// </summary>
        /// <param name="extRef">The external resource reference</param>
        /// <returns>Status of the ExternalResourceReference</returns>
        public ResourceVersionStatus GetResourceVersionStatus(ExternalResourceReference extRef)
        {
            try
            {
                // Checks run from cheap to costly: shape of the reference, resolved path, file on
                // disk, then both version comparisons.
                if (!IsResourceWellFormed(extRef))
                {
                    return ResourceVersionStatus.Invalid;
                }

                T resourceItem = GetItemFromExternalResourceReference(extRef);
                string serverPath = BuildFullServerPath(resourceItem);
                if (string.IsNullOrEmpty(serverPath))
                {
                    return ResourceVersionStatus.Invalid;
                }

                if (!File.Exists(serverPath))
                {
                    return ResourceVersionStatus.Invalid;
                }

                FileInfo serverFileInfo = new FileInfo(serverPath);
                // The local file's last write time, turned into the same tick-string form, must
                // equal the stored version exactly. Otherwise the reference counts as stale even
                // when the server version matches.
                if (GetVersionFromTime(serverFileInfo.LastWriteTime) != extRef.Version)
                {
                    return ResourceVersionStatus.OutOfDate;
                }

                // A second, separate check against the item's server version. Both this and the
                // file time must match the stored version for the result to be Current.
                if (GetCurrentVersion(resourceItem) != extRef.Version)
                {
                    return ResourceVersionStatus.OutOfDate;
                }

                return ResourceVersionStatus.Current;
            }
            catch (ApiException)
            {
                return ResourceVersionStatus.Invalid;
            }
        }

        /// <summary>
        /// Check if we can pass multiple loads.
        /// </summary>
        /// <returns>True if Supported</returns>
        public bool SupportBatchLoad()
        {
            // Delegates to a hook that derived servers override. With this base value of false,
            // batch loading is not offered.
            return CanDoBatchLoad();
        }

        internal virtual bool CanDoBatchLoad()
        {
            return false;
        }

        public bool HasCustomServerNameForSessionPath()
        {
            return true;
        }

        internal string BuildFullServerPath(T resourceItem)
        {
            // Backslash form of the item's saved path; for example "proj/links/a.rvt" becomes
            // "proj\links\a.rvt". The base GetSavedPath returns an empty string, which
            // GetResourceVersionStatus treats as Invalid.
            string serverPath = GetSavedPath(resourceItem).Replace("/", "\\");
            return serverPath;
        }

        /// <summary>
        /// Decides whether an item must be downloaded, records the outcome in
        /// resourceRefData.ResStatus and, when stale, rewrites the reference's Version and
        /// InSessionPath in place. A true result means the item goes to DownloadItems.
        /// </summary>
        internal bool DoesResourceItemNeedSync(T item, ResourceRefData resourceRefData)
        {
            if (IsNullItem(item))
            {
                resourceRefData.ResStatus = ResourceItemStatus.FailToKnow;
                return false;
            }
            string serverVersion = GetCurrentVersion(item);
            string serverInSessionPath = GetInSessionPathFromItem(item);
            // A change in either version or in-session path counts as stale. For example, a
            // renamed item with the same version still gets its reference rewritten and is
            // downloaded.
            if (resourceRefData.ResRef.Version != serverVersion || resourceRefData.ResRef.InSessionPath != serverInSessionPath)
            {
                resourceRefData.ResRef.Version = serverVersion;
                resourceRefData.ResRef.InSessionPath = serverInSessionPath;
                resourceRefData.ResStatus = ResourceItemStatus.OutOfDate;
                return true;
            }
            resourceRefData.ResStatus = ResourceItemStatus.UpToDate;
            // Types that stay visible while their source is missing need no file check here. Only
            // the other types are checked on disk and downloaded when absent.
            if (!ExternalResourceUtils.IsTypeVisiableIfSouceNotFound(resourceRefData.ResType))
            {
                // A decal type of file doesn't show up until we try load it. During the first load, we haven't got the file yet.
                // We have to check whether the file exists or not here, and download in that case. Otherwise, the material will use the default missing texture.
                string fullPath = BuildFullServerPath(item);
                FileInfo fileInfo = new FileInfo(fullPath);
                // A file whose attributes are exactly Hidden counts as absent and is downloaded
                // again.
                bool exists = fileInfo.Exists && !(fileInfo.Attributes == FileAttributes.Hidden);
                if (!exists)
                {
                    resourceRefData.ResStatus = ResourceItemStatus.UpToDateButDownload;
                }
                return !exists;
            }
            return false;
        }

        /// <summary>
        /// Keeps the order of GetSavedPaths and changes only the separators, so each result matches
        /// the item at the same position.
        /// </summary>
        internal List<string> BuildFullServerPaths(List<T> resourceItems)
        {
            List<string> result = new List<string>();
            foreach (string path in GetSavedPaths(resourceItems))
            {
                result.Add(path.Replace("/", "\\"));
            }
            return result;
        }

        /// <summary>
        /// Obtain the InSessionPath for a given ExternalResourceReference
        /// </summary>
        /// <param name="err">The external resource reference</param>
        /// <param name="savedPath">The last saved path of this reference</param>
        /// <returns>The Insession path associated with this ExternalResorceReference</returns>
        public string GetInSessionPath(ExternalResourceReference err, string savedPath)
        {
            try
            {
                // Falls back to the caller's saved path when no item is found or the API throws,
                // so the path shown to the user never becomes empty because of a lookup failure.
                T resourceItem = GetItemFromExternalResourceReference(err);
                if (IsNullItem(resourceItem))
                {
                    return savedPath;
                }

                return GetInSessionPathFromItem(resourceItem);
            }
            catch (ApiException)
            {
                return savedPath;
            }
        }

        internal virtual string GetInSessionPathFromItem(T item)
        {
            return ServerName + "://" + string.Empty;
        }

        private void DownloadItem(T item)
        {
            // A null item skips both hooks, so the load that follows works with whatever file is
            // already on disk.
            if (item == null)
            {
                return;
            }
            string path = BuildFullServerPath(item);
            // The hook gets the local path before SyncItem runs, so it can act on the file before
            // it is replaced.
            FileClosedWithinRunningProcess(path);
            SyncItem(item);
        }

        private void DownloadItems(List<T> items)
        {
            if (items == null || items.Count == 0)
            {
                return;
            }

            // Nulls are dropped before paths are built, so GetSavedPaths and SyncItems receive the
            // same non-null list.
            List<T> nonNullItems = items.Where(item => item != null).ToList();
            List<string> fullPaths = BuildFullServerPaths(nonNullItems);
            foreach (string fullPath in fullPaths)
            {
                FileClosedWithinRunningProcess(fullPath);
            }
            SyncItems(nonNullItems);
        }

        private void LoadKeyBasedResource(ExternalResourceType resourceType, ExternalResourceLoadContent content, T resourceItem)
        {
            // Only key-based tree content can take keynote or classification entries. Any other
            // content is marked Failure, and LoadResource stops at that status.
            KeyBasedTreeEntriesLoadContent keyBasedContent = content as KeyBasedTreeEntriesLoadContent;
            if (keyBasedContent == null)
            {
                content.LoadStatus = ExternalResourceLoadStatus.Failure;
                return;
            }
            // The file is synced before parsing, and the content is reset so that entries from an
            // earlier load don't mix with the new ones.
            DownloadItem(resourceItem);
            keyBasedContent.Reset();
            string serverPath = BuildFullServerPath(resourceItem);
            // KeynoteTable files go to the keynote parser. Every other key-based type, here the
            // assembly code table, goes to the classification parser.
            bool keyBasedLoadResult = (resourceType == ExternalResourceTypes.BuiltInExternalResourceTypes.KeynoteTable) ?
                KeynoteEntries.LoadKeynoteEntriesFromFile(serverPath, keyBasedContent) :
                ClassificationEntries.LoadClassificationEntriesFromFile(serverPath, keyBasedContent);
            // BuildEntries runs whatever the parse result, and the parse result alone decides
            // between Success and Failure.
            keyBasedContent.BuildEntries();
            keyBasedContent.LoadStatus = keyBasedLoadResult ? ExternalResourceLoadStatus.Success : ExternalResourceLoadStatus.Failure;
        }

        private void LoadFileBasedResource(ExternalResourceType resourceType, ExternalResourceLoadContent content, T resourceItem)
        {
            // Sets the link path before syncing the item. The status stays untouched unless the
            // content isn't link content; LoadResource sets Success afterwards.
            string serverPath = BuildFullServerPath(resourceItem);
            SetFileBasedLoadContent(content, serverPath);
            DownloadItem(resourceItem);
        }

        private void StoreExceptionAsError(ApiException ex, string displayName, List<Guid> loadReqIds)
        {
            // All listed request ids get the same error object, and the exception type chosen
            // below picks its code. DisplayName is always added, even when empty, as it is in
            // batch loads.
            AutodeskDriveErrorData errData =
                new AutodeskDriveErrorData(AutodeskDriveErrorCode.AutodeskDriveUnknownError,
                                           new Dictionary<AutodeskDriveErrorOtherDataType, string>());
            errData.OtherData.Add(AutodeskDriveErrorOtherDataType.DisplayName, displayName);
            // Both update exceptions map to one code. The not-installed case also records where
            // the install can be found so that the error can show it.
            if (ex is AutodeskDriveRequiresUpdateException || ex is AutodeskDriveForcedUpdateException)
            {
                errData.ErrorCode = AutodeskDriveErrorCode.AutodeskDriveNeedsUpdate;
            }
            else if (ex is AutodeskDriveNotInstalledException)
            {
                errData.ErrorCode = AutodeskDriveErrorCode.AutodeskDriveNotInstalled;
                AutodeskDriveNotInstalledException notInstalledException =
                    (AutodeskDriveNotInstalledException)ex;
                errData.OtherData.Add(AutodeskDriveErrorOtherDataType.AutodeskDriveInstallURL,
                    notInstalledException.InstallLocation.ToString());
            }
            else if (ex is AutodeskDriveNotRunningException)
            {
                errData.ErrorCode = AutodeskDriveErrorCode.AutodeskDriveNotRunning;
            }
            else if (ex is AutodeskDriveApiRequiresUpdateException)
            {
                errData.ErrorCode = AutodeskDriveErrorCode.RevitNeedsUpdate;
            }
            else
            {
                errData.ErrorCode = AutodeskDriveErrorCode.AutodeskDriveUnknownError;
            }
            loadReqIds.ForEach(loadReqId => m_errorMap[loadReqId] = errData);
        }

        private void ThrowExceptionForTesting()
        {
            // Debug switches that, when on, throw API exceptions at the start of LoadResource, so
            // the error mapping in StoreExceptionAsError can be exercised.
            if (ExternalResourceReferenceDebugModes.ThrowRevitNeedsUpdateException())
            {
                throw new AutodeskDriveApiRequiresUpdateException();
            }
            if (ExternalResourceReferenceDebugModes.ThrowAutodeskDriveNeedsUpdateException())
            {
                throw new AutodeskDriveRequiresUpdateException();
            }
        }

        /// <summary>
        /// Hook that resolves every request record to an item. This base returns null, and
        /// ToDictionary in PreProcessResources then throws, which the general catch turns into
        /// Failure for every request.
        /// </summary>
        internal virtual List<ItemAndRef> GetItemsAndRefs(List<ResourceRefData> loadReqIdERRs)
        {
            return null;
        }

        internal List<T> FilterItemsToSync(List<ItemAndRef> itemsAndRefs)
        {
            // A null input gives null back; DownloadItems treats null and empty the same way and
            // syncs nothing.
            if (itemsAndRefs == null)
            {
                return null;
            }

            List<T> result = new List<T>();
            foreach (ItemAndRef itemAndRef in itemsAndRefs)
            {
                // Entries with a null item or ref skip DoesResourceItemNeedSync entirely, so their
                // records keep the FailToKnow status that PreProcessResources gave them.
                if (itemAndRef != null && itemAndRef.Item != null &&
                    (itemAndRef.Ref != null) && DoesResourceItemNeedSync(itemAndRef.Item, itemAndRef.Ref))
                {
                    result.Add(itemAndRef.Item);
                }
            }
            return result;
        }

        private void UpdateLoadData(IList<ExternalResourceLoadData> loadData, List<ResourceRefData> loadReqIdERRs)
        {
            // Keyed by load request id. Duplicate ids among the load data make ToDictionary throw.
            Dictionary<Guid, ExternalResourceLoadData> loadDataMap = loadData.ToDictionary(data => data.GetLoadRequestId());
            foreach (ResourceRefData resourceref in loadReqIdERRs)
            {
                ExternalResourceLoadData data;
                if (loadDataMap.TryGetValue(resourceref.LoadReqId, out data))
                {
                    ExternalResourceLoadContent content = data.GetLoadContent();
                    // The version is copied for every matched request, including stale ones whose
                    // version DoesResourceItemNeedSync has just rewritten.
                    content.Version = resourceref.ResRef.Version;

                    // Defaults to not downloaded; only the two statuses that trigger a sync switch
                    // it back on.
                    content.SetIsDownloaded(false);
                    ResourceItemStatus resItemStatus = resourceref.ResStatus;

                    // Both statuses mean a download took place and mark success. Only OutOfDate
                    // also replaces the reference, because an up-to-date item keeps its reference.
                    if (resItemStatus == ResourceItemStatus.OutOfDate || resItemStatus == ResourceItemStatus.UpToDateButDownload)
                    {
                        content.SetIsDownloaded(true);
                        content.LoadStatus = ExternalResourceLoadStatus.Success;
                        if (resItemStatus == ResourceItemStatus.OutOfDate)
                        {
                            data.SetExternalResourceReference(resourceref.ResRef);
                        }
                    }
                    else if (resItemStatus == ResourceItemStatus.UpToDate)
                    {
                        content.LoadStatus = ExternalResourceLoadStatus.ResourceAlreadyCurrent;
                    }
                    else if (resourceref.ResStatus == ResourceItemStatus.FailToKnow)
                    {
                        content.LoadStatus = ExternalResourceLoadStatus.Failure;
                        m_errorMap[resourceref.LoadReqId] =
                          new AutodeskDriveErrorData(AutodeskDriveErrorCode.AutodeskDriveUnknownError,
                              new Dictionary<AutodeskDriveErrorOtherDataType, string>()
                              {
                                  { AutodeskDriveErrorOtherDataType.DisplayName, resourceref.ResRef.InSessionPath},
                              });
                    }
                }
            }
        }

        public void PreProcessResources(IList<ExternalResourceLoadData> loadData)
        {
            // Declared outside try so the finally block can cache whatever pairs were built before
            // an exception.
            List<Tuple<ExternalResourceLoadData, string>> tuples = new List<Tuple<ExternalResourceLoadData, string>>();
            try
            {
                List<ResourceRefData> loadReqIdERRs = new List<ResourceRefData>();
                foreach (ExternalResourceLoadData data in loadData)
                {
                    // Every request starts as FailToKnow and ends that way if the item is never
                    // resolved or checked.
                    loadReqIdERRs.Add(new ResourceRefData
                    {
                        LoadReqId = data.GetLoadRequestId(),
                        ResRef = data.GetExternalResourceReference(),
                        ResType = data.ExternalResourceType,
                        ResStatus = ResourceItemStatus.FailToKnow
                    });
                }

                List<ItemAndRef> itemsAndRefs = GetItemsAndRefs(loadReqIdERRs);
                // Assumes each returned pair has a non-null Ref and that load request ids are
                // unique; otherwise this throws into the general catch below.
                var itemRefDic = itemsAndRefs.ToDictionary(d => d.Ref.LoadReqId);
                foreach (ExternalResourceLoadData data in loadData)
                {
                    ItemAndRef pair;
                    if (itemRefDic.TryGetValue(data.GetLoadRequestId(), out pair))
                    {
                        tuples.Add(new Tuple<ExternalResourceLoadData, string>(data, pair.Ref.FilePath));
                    }
                    else
                    {
                        // Requests without a resolved pair still get a cache entry with an empty
                        // path, so LoadResource takes the batch branch for them too.
                        tuples.Add(new Tuple<ExternalResourceLoadData, string>(data, string.Empty));
                    }
                }

                // Filtering comes before downloading and updating: DoesResourceItemNeedSync
                // records the statuses that UpdateLoadData reads, and downloads must finish before
                // the content is marked as downloaded.
                List<T> resourceItemsToSync = FilterItemsToSync(itemsAndRefs);
                DownloadItems(resourceItemsToSync);
                UpdateLoadData(loadData, loadReqIdERRs);
            }
            catch (ApiException ex)
            {
                List<Guid> loadReqIds = loadData.Select(data => data.GetLoadRequestId()).ToList();
                // An empty display name is stored because no single reference is to blame for a
                // failure across the whole batch.
                StoreExceptionAsError(ex, string.Empty, loadReqIds);

               (loadData as List<ExternalResourceLoadData>).ForEach(data =>
               {
                   ExternalResourceLoadContent content = data.GetLoadContent();
                   content.LoadStatus = ExternalResourceLoadStatus.Failure;
               });
            }
            catch (Exception)
            {
                List<Guid> loadReqIds = loadData.Select(data => data.GetLoadRequestId()).ToList();
                // Any other exception records an unknown error with no extra data for every
                // request in the batch.
                loadReqIds.ForEach(loadReqId => m_errorMap[loadReqId] = new AutodeskDriveErrorData(AutodeskDriveErrorCode.AutodeskDriveUnknownError,
                                                                         new Dictionary<AutodeskDriveErrorOtherDataType, string>()));

                (loadData as List<ExternalResourceLoadData>).ForEach(data =>
                {
                    ExternalResourceLoadContent content = data.GetLoadContent();
                    content.LoadStatus = ExternalResourceLoadStatus.Failure;
                });
            }
            finally
            {
                // The cache is rebuilt on every call, including after failures. Copies of the load
                // data are stored, so later changes to the caller's objects don't alter the cached
                // content.
                m_batchLoadData.Clear();
                tuples.ForEach(data => m_batchLoadData[data.Item1.GetLoadRequestId()] = new Tuple<ExternalResourceLoadData, string>(new ExternalResourceLoadData(data.Item1), data.Item2));
            }
        }

        private void SetFileBasedLoadContent(ExternalResourceLoadContent content, string filePath)
        {
            // Non-link content can't take a path and is marked Failure.
            LinkLoadContent linkContent = content as LinkLoadContent;
            if (linkContent == null)
            {
                content.LoadStatus = ExternalResourceLoadStatus.Failure;
                return;
            }
            // By default, the filePath is the link Name, we need the path when pick the version in revit link picker to make it work.
            // The path is also used for hyperlink title in attachment.
            ModelPath modelPath = ModelPathUtils.ConvertUserVisiblePathToModelPath(filePath);
            linkContent.SetLinkDataPath(modelPath);
        }

        public void LoadResource(Guid loadRequestId, ExternalResourceType resourceType, ExternalResourceReference resourceReference, 
            ExternalResourceLoadContext loadContext, ExternalResourceLoadContent content)
        {
            try
            {
                // Stored in a static field so that the catch blocks can file errors under this id.
                // The finally block resets it to Guid.Empty.
                m_currentLoadRequest = loadRequestId;
                ThrowExceptionForTesting();

                // A cached entry means PreProcessResources already resolved and synced this
                // request, so the item isn't looked up again.
                if (m_batchLoadData.ContainsKey(m_currentLoadRequest)) // We should only hit this for batch loads
                {
                    var item = m_batchLoadData[m_currentLoadRequest];
                    ExternalResourceReference batchResourceRef = item.Item1.GetExternalResourceReference();
                    ExternalResourceLoadContent batchContent = item.Item1.GetLoadContent();

                    // Copies the pre-processed state into the content Revit passed in; the final
                    // status check in the finally block then applies to what this leaves.
                    content.Sync(batchContent);
                    // File-based types get the link path set again from the cached path. When the
                    // path is empty or the content is not link content, this can yield Failure.
                    if (m_supportedTypes[resourceType].ResType == ResourceType.FileBasedResourceType) // requirement in case pre-process fails to set data.
                    {
                        String filePathFromPair = item.Item2;
                        SetFileBasedLoadContent(content, filePathFromPair);
                    }
                }
                else
                {
                    T resourceItem = GetItemFromExternalResourceReference(resourceReference);
                    GetLoadResourceFuncForResourceType(resourceType).Invoke(resourceType, content, resourceItem);
                    // A loader that set Failure ends the load here; the finally block keeps
                    // Failure.
                    if (content.LoadStatus == ExternalResourceLoadStatus.Failure)
                    {
                        return;
                    }
                    // Brings the content version up to date with the item so that a later
                    // GetResourceVersionStatus compares against the version that was loaded.
                    string currentVersion = GetCurrentVersion(resourceItem);
                    if (!content.Version.Equals(currentVersion))
                    {
                        content.Version = currentVersion;
                    }

                    content.LoadStatus = ExternalResourceLoadStatus.Success;
                }
            }
            catch (ApiException ex)
            {
                // Errors are filed under the current request with the reference's in-session path
                // as display name.
                StoreExceptionAsError(ex, resourceReference.InSessionPath, new List<Guid>() { m_currentLoadRequest });
            }
            catch (Exception)
            {
                m_errorMap[m_currentLoadRequest] = new AutodeskDriveErrorData(AutodeskDriveErrorCode.AutodeskDriveUnknownError,
                                                    new Dictionary<AutodeskDriveErrorOtherDataType, string>()
                                                    {
                                                        { AutodeskDriveErrorOtherDataType.DisplayName, resourceReference.InSessionPath },
                                                    });
            }
            finally
            {
                // Any status other than Success or ResourceAlreadyCurrent, including one left
                // unset after an exception, ends as Failure.
                if (content.LoadStatus != ExternalResourceLoadStatus.Success &&
                    content.LoadStatus != ExternalResourceLoadStatus.ResourceAlreadyCurrent)
                {
                    content.LoadStatus = ExternalResourceLoadStatus.Failure;
                }
                m_currentLoadRequest = Guid.Empty;
            }
        }

        public void SetupBrowserData(ExternalResourceBrowserData browserData)
        {
        }

        public bool ResourceNeedsUpdateForWorksharing(ExternalResourceReference extRef)
        {
            // Malformed references never need a worksharing update.
            if (!IsResourceWellFormed(extRef))
            {
                return false;
            }

            // All CDX_FILE_ID reference are updated to CDX_FILE_PATH reference after we turn on workshared. No need to update again.
            if (extRef.GetReferenceInformation()["CDX_TYPE"] == "CDX_FILE_ID")
            {
                return false;
            }

            return true;
        }

        public ExternalResourceReferenceUpdatedDataForWorksharing GetUpdatedResourceDataForWorksharing(ExternalResourceReference reference)
        {
            try
            {
                IDictionary<string, string> refInfo = reference.GetReferenceInformation();
                // Only "CDX_FILE_PATH" references are converted. The stored path is resolved
                // again, and the result is used only if it comes back as a "CDX_FILE_ID" map.
                if (refInfo["CDX_TYPE"] == "CDX_FILE_PATH")
                {
                    Dictionary<string, string> newRefInfo = GetReferenceMapFromFullPath(refInfo["CDX_FILE_PATH"]);
                    if (newRefInfo["CDX_TYPE"] == "CDX_FILE_ID")
                    {
                        // Keeps the server id, version and in-session path and replaces only the
                        // reference information.
                        return new ExternalResourceReferenceUpdatedDataForWorksharing(new ExternalResourceReference(reference.ServerId, newRefInfo, reference.Version, reference.InSessionPath));
                    }
                }

                // Anything that can't be converted reports the failure registered in the
                // constructor, which offers deleting the affected elements.
                return new ExternalResourceReferenceUpdatedDataForWorksharing(m_failureDefId);
            }
            catch (ApiException)
            {
                return new ExternalResourceReferenceUpdatedDataForWorksharing(m_failureDefId);
            }
        }

        /// <summary>
        /// Check if resource path is manageable by this server.
        /// </summary>
        /// <param name="fullPath">The resource path</param>
        /// <param name="resourceType">The resource type</param>
        /// <returns>True if path given, and if resource type is supported</returns>
        public bool CanHandleLocalPath(string fullPath, ExternalResourceType resourceType, bool isForFileOpen)
        {
            try
            {
                string fileExtension = PathUtils.GetFileExtension(fullPath);
                // Opening a file skips the extension check, so any extension passes as long as the
                // path lies in the workspace.
                if (!isForFileOpen)
                {
                    // resourceType must be a key of m_supportedTypes; otherwise this lookup throws
                    // KeyNotFoundException, which the ApiException catch doesn't handle.
                    if (!this.SupportsFileExtensionForResourceType(resourceType, fileExtension))
                    {
                        return false;
                    }
                }

                return IsPathInWorkspace(fullPath);
            }
            catch (ApiException)
            {
                return false;
            }
        }

        /// <summary>
        /// Get Reference from a Local Path passed in.
        /// </summary>
        /// <param name="fullPath">Local Path</param>
        /// <param name="resourceType">Resource Type</param>
        /// <returns>ExternalResourceReference</returns>
        public ExternalResourceReference GetExternalResourceReferenceFromLocalPath(string fullPath, ExternalResourceType resourceType)
        {
            try
            {
                // Extension and workspace checks always apply here, because isForFileOpen is
                // passed as false.
                if (!CanHandleLocalPath(fullPath, resourceType, false))
                {
                    return null;
                }

                T resourceItem = GetItemFromFullPath(fullPath);
                if (IsNullItem(resourceItem))
                {
                    return null;
                }

                // The reference carries the path-based information map, the item's current version
                // and its in-session path.
                return new ExternalResourceReference(GetServerId(),
                                           GetReferenceMapFromFullPath(fullPath),
                                           GetCurrentVersion(resourceItem),
                                           GetInSessionPathFromItem(resourceItem));
            }
            catch (ApiException)
            {
                // When the API fails, the reference is still built from the path alone: its
                // version is empty, and its in-session path is the server name, "://" and the path
                // in its alternate-separator form.
                string inSessionPath = ServerName + "://" + PathUtils.UseAltSeparators(fullPath);
                return new ExternalResourceReference(GetServerId(),
                                           GetReferenceMapFromFullPath(fullPath),
                                           "",
                                           inSessionPath);
            }
        }

        public virtual String GetFullPathFromJournalPath(String journalPath)
        {
            return string.Empty;
        }

        internal virtual String GetFullPathByRelativePath(Guid dsiGuid, String relativePath)
        {
            return string.Empty;
        }

        /// <summary>
        /// This option is to be used for hiding whether an ExternalResourceServer should be seen by the user in the UI, like in a place like
        /// the Revit Link Manager Dialog
        /// </summary>
        /// <returns>True if the ExternalResourceServer should not be seen in the UI and False if it should be seen in the UI</returns>
        public bool IsHiddenInUI()
        {
            return true;
        }

        public virtual bool IsResourceWellFormed(ExternalResourceReference extRef)
        {
            return false;
        }

        internal virtual String GetSavedPath(T resourceItem)
        {
            return string.Empty;
        }

        internal virtual List<string> GetSavedPaths(List<T> resourceItems)
        {
            return null;
        }

        /// <summary>
        /// Get the path of the icon for this server.
        /// </summary>
        /// <returns>The icon path</returns>
        public String GetIconPath()
        {
            // The icon is expected next to the assembly that holds the concrete server class.
            string assemblyPath = Path.GetDirectoryName(this.GetType().Assembly.Location);
            return Path.Combine(assemblyPath, "ConnectedDesktopServer.ico");
        }

        /// <summary>
        /// Get the ExternalResourceServer ID, which allows us to retrieve the ExternalResourceServer later)
        /// </summary>
        /// <returns>Returns registration ID of the ExternalResourceServer</returns>
        public Guid GetServerId()
        {
            // A fixed id, so each instance and each session reports the same server id.
            return new Guid("BADDC547-D952-4D29-AE01-16E71E75AA63");
        }

        /// <summary>
        /// Get the external service Id of ExternalResourceServer.
        /// </summary>
        /// <returns>Registered ExternalServiceId of the Service</returns>
        public ExternalServiceId GetServiceId()
        {
            return ExternalServices.BuiltInExternalServices.ExternalResourceService;
        }

        #region Properties

        /// <summary>
        /// Returns the server name
        /// </summary>
        /// <returns></returns>
        public String GetName()
        {
            return ServerName;
        }

        /// <summary>
        /// Returns the server short name
        /// </summary>
        /// <returns></returns>
        public String GetShortName()
        {
            return ServerName;
        }

        /// <summary>
        /// Returns the vendor id
        /// </summary>
        /// <returns></returns>
        public String GetVendorId()
        {
            return "ADSK";
        }

        /// <summary>
        /// Returns the description here
        /// </summary>
        /// <returns></returns>
        public String GetDescription()
        {
            return "An ExternalResourceServer providing DWGs and other file types from BIM 360.";
        }

        /// <summary>
        /// Returns the info url
        /// </summary>
        /// <returns></returns>
        public String GetInformationLink()
        {
            return "http://www.vendor.example";
        }

        #endregion

        public bool AreSameResources(IDictionary<string, string> referenceInformation1, IDictionary<string, string> referenceInformation2)
        {
            // Equal when both maps have the same count and every key of the first has an equal
            // value in the second; order doesn't matter. For example, {a:1,b:2} and {b:2,a:1} are
            // the same, but {a:1} and {a:1,b:2} differ by count.
            bool result = true;

            if (referenceInformation1.Count != referenceInformation2.Count)
            {
                result = false;
            }
            else
            {
                foreach (String key in referenceInformation1.Keys)
                {
                    // Value comparison is ordinal and case-sensitive, so "X" and "x" differ.
                    if (!referenceInformation2.ContainsKey(key) || referenceInformation1[key] != referenceInformation2[key])
                    {
                        result = false;
                        break;
                    }
                }
            }

            return result;
        }

        public virtual String GetCacheRoot()
        {
            return string.Empty;
        }

        public bool RootBelongsToServer(String rootName)
        {
            // Delegates to a hook that derived servers override; the base rejects every name.
            return IsValidDriveName(rootName);
        }

        protected internal virtual bool IsValidDriveName(string driveName)
        {
            return false;
        }

        public virtual void GetTypeSpecificServerOperations(ExternalResourceServerExtensions extensions)
        {
            // Revit links get both the open-path and shared-coordinate callbacks. CAD links get
            // only the shared-coordinate callback.
            RevitLinkOperations revitLinkOps = extensions.GetRevitLinkOperations();
            revitLinkOps.SetGetLocalPathForOpenCallback(new ConnectedDesktopDBLinkPathForOpen(this));
            revitLinkOps.SetOnLocalLinkSharedCoordinatesSavedCallback(new ConnectedDesktopDBSharedCoordinatesSaved());
            CADLinkOperations cadLinkOps = extensions.GetCADLinkOperations();
            cadLinkOps.SetOnLocalLinkSharedCoordinatesSavedCallback(new ConnectedDesktopDBSharedCoordinatesSaved());
        }
    }
}
