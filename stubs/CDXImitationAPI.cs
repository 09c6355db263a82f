// Small working replacement for the imitation API that the test server runs over. Its root is the
// folder that CDX_ROOT names, and every file under it is on the imitation's server. Where CDX_ROOT
// is unset or no folder, every call throws ConnectedDesktopNotInstalledException.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace InternalCDXAPI
{
    public class ConnectedDesktopNotInstalledException : Exception
    {
        public ConnectedDesktopNotInstalledException(string message) : base(message) { }
    }

    public class Item
    {
        public string RelativePath { get; set; }
        public DateTime LastModifiedDate { get; set; }
        public bool IsOnServer { get; set; }
        public string PersistableId { get; set; }
    }

    public static class CDXImitationAPI
    {
        private static string Root()
        {
            string root = Environment.GetEnvironmentVariable("CDX_ROOT");
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
                throw new ConnectedDesktopNotInstalledException("CDX_ROOT names no folder");
            return Path.GetFullPath(root);
        }

        private static string PersistableId(string relativePath)
        {
            using (MD5 md5 = MD5.Create())
            {
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(relativePath))).ToString();
            }
        }

        private static Item MakeItem(string root, string file)
        {
            string relativePath = file.Substring(root.Length + 1);
            return new Item
            {
                RelativePath = relativePath,
                LastModifiedDate = File.GetLastWriteTime(file),
                IsOnServer = true,
                PersistableId = PersistableId(relativePath)
            };
        }

        public static Item GetItemByFullPath(string path)
        {
            string root = Root();
            string file = Path.GetFullPath(path.Replace('\\', '/'));
            if (!file.StartsWith(root + "/", StringComparison.Ordinal) || !File.Exists(file))
                return null;
            return MakeItem(root, file);
        }

        public static Item GetItemByPersistableId(string id)
        {
            string root = Root();
            return Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
                .Select(file => MakeItem(root, file))
                .FirstOrDefault(item => item.PersistableId == id);
        }

        public static string GetRootPathByRelativePath(string relativePath)
        {
            return Root();
        }

        public static string GetRootPath(Item item)
        {
            return Root();
        }
    }
}
