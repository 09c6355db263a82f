/*
 * Wraps calls to the drive service into static helpers that look up items by workspace path or
 * permanent id, fetch permanent ids, sync items, report closed files and resolve data source
 * instances. Each helper opens its own service proxy in a using block, so the only state shared
 * between calls is the data source array held in the default memory cache. All data source lookups
 * go through one private method that fills that cache for 30 seconds and then filters it with a
 * predicate. The logger class formats each input, output and result with the calling member's name
 * and writes it to the journal only when the debug mode allows it.
 */
using AutodeskDrive.API;
using AutodeskDrive.API.Proxies;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Caching;
using System.Runtime.CompilerServices;

namespace ConnectedDesktopDB
{
    /// <summary>
    /// Thrown by this code when a per-item service result is not Succeeded, or when a lookup that
    /// must yield one item yields none; it carries no message or data of its own.
    /// </summary>
    public class AutodeskDriveInternalException : ApiException
    {
        public AutodeskDriveInternalException() { }
    }

    /// <summary>
    /// Contains information about an Autodesk Drive Error
    /// Since Autodesk Drive Errors are not explicitly
    /// defined in a header file, this class mimics a Autodesk Drive
    /// structure that will be used to store information
    /// about a Autodesk Drive error.  It is implemented
    /// to mimic the minimal responsibilities that
    /// ExternalFileReference would provide in constructing
    /// a Dialog box.
    /// </summary>
    class AutodeskDriveErrorData
    {
        internal AutodeskDriveErrorData(AutodeskDriveErrorCode errCode, Dictionary<AutodeskDriveErrorOtherDataType, string> otherData)
        {
            ErrorCode = errCode;
            OtherData = otherData;
        }

        internal AutodeskDriveErrorCode ErrorCode { get; set; }

        //OtherData in this case will always be a help URL
        internal Dictionary<AutodeskDriveErrorOtherDataType, string> OtherData { get; set; }

        /// <summary>
        /// Static table shared by every instance, keyed by help kind; the values are the string
        /// keys as written here.
        /// </summary>
        internal static Dictionary<AutodeskDriveErrorOtherDataType, string> HelpURLs = new Dictionary<AutodeskDriveErrorOtherDataType, string>
        {
            { AutodeskDriveErrorOtherDataType.RevitUpgradeHelpkResID, "HID_REVIT_UPGRADE" },
            { AutodeskDriveErrorOtherDataType.AutodeskDriveMainHelpResID, "HID_AUTODESK_DRIVE_MAIN_HELP" },
            { AutodeskDriveErrorOtherDataType.AutodeskDriveUpgradeHelpResID, "HID_AUTODESK_DRIVE_UPGRADE" },
            { AutodeskDriveErrorOtherDataType.AutodeskDriveNotRunningHelpResID, "HID_AUTODESK_DRIVE_NOT_RUNNING" },
            { AutodeskDriveErrorOtherDataType.AutodeskDriveTroubleShootHelpResID, "HID_AUTODESK_DRIVE_UNKNOWN_ERROR" }
        };
    }

    /// <summary>
    /// A class wrapping the Autodesk Drive API.  The Autodesk Drive API is modeled
    /// on a Web Service interface meant to support generic development across
    /// multiple programming languages.
    /// </summary>
    public class AutodeskDriveAPIWrapper
    {
        /// <summary>
        /// Asks the service about a one-element list, then scans the returned pairs for a key equal
        /// to the input ignoring case and returns that pair's flag. If no returned key matches, for
        /// example because the service keyed the result by a differently formed path, the answer is
        /// false.
        /// </summary>
        public static bool IsFileInWorkspace(string fullPathToItem)
        {
            AutodeskDriveLogger.LogPath(fullPathToItem, "Input");
            var arePathsInWorkspace = AutodeskDriveService.AreFilesInWorkspace(new List<string> { fullPathToItem });
            foreach (KeyValuePair<string, bool> kvp in arePathsInWorkspace)
            {
                if (string.Compare(kvp.Key, fullPathToItem, true) == 0)
                {
                    AutodeskDriveLogger.LogBool(kvp.Value, "Output");
                    return kvp.Value;
                }
            }
            AutodeskDriveLogger.LogBool(false, "Output");
            return false;
        }

