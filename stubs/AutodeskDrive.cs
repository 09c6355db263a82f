// Small working replacement for the desktop drive service and its client library, which can't be
// had here. The drive lives in the folder that DRIVE_ROOT names: every folder of DRIVE_ROOT/server
// is one drive (data source) as its server keeps it, and DRIVE_ROOT/workspace/NAME is that drive's
// workspace, where synced copies live. Where DRIVE_ROOT is unset or no folder, every call throws
// AutodeskDriveNotRunningException.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace AutodeskDrive.API
{
    public class ApiException : Exception
    {
        public ApiException() { }
        public ApiException(string message) : base(message) { }
    }

    public class AutodeskDriveRequiresUpdateException : ApiException { }

    public class AutodeskDriveForcedUpdateException : ApiException { }

    public class AutodeskDriveNotInstalledException : ApiException
    {
        public string InstallLocation { get; set; }
    }

    public class AutodeskDriveNotRunningException : ApiException
    {
        public AutodeskDriveNotRunningException(string message) : base(message) { }
    }

    public class AutodeskDriveApiRequiresUpdateException : ApiException { }

    public class ExecutionContext { }

    public enum Result
    {
        Succeeded,
        Failed
    }

    public class ItemId
    {
        public string Data { get; set; }
    }

    public class Item
    {
        public ItemId Id { get; set; }
        public Guid DataSourceId { get; set; }
        public string RelativePath { get; set; }
        public DateTime LastModifiedDate { get; set; }
        public bool IsOnServer { get; set; }
    }

    public class ItemWithWorkspace
    {
        public string WorkspacePath { get; set; }
        public Item Item { get; set; }
        public Result ItemResult { get; set; }
    }

    public class ItemWithPermanentId
    {
        public string PermanentId { get; set; }
        public Item Item { get; set; }
        public Result ItemResult { get; set; }
    }

    public class ItemIdWithPermanentId
    {
        public ItemId ItemId { get; set; }
        public string PermanentId { get; set; }
        public Result ItemResult { get; set; }
    }

    public class CommandResult
    {
        public Result Status { get; set; }
    }

    public class DataSourceInstance
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string DataSourceType { get; set; }
        public string WorkspaceLocation { get; set; }
    }
}

namespace AutodeskDrive.API.Proxies
{
    public class AutodeskDriveService : IDisposable
    {
        private const string LocalDriveType = "LocalFolderDrive";

        public void Dispose()
        {
        }

        private static string Root()
        {
            string root = Environment.GetEnvironmentVariable("DRIVE_ROOT");
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
                throw new AutodeskDriveNotRunningException("DRIVE_ROOT names no folder");
            return Path.GetFullPath(root);
        }

        private static IEnumerable<string> DriveNames(string root)
        {
            string server = Path.Combine(root, "server");
            if (!Directory.Exists(server))
                return Enumerable.Empty<string>();
            return Directory.GetDirectories(server).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal);
        }

        private static string ServerFolder(string root, string name)
        {
            return Path.Combine(root, "server", name);
        }

        private static string WorkspaceFolder(string root, string name)
        {
            return Path.Combine(root, "workspace", name);
        }

