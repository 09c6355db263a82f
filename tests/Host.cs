using System;
using System.IO;
using System.Linq;
using System.Runtime.Caching;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExternalService;
using Xunit;

// The add-in keeps static state (the server maps and the data source cache): one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ConnectedDesktopDB.Tests
{
    /// <summary>
    /// Plays the host's part for the tests: one drive "Proj" under a temporary DRIVE_ROOT and one
    /// imitation root under CDX_ROOT for the whole run, and start-up as the host does it.
    /// </summary>
    static class Host
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "cddb-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string DriveRoot = Path.Combine(Root, "drive");
        public static readonly string CdxRoot = Path.Combine(Root, "cdx");

        static Host()
        {
            Directory.CreateDirectory(Path.Combine(DriveRoot, "server", "Proj"));
            Directory.CreateDirectory(CdxRoot);
            Environment.SetEnvironmentVariable("DRIVE_ROOT", DriveRoot);
            Environment.SetEnvironmentVariable("CDX_ROOT", CdxRoot);
        }

        /// <summary>A host session whose journal lies in a new folder, with that folder's debug.ini if given.</summary>
        public static ControlledApplication App(string debugIni = null)
        {
            string folder = Path.Combine(Root, "journal-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            if (debugIni != null)
                File.WriteAllText(Path.Combine(folder, "debug.ini"), debugIni);
            return new ControlledApplication(Path.Combine(folder, "journal.txt"));
        }

        /// <summary>Starts the add-in and returns the server that it registered.</summary>
        public static IExternalResourceServer Start(ControlledApplication app)
        {
            MemoryCache.Default.Remove("DataSourceInstance");
            Assert.Equal(ExternalDBApplicationResult.Succeeded, new ServerApp().OnStartup(app));
            return (IExternalResourceServer)ExternalServiceRegistry.GetService(ExternalServices.BuiltInExternalServices.ExternalResourceService).GetServers().Last();
        }

        public static IExternalResourceServer StartDrive()
        {
            return Start(App());
        }

        public static string Workspace(string name)
        {
            return Path.Combine(DriveRoot, "workspace", "Proj", name);
        }

        public static string Server(string name)
        {
            return Path.Combine(DriveRoot, "server", "Proj", name);
        }

        /// <summary>Puts a file on the drive's server and returns its workspace path.</summary>
        public static string OnServer(string name, string text = "server copy")
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Server(name)));
            File.WriteAllText(Server(name), text);
            return Workspace(name);
        }

        public static string InWorkspace(string name, string text = "local copy")
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Workspace(name)));
            File.WriteAllText(Workspace(name), text);
            return Workspace(name);
        }

        /// <summary>Makes the server copy newer, as a change on the drive's server does.</summary>
        public static void ChangeOnServer(string name)
        {
            File.WriteAllText(Server(name), "changed on the server");
            File.SetLastWriteTime(Server(name), DateTime.Now.AddMinutes(5));
        }

        /// <summary>The add-in gives local paths with backslashes; this is the same path as this machine writes it.</summary>
        public static string Local(string path)
        {
            return Path.GetFullPath(path.Replace('\\', '/'));
        }

        public static ExternalResourceReference Link(IExternalResourceServer server, string path, ExternalResourceType type)
        {
            return ((IExternalResourceServerInternal)server).GetExternalResourceReferenceFromLocalPath(path, type);
        }

        public static ExternalResourceLoadContent Load(IExternalResourceServer server, ExternalResourceType type, ExternalResourceReference reference,
            ExternalResourceLoadContent content, Guid loadRequestId = default(Guid))
        {
            server.LoadResource(loadRequestId == Guid.Empty ? Guid.NewGuid() : loadRequestId, type, reference, new ExternalResourceLoadContext(), content);
            return content;
        }
    }
}