        /// <summary>
        /// Sends every path in one service call and keys the map by WorkspacePath exactly as the
        /// service returned it. Pairs whose Item is null are still added; their result code is only
        /// logged. Paths the service does not return are absent, and a path returned twice makes
        /// Dictionary.Add throw.
        /// </summary>
        public static Dictionary<string, Item> GetItemsByFullPaths(List<string> fullPathsToItem)
        {
            Dictionary<string, Item> pathToItemMap = new Dictionary<string, Item>();
            AutodeskDriveLogger.LogVoid("Enter");
            using (AutodeskDriveService proxy = new AutodeskDriveService())
            {
                ItemWithWorkspace[] fileInfo = proxy.GetItemsByWorkspacePaths(new ExecutionContext(), fullPathsToItem.ToArray<string>());
                foreach (var pathToItemPair in fileInfo)
                {
                    AutodeskDriveLogger.LogPathItemPair(pathToItemPair.WorkspacePath, pathToItemPair.Item, pathToItemPair.ItemResult, "Data");
                    pathToItemMap.Add(pathToItemPair.WorkspacePath, pathToItemPair.Item);
                }
            }
            AutodeskDriveLogger.LogVoid("Exit");
            return pathToItemMap;
        }

        public static Item GetItemByFullPath(string fullPathToItem)
        {
            // The key check is an exact, case-sensitive match against the returned WorkspacePath,
            // so null comes back both when the path is missing and when it maps to a null item.
            Dictionary<string, Item> map = GetItemsByFullPaths(new List<string> { fullPathToItem });
            if (!map.ContainsKey(fullPathToItem))
                return null;
            return map[fullPathToItem];
        }

        /// <summary>
        /// Same batching pattern as the path lookup: one call, every returned pair added under its
        /// PermanentId, null items included and a repeated id throwing on Add.
        /// </summary>
        public static Dictionary<string, Item> GetItemsByPersistableIds(List<string> permanentIds)
        {
            Dictionary<string, Item> permanentIdToItemMap = new Dictionary<string, Item>();
            AutodeskDriveLogger.LogVoid("Enter");
            using (AutodeskDriveService proxy = new AutodeskDriveService())
            {
                ItemWithPermanentId[] itemInfo = proxy.GetItemsByPermanentIds(new ExecutionContext(), permanentIds.ToArray<string>());
                foreach (var itemInfoPair in itemInfo)
                {
                    AutodeskDriveLogger.LogPermanentIdItemPair(itemInfoPair.PermanentId, itemInfoPair.Item, itemInfoPair.ItemResult, "Data");
                    permanentIdToItemMap.Add(itemInfoPair.PermanentId, itemInfoPair.Item);
                }
            }
            AutodeskDriveLogger.LogVoid("Exit");
            return permanentIdToItemMap;
        }

        public static Item GetItemByPersistableId(string permanentId)
        {
            Dictionary<string, Item> map = GetItemsByPersistableIds(new List<string> { permanentId });
            if (!map.ContainsKey(permanentId))
                return null;
            return map[permanentId];
        }