        /// <summary>A Guid that stays the same for the same text.</summary>
        private static Guid StableGuid(string text)
        {
            using (MD5 md5 = MD5.Create())
            {
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(text)));
            }
        }

        private static Guid DriveId(string name)
        {
            return StableGuid("drive:" + name);
        }

        private static string PermanentId(string name, string relativePath)
        {
            return StableGuid("item:" + name + "/" + relativePath).ToString();
        }

        /// <summary>
        /// A synced copy keeps its write time only to the microsecond here, so the server copy's
        /// time is given at that precision, as its synced copy will read it.
        /// </summary>
        private static DateTime ToMicroseconds(DateTime time)
        {
            return new DateTime(time.Ticks - time.Ticks % 10, time.Kind);
        }

        /// <summary>The item at a drive's relative path, where its server or workspace copy exists.</summary>
        private static Item MakeItem(string root, string name, string relativePath)
        {
            string serverCopy = Path.Combine(ServerFolder(root, name), relativePath);
            string workspaceCopy = Path.Combine(WorkspaceFolder(root, name), relativePath);
            bool onServer = File.Exists(serverCopy);
            if (!onServer && !File.Exists(workspaceCopy))
                return null;
            return new Item
            {
                Id = new ItemId { Data = name + "/" + relativePath },
                DataSourceId = DriveId(name),
                RelativePath = relativePath,
                IsOnServer = onServer,
                LastModifiedDate = onServer ? ToMicroseconds(File.GetLastWriteTime(serverCopy)) : File.GetLastWriteTime(workspaceCopy)
            };
        }

        private static Item FindByWorkspacePath(string root, string workspacePath)
        {
            string path = Path.GetFullPath(workspacePath.Replace('\\', '/'));
            foreach (string name in DriveNames(root))
            {
                string folder = WorkspaceFolder(root, name) + "/";
                if (path.StartsWith(folder, StringComparison.Ordinal))
                    return MakeItem(root, name, path.Substring(folder.Length));
            }
            return null;
        }

        /// <summary>Splits an item id's data into the drive's name and the relative path.</summary>
        private static string[] SplitId(ItemId id)
        {
            return id.Data.Split(new[] { '/' }, 2);
        }

        public static IDictionary<string, bool> AreFilesInWorkspace(List<string> paths)
        {
            string root = Root();
            var result = new Dictionary<string, bool>();
            foreach (string path in paths)
                result[path] = FindByWorkspacePath(root, path) != null;
            return result;
        }

        public DataSourceInstance[] GetDataSources(ExecutionContext context)
        {
            string root = Root();
            return DriveNames(root).Select(name => new DataSourceInstance
            {
                Id = DriveId(name),
                Name = name,
                DataSourceType = LocalDriveType,
                WorkspaceLocation = WorkspaceFolder(root, name)
            }).ToArray();
        }

        public ItemWithWorkspace[] GetItemsByWorkspacePaths(ExecutionContext context, string[] workspacePaths)
        {
            string root = Root();
            return workspacePaths.Select(path =>
            {
                Item item = FindByWorkspacePath(root, path);
                return new ItemWithWorkspace { WorkspacePath = path, Item = item, ItemResult = item != null ? Result.Succeeded : Result.Failed };
            }).ToArray();
        }

        public ItemIdWithPermanentId[] GetPermanentIds(ExecutionContext context, ItemId[] itemIds)
        {
            string root = Root();
            return itemIds.Select(id =>
            {
                string[] parts = SplitId(id);
                bool onServer = File.Exists(Path.Combine(ServerFolder(root, parts[0]), parts[1]));
                return new ItemIdWithPermanentId
                {
                    ItemId = id,
                    PermanentId = onServer ? PermanentId(parts[0], parts[1]) : null,
                    ItemResult = onServer ? Result.Succeeded : Result.Failed
                };
            }).ToArray();
        }

        public ItemWithPermanentId[] GetItemsByPermanentIds(ExecutionContext context, string[] permanentIds)
        {
            string root = Root();
            var itemsById = new Dictionary<string, Item>();
            foreach (string name in DriveNames(root))
            {
                string folder = ServerFolder(root, name);
                foreach (string file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
                {
                    string relativePath = file.Substring(folder.Length + 1);
                    itemsById[PermanentId(name, relativePath)] = MakeItem(root, name, relativePath);
                }
            }
            return permanentIds.Select(id =>
            {
                Item item;
                itemsById.TryGetValue(id, out item);
                return new ItemWithPermanentId { PermanentId = id, Item = item, ItemResult = item != null ? Result.Succeeded : Result.Failed };
            }).ToArray();
        }

        /// <summary>Copies each item's server copy into its workspace, with the server copy's write time.</summary>
        public CommandResult SyncFiles(ExecutionContext context, ItemId[] itemIds)
        {
            string root = Root();
            Result status = Result.Succeeded;
            foreach (ItemId id in itemIds)
            {
                string[] parts = SplitId(id);
                string serverCopy = Path.Combine(ServerFolder(root, parts[0]), parts[1]);
                if (!File.Exists(serverCopy))
                {
                    status = Result.Failed;
                    continue;
                }
                string workspaceCopy = Path.Combine(WorkspaceFolder(root, parts[0]), parts[1]);
                Directory.CreateDirectory(Path.GetDirectoryName(workspaceCopy));
                File.Copy(serverCopy, workspaceCopy, true);
                File.SetLastWriteTimeUtc(workspaceCopy, File.GetLastWriteTimeUtc(serverCopy));
            }
            return new CommandResult { Status = status };
        }

        /// <summary>The replacement holds no file locks, so there is nothing to release.</summary>
        public void FileClosedWithinRunningProcess(ExecutionContext context, int processId, string path)
        {
            Root();
        }
    }
}
