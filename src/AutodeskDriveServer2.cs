/*
 * Adapts the drive service to a generic server base class by wrapping service items in
 * AutodeskDriveItem and translating between external resource references, session paths, journal
 * paths and disk paths. A reference carries a "CDX_TYPE" entry naming which of its keys holds the
 * lookup value, a permanent id or a full path. Lookups group references by that type and make one
 * batch call per type through the wrapper, then hand each resolved item to a callback. Saving goes
 * the other way: a full path is resolved to an item on the server and stored as an id reference,
 * or as a path reference when no permanent id is found. Data source names and root folders come
 * from the wrapper's cached data source lookups.
 */
using AutodeskDrive.API;
using AutodeskDrive.API.Proxies;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ConnectedDesktopDB
{
    /// <summary>
    /// Class that represents data for an AutodeskDrive Item
    /// </summary>
    class AutodeskDriveItem
    {
        internal AutodeskDriveItem(Item item)
        {
            // The wrapped item may be null; IsNullItem treats a null wrapper and a null item
            // alike.
            m_item = item;
        }

        internal Item m_item { get; }
    }

    class AutodeskDriveServer : AutodeskDriveServerBase<AutodeskDriveItem, string>
    {
        // Delegate used by GetItems to call
        // APIs that take AutodeskDrive Ids as an argument
        // or APIs that take AutodeskDrive FullPath.  
        // See the calling method for specifics
        private delegate Dictionary<string, Item> APIFunc(List<string> args);

        /// <summary>
        /// Called once for each reference whose id was found in the returned map; the item can
        /// still be null when the service returned a null item for it.
        /// </summary>
        private delegate void VisitItemFunc(ResourceRefData err, Item item);

        /// <summary>
        /// The version string is built from the item's LastModifiedDate, so any change to that date
        /// counts as a new version; a null item falls back to the base class.
        /// </summary>
        protected override string GetCurrentVersion(AutodeskDriveItem resourceItem)
        {
            if (resourceItem != null && resourceItem.m_item != null)
            {
                // get ticks from the item. use the general util for formatting the string we use for version
                DateTime lastModifiedDate = resourceItem.m_item.LastModifiedDate;
                return GetVersionFromTime(lastModifiedDate);
            }

            return base.GetCurrentVersion(resourceItem);
        }

        internal override bool CanDoBatchLoad()
        {
            return true;
        }

        /// <summary>
        /// Returns an empty string when the item is null or its data source is not found or has no
        /// name; the relative path's separators are converted by PathUtils.UseAltSeparators.
        /// </summary>
        internal override string GetInSessionPathFromItem(AutodeskDriveItem item)
        {
            if (IsNullItem(item))
                return string.Empty;

            string dataSourceName = AutodeskDriveAPIWrapper.GetDataSourceInstanceById(item.m_item.DataSourceId)?.Name;
            if (string.IsNullOrEmpty(dataSourceName))
                return string.Empty;

            string relativePath = PathUtils.UseAltSeparators(item.m_item.RelativePath);

            // Session path has AutodeskDrive:// prefix ahead of the relative path.  This allows
            // it to be unique across different servers.
            // e.g. AutodeskDrive://Myworkspace/Projects/Model.rvt
            // "AutodeskDrive" == dataSourceName
            // "Projects/Model.rvt == RelativePath
            return dataSourceName + "://" + relativePath;
        }

        public override string GetFullPathFromJournalPath(string journalPath)
        {
            var tokens = journalPath.Split(new string[] { "://" }, StringSplitOptions.None);
            var relativePath = tokens[1];
            string dataSourceName = tokens[0];
            DataSourceInstance dataSource = AutodeskDriveAPIWrapper.GetDataSourceInstanceByName(dataSourceName);
            if (dataSource == null)
                return string.Empty;

            return PathUtils.UseDirectorySeparators(
                GetFullPathByRelativePath(dataSource.Id, relativePath));
        }

        /// <summary>
        /// When the data source is unknown the root is empty and Path.Combine returns the relative
        /// path alone; a rooted relative path also replaces the root.
        /// </summary>
        internal override string GetFullPathByRelativePath(Guid dsiGuid, string relativePath)
        {
            string rootFolder = AutodeskDriveAPIWrapper.GetRootPath(dsiGuid);
            return Path.Combine(rootFolder, relativePath);
        }

        /// <summary>
        /// Climbs parents until GetDirectoryName yields null or empty, so "C:\a\b\c.rvt" gives
        /// "C:\" and "a\b\c" gives "a".
        /// </summary>
        private static string GetFirstFolder(string path)
        {
            do
            {
                string parent = Path.GetDirectoryName(path);
                if (String.IsNullOrEmpty(parent))
                {
                    break;
                }

                path = parent;
            } while (true);

            return path;
        }

        /// <summary>
        /// Any exception during the lookup, including one from the service, is reported as an
        /// invalid name.
        /// </summary>
        protected internal override bool IsValidDriveName(string driveName)
        {
            try
            {
                DataSourceInstance dataSourceInstance = AutodeskDriveAPIWrapper.GetDataSourceInstanceByName(driveName);
                return dataSourceInstance != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        internal override bool IsNullItem(AutodeskDriveItem resourceItem)
        {
            return (resourceItem == null || resourceItem.m_item == null);
        }

        /// <summary>
        /// Runs the batch path with a one-element list. Single throws InvalidOperationException
        /// when the visit produced no item, for example when the service did not return the
        /// reference's id, and a null item throws the internal exception.
        /// </summary>
        internal override AutodeskDriveItem GetItemFromExternalResourceReference(Autodesk.Revit.DB.ExternalResourceReference resourceReference)
        {
            var list = new List<ResourceRefData>();
            list.Add(
                new ResourceRefData
                {
                    ResRef = resourceReference
                }
            );

            List<AutodeskDriveItem> result = GetItemsFromExternalResourceReferences(list);
            var item = result.Single();
            if (IsNullItem(item))
                throw new AutodeskDriveInternalException();

            return item;
        }

        /// <summary>
        /// Maps each supported CDX_TYPE value to the batch lookup that understands it. References
        /// of any other type are grouped but never visited, and references whose id is absent from
        /// the returned map are skipped.
        /// </summary>
        void VisitItemsByExternalResourceReferences(List<ResourceRefData> resourceRefData, VisitItemFunc visitFunc)
        {
            var dict = new Dictionary<string, APIFunc>();
            dict.Add("CDX_FILE_ID"      , AutodeskDriveAPIWrapper.GetItemsByPersistableIds);
            dict.Add("CDX_FILE_PATH"    , AutodeskDriveAPIWrapper.GetItemsByFullPaths);

            // Group ResourceRefData by the type of id, separating items with AutodeskDrive Ids
            // from items with AutodeskDrive Full Path
            var grouped = 
            from resRefData in resourceRefData
            group resRefData by resRefData.ResRef.GetReferenceInformation()["CDX_TYPE"] into grp
            select new { grp.Key, List = grp.ToList() };
            var groupedDictionary = grouped.ToDictionary(grp => grp.Key, grp => grp.List);

            // Now for each grouping, we can call our API to get the Autodesk Drive Item for each Id
            // in the grouping, then call visitFunc on each entry for that Id
            foreach(KeyValuePair<string,APIFunc> kvp in dict)
            {
                string type = kvp.Key;
                var func = kvp.Value;
                if (groupedDictionary.ContainsKey(type))
                {
                    // Get the list, create the parameter, and make the call
                    var list = groupedDictionary[type];
                    // Collects the value stored under the key named by the type; a reference
                    // {CDX_TYPE: CDX_FILE_ID, CDX_FILE_ID: X} contributes X.
                    var typeIDs = (from resRef in list select resRef.ResRef.GetReferenceInformation()[type]).ToList();
                    Dictionary<string, Item> idToItemMap = func(typeIDs);

                    // For each itemID/result pair, we can call our visitFunc
                    list.ForEach(resRef =>
                    {
                        var typeID = resRef.ResRef.GetReferenceInformation()[type];
                        if( idToItemMap.ContainsKey(typeID) )
                        {
                            var item = idToItemMap[typeID];
                            visitFunc(resRef, item);
                        }
                    });
                }
            }
        }

        /// <summary>
        /// References with null items are left out. As a side effect each kept reference gets its
        /// FilePath set from the base class's server path for the item.
        /// </summary>
        internal override List<ItemAndRef> GetItemsAndRefs(List<ResourceRefData> loadReqIdERRs)
        {
            // just build the list of external resource references and items. Our base class will do most of the work for us
            var listOut = new List<ItemAndRef>();

            VisitItemFunc func =
            (ResourceRefData resourceRefData, Item item) =>
            {
                if (item != null && resourceRefData != null)
                {
                    var driveItem = new AutodeskDriveItem(item);
                    resourceRefData.FilePath = BuildFullServerPath(driveItem);
                    listOut.Add(new ItemAndRef()
                    {
                        Item = driveItem,
                        Ref = resourceRefData
                    });
                }
            };
            VisitItemsByExternalResourceReferences(loadReqIdERRs, func);
            return listOut;
        }

        /// <summary>
        /// Unlike GetItemsAndRefs, null items are wrapped and kept, so callers must check
        /// IsNullItem on each entry.
        /// </summary>
        internal override List<AutodeskDriveItem> GetItemsFromExternalResourceReferences(List<ResourceRefData> resourceRefData)
        {
            var items = new List<AutodeskDriveItem>();

            VisitItemFunc func =
            (ResourceRefData resRef, Item item) =>
            {
                items.Add(new AutodeskDriveItem(item));
            };

            VisitItemsByExternalResourceReferences(resourceRefData, func);

            return items;
        }

        internal override AutodeskDriveItem GetItemFromFullPath(string fullPath)
        {
            AutodeskDriveItem driveData = new AutodeskDriveItem(AutodeskDriveAPIWrapper.GetItemByFullPath(fullPath));
            if (driveData.m_item != null)
                return driveData;
            return null;
        }

        internal override bool IsPathInWorkspace(string fullPath)
        {
            return AutodeskDriveAPIWrapper.IsFileInWorkspace(fullPath);
        }

        /// <summary>
        /// Null items are dropped, so the result can be shorter than the input and positions do not
        /// line up with the given paths.
        /// </summary>
        internal override List<AutodeskDriveItem> GetItemsFromFullPaths(List<string> fullPaths)
        {
            var itemList = new List<AutodeskDriveItem>();
            var fileToItemInfoMap = AutodeskDriveAPIWrapper.GetItemsByFullPaths(fullPaths);
            foreach (var kvp in fileToItemInfoMap)
            {
                if (kvp.Value != null)
                {
                    itemList.Add(new AutodeskDriveItem(kvp.Value));
                }
            }
            return itemList;
        }

        internal override void FileClosedWithinRunningProcess(string path)
        {
            AutodeskDriveAPIWrapper.FileClosedWithinRunningProcess(path);
        }

        internal override void SyncItem(AutodeskDriveItem item)
        {
            // item must be non-null, since m_item is read.
            AutodeskDriveAPIWrapper.SyncItem(item.m_item);
        }

        internal override void SyncItems(List<AutodeskDriveItem> autodeskDriveItems)
        {
            // Wrappers are unpacked as is; a wrapper holding a null item reaches the wrapper's
            // grouping, which reads DataSourceId on it.
            var items = new List<Item>();
            foreach(var driveItem in autodeskDriveItems)
            {
                items.Add(driveItem.m_item);
            }
            AutodeskDriveAPIWrapper.SyncItems(items);
        }
        /// <summary>
        /// Returns null when the service reports no matching id, and throws the internal exception
        /// on a failed per-item result.
        /// </summary>
        internal static string GetGuidFromItem(AutodeskDriveItem item)
        {
            return AutodeskDriveAPIWrapper.GetPermanentIdByItem(item.m_item);
        }

        /// <summary>
        /// Returns null when the path does not resolve, when the item is not on the server, or when
        /// any ApiException is thrown, which includes the internal exception type.
        /// </summary>
        internal AutodeskDriveItem GetItemForSerializationFromFullPath(string fullPath)
        {
            try
            {
                AutodeskDriveItem itemData = GetItemFromFullPath(fullPath);
                if (itemData == null)
                    return null;
                if (!itemData.m_item.IsOnServer)
                    return null;

                return itemData;
            }
            catch (ApiException)
            {
            }
            return null;
        }


        internal override Dictionary<string, string> GetReferenceMapFromFullPath(string fullPath)
        {
            AutodeskDriveItem item = GetItemForSerializationFromFullPath(fullPath);
            // An item without a permanent id falls back to a path reference like one not found.
            string permanentId = IsNullItem(item) ? null : GetGuidFromItem(item);
            Dictionary<string, string> map = new Dictionary<string, string>();
            // An id reference ends up as {CDX_TYPE: CDX_FILE_ID, CDX_FILE_ID: id, CDX_SDK_VER:
            // 2.1}; a path reference stores fullPath exactly as given.
            if (permanentId != null)
            {
                map["CDX_TYPE"] = "CDX_FILE_ID";
                map["CDX_FILE_ID"] = permanentId;
            }
            else
            {
                Autodesk.Revit.DB.ExternalResourceReferenceDebugModes.PostDebugWarnMessage("Could not get permanent id", "Sam Example", "12/20/2017");
                map["CDX_TYPE"] = "CDX_FILE_PATH";
                map["CDX_FILE_PATH"] = fullPath;
            }

            // The version key is added to both forms, and IsResourceWellFormed rejects references
            // without it.
            map["CDX_SDK_VER"] = "2.1";
            return map;
        }

        /// <summary>
        /// Requires the version key, the type key and an entry keyed by the type's value: CDX_TYPE
        /// = CDX_FILE_PATH needs a CDX_FILE_PATH entry. Any type value passes this check as long as
        /// its entry exists.
        /// </summary>
        public override bool IsResourceWellFormed(Autodesk.Revit.DB.ExternalResourceReference extRef)
        {
            var navData = extRef.GetReferenceInformation();
            // Verify the version is present
            if (!navData.ContainsKey("CDX_SDK_VER"))
                return false;

            // Verify the type is present, along with an entry for that type
            if (!navData.ContainsKey("CDX_TYPE"))
                return false;
            var type = navData["CDX_TYPE"];
            if (!navData.ContainsKey(type))
                return false;

            return true;
        }

        internal override string GetSavedPath(AutodeskDriveItem resourceItem)
        {
            if (IsNullItem(resourceItem))
            {
                return "";
            }
            
            // Joins root and relative path with "/" and converts no separators; an unknown data
            // source gives an empty root, so the result starts with "/".
            var root = AutodeskDriveAPIWrapper.GetRootPath(resourceItem.m_item.DataSourceId);
            return root + "/" + resourceItem.m_item.RelativePath;
        }

        internal override List<string> GetSavedPaths(List<AutodeskDriveItem> resourceItems)
        {
            var paths = new List<string>();
            foreach (var item in resourceItems)
            {
                // Null items are skipped, so the returned list can be shorter than the input.
                if (IsNullItem(item))
                {
                    continue;
                }
                var root = AutodeskDriveAPIWrapper.GetRootPath(item.m_item.DataSourceId);
                paths.Add(root + "/" + item.m_item.RelativePath);
             }
            return paths;
        }
    }
}