        /// <summary>
        /// Requests the permanent id for one item; item must be non-null because item.Id is read.
        /// The first pair with a failed result throws before its id is compared. Otherwise the id
        /// of the pair whose ItemId.Data equals the input's is returned, and null is returned when
        /// no pair matches.
        /// </summary>
        public static string GetPermanentIdByItem(Item item)
        {
            using (AutodeskDriveService proxy = new AutodeskDriveService())
            {
                AutodeskDriveLogger.LogItem(item, "Input");
                ItemIdWithPermanentId[] itemIdInfo = proxy.GetPermanentIds(new ExecutionContext(), new ItemId[] { item.Id });
                foreach (var itemIdInfoPair in itemIdInfo)
                {
                    if (itemIdInfoPair.ItemResult != Result.Succeeded)
                        throw new AutodeskDriveInternalException();

                    if (itemIdInfoPair.ItemId.Data.Equals(item.Id.Data))
                    {
                        AutodeskDriveLogger.LogPermanentId(itemIdInfoPair.PermanentId, "Output");
                        return itemIdInfoPair.PermanentId;
                    }
                }
            }
            AutodeskDriveLogger.LogPermanentId("<No Permanend id>", "Output");
            return null;
        }

        internal static void FileClosedWithinRunningProcess(string path)
        {
            using (AutodeskDriveService proxy = new AutodeskDriveService())
            {
                AutodeskDriveLogger.LogPath(path, "Input");
                // The current process id is sent with the path so the service can tie the close to
                // this process.
                proxy.FileClosedWithinRunningProcess(new ExecutionContext(),
                    System.Diagnostics.Process.GetCurrentProcess().Id, path);
                AutodeskDriveLogger.LogVoid("Output");
            }
        }

        internal static void SyncItem(Item item)
        {
            using (AutodeskDriveService proxy = new AutodeskDriveService())
            {
                AutodeskDriveLogger.LogItem(item, "Input");
                // The command result is only logged; a failed sync does not throw here.
                var result = proxy.SyncFiles(new ExecutionContext(), new ItemId[] { item.Id });
                AutodeskDriveLogger.LogCommandResult(result, "Output");
            }
        }

        internal static void SyncItems(List<Item> items)
        {
            using (AutodeskDriveService proxy = new AutodeskDriveService())
            {
                // Groups items by data source so each SyncFiles call carries ids from one source
                // only; three items from source A and two from source B give two calls, with three
                // and two ids. Every item must be non-null, since DataSourceId is read on each
                // one.
                var itemGroups =
                    from item in items
                    group item by item.DataSourceId into groupedItems
                    select groupedItems;

                foreach (var itemGrouping in itemGroups)
                {
                    if (itemGrouping != null)
                    {
                        var itemIds = itemGrouping.Select(i => i.Id);
                        if (itemIds.Any())
                        {
                            var result = proxy.SyncFiles(new ExecutionContext(), itemIds.ToArray());
                            AutodeskDriveLogger.LogCommandResult(result, "Output");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the matching data source's WorkspaceLocation, or an empty string when no source
        /// matches or its location is null.
        /// </summary>
        public static string GetRootPath(Guid dsiGuid)
        {
            DataSourceInstance dsi = GetDataSourceInstanceById(dsiGuid);
            return dsi?.WorkspaceLocation ?? String.Empty;
        }

        /// <summary>
        /// Returns false for every path.
        /// </summary>
        public static bool IsPathManagedByConnectedDesktop(string diskPath)
        {
            return false;
        }

        private static DataSourceInstance GetDataSourceInstance(Func<DataSourceInstance, bool> predicate)
        {
            // Autodesk.Revit.Exceptions.InvalidOperationException will sometimes bubble up and causes crash on Isolated APIs. This is the best option but result might be stale. 
            ObjectCache cache = MemoryCache.Default;
            // One cache entry serves all three lookup kinds, so within its lifetime the name, type
            // and id lookups all read the same snapshot.
            DataSourceInstance[] dsis = cache["DataSourceInstance"] as DataSourceInstance[];
            if (dsis == null)
            {
                using (AutodeskDriveService proxy = new AutodeskDriveService())
                {
                    try
                    {
                        // Fetched only on a cache miss; after that, calls within 30 seconds make
                        // no service request.
                        dsis = proxy.GetDataSources(new ExecutionContext());
                    }
                    catch (ApiException)
                    {
                        // If Connected Desktop did not get triggered yet, we will get this exception
                        // In this case, we would like to return an empty enumerable
                        dsis = new DataSourceInstance[0];
                    }

                    // Store data in the cache
                    DateTimeOffset dto = DateTimeOffset.UtcNow.AddSeconds(30);

                    // Absolute expiration: the entry is dropped 30 seconds after it is set,
                    // however often it is read.
                    cache.Set("DataSourceInstance", dsis, dto);
                }
            }
            
            if (dsis == null)
                return null;
            
            // SingleOrDefault returns null when nothing matches and throws
            // InvalidOperationException when more than one instance matches.
            return dsis.Where(predicate).SingleOrDefault();
        }
            
        public static DataSourceInstance GetDataSourceInstanceByType(string dataSourceType)
        {
            // string.Compare with two arguments is case-sensitive and culture-sensitive, so
            // "Drive" and "drive" count as different types.
            return GetDataSourceInstance(dsi => string.Compare(dsi.DataSourceType, dataSourceType) == 0);
        }

        public static DataSourceInstance GetDataSourceInstanceByName(string dataSourceName)
        {
            return GetDataSourceInstance(dsi => string.Compare(dsi.Name, dataSourceName) == 0);
        }

        public static DataSourceInstance GetDataSourceInstanceById(Guid dsiGuid)
        {
            return GetDataSourceInstance(dsi => dsi.Id == dsiGuid);
        }
    }

    /// <summary>
    /// Every public method builds a text fragment and passes it, with the caller's name filled in
    /// by CallerMemberName, to one private writer.
    /// </summary>
    public class AutodeskDriveLogger
    {
        /// <summary>
        /// Returns before building anything unless the logger debug mode is on. Lines look like
        /// "AutodeskDriveLogger:IsFileInWorkspace:Output: bool = True".
        /// </summary>
        private static void LogString(string function, string type, string str)
        {
            if (!Autodesk.Revit.DB.ExternalResourceReferenceDebugModes.AllowAutodeskDriveLogger())
                return;
            
            String result = "AutodeskDriveLogger:" + function + ":"
                + type + ": " + str;
            
            ConnectedDesktopUtils.Application.WriteJournalComment(result, true);
        }

        public static void LogVoid(string type, [CallerMemberName] string function = "")
        {
            LogString(function, type, "<void>");
        }

        public static void LogBool(bool value, string type, [CallerMemberName] string function = "")
        {
            LogString(function, type, "bool = " + value.ToString());
        }

        public static void LogItem(Item item, string type, [CallerMemberName] string function = "")
        {
            // A null item is logged as "<null>" instead of dereferencing it.
            string itemPath = item == null ? "<null>" : item.RelativePath;
            LogString(function, type, "Item.RelativePath = " + itemPath);
        }

        public static void LogPath(string path, string type, [CallerMemberName] string function = "")
        {
            LogString(function, type, "Path = " + path);
        }

        public static void LogPermanentId(string permanentId, string type, [CallerMemberName] string function = "")
        {
            LogString(function, type, "PermanentId = " + permanentId);
        }

        public static void LogPathItemPair(string path, Item item, Result itemResult, string type, [CallerMemberName] string function = "")
        {
            string itemPath = item == null ? "<null>" : item.RelativePath;
            LogString(function, type, "Path = " + path + ", Item = " + itemPath + ", Result = " + itemResult.ToString());
        }

        public static void LogPermanentIdItemPair(string permanentId, Item item, Result itemResult, string type, [CallerMemberName] string function = "")
        {
            string itemPath = item == null ? "<null>" : item.RelativePath;
            LogString(function, type, "PermanentId = " + permanentId + ", Item = " + itemPath + ", Result = " + itemResult.ToString());
        }

        public static void LogCommandResult(CommandResult result, string type, [CallerMemberName] string function = "")
        {
            // result must be non-null, since its Status is read.
            LogString(function, type, "CommandResult = " + result.Status.ToString());
        }
    }
}
