/*
 * Checks which server start-up registers and how the test server behaves. Start-up reads a
 * debug.ini from the journal's folder, or from the working directory when that folder has none.
 * EnableTestedConnectedDesktopServer=1 under [ConnectedDesktopServer] selects
 * ConnectedDesktopServer, while 0, "yes" or the key in another section keep AutodeskDriveServer.
 * The test server tests link a file under CDX_ROOT and check the references it builds and accepts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExternalService;
using Xunit;
using Types = Autodesk.Revit.DB.ExternalResourceTypes.BuiltInExternalResourceTypes;

namespace ConnectedDesktopDB.Tests
{
    /// <summary>Start-up's choice of server, and the test server it registers when debug.ini asks for it.</summary>
    public class StartupAndTestServerTests
    {
        /// <summary>
        /// The section and key that switch start-up to the test server.
        /// </summary>
        private const string TestServerOn = "[ConnectedDesktopServer]\nEnableTestedConnectedDesktopServer=1\n";

        [Fact]
        public void StartupRegistersTheDriveServerUnlessDebugIniAsksForTheTestServer()
        {
            var app = Host.App();
            // Without a debug.ini the drive server is registered, and shutdown succeeds before the
            // next start.
            Assert.IsType<AutodeskDriveServer>(Host.Start(app));
            Assert.Equal(ExternalDBApplicationResult.Succeeded, new ServerApp().OnShutdown(app));

            Assert.IsType<ConnectedDesktopServer>(Host.Start(Host.App(TestServerOn)));
        }

        /// <summary>
        /// A value of 0, a non-numeric value, or the key in another section each keep the drive
        /// server.
        /// </summary>
        [Theory]
        [InlineData("[ConnectedDesktopServer]\nEnableTestedConnectedDesktopServer=0\n")]
        [InlineData("[ConnectedDesktopServer]\nEnableTestedConnectedDesktopServer=yes\n")]
        [InlineData("[Other]\nEnableTestedConnectedDesktopServer=1\n")]
        public void OnlyTheValueOneSwitchesToTheTestServer(string debugIni)
        {
            Assert.IsType<AutodeskDriveServer>(Host.Start(Host.App(debugIni)));
        }

        [Fact]
        public void TheWorkingDirectorysDebugIniServesWhenTheJournalFolderHasNone()
        {
            string previous = Environment.CurrentDirectory;
            string folder = Path.Combine(Host.Root, "cwd-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "debug.ini"), TestServerOn);
            // The journal folder from Host.App has no debug.ini, so only the working directory's
            // file can select the test server; the directory is restored in finally.
            Environment.CurrentDirectory = folder;
            try
            {
                Assert.IsType<ConnectedDesktopServer>(Host.Start(Host.App()));
            }
            finally
            {
                Environment.CurrentDirectory = previous;
            }
        }

        [Fact]
        public void TheTestServerLinksLoadsAndResolvesAnImitationFile()
        {
            var server = Host.Start(Host.App(TestServerOn));
            var local = (IExternalResourceServerInternal)server;
            string path = Path.Combine(Host.CdxRoot, "site", "plan.dwg");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "imitation");

            var reference = Host.Link(server, path, Types.CADLink);
            Assert.Equal("CDX_FILE_ID", reference.GetReferenceInformation()["CDX_TYPE"]);
            Assert.Equal("Autodesk Drive://site/plan.dwg", reference.InSessionPath);
            Assert.Equal("Autodesk Drive://", ((ConnectedDesktopServer)server).GetInSessionPathFromItem(new ConnectedDesktopResItem(null)));

            var content = (LinkLoadContent)Host.Load(server, Types.CADLink, reference, new LinkLoadContent());
            Assert.Equal(ExternalResourceLoadStatus.Success, content.LoadStatus);
            // Loading points the link straight at the file under CDX_ROOT.
            Assert.Equal(path, Host.Local(content.LinkDataPath.UserVisiblePath));
            Assert.Equal(ResourceVersionStatus.Current, server.GetResourceVersionStatus(reference));
            Assert.Equal(path, Host.Local(local.GetFullPathFromJournalPath(reference.InSessionPath)));
        }

        [Fact]
        public void TheTestServerAcceptsOnlyTwoEntryReferences()
        {
            var server = Host.Start(Host.App(TestServerOn));
            Func<Dictionary<string, string>, bool> wellFormed = map => server.IsResourceWellFormed(new ExternalResourceReference(server.GetServerId(), map, "", ""));

            Assert.True(wellFormed(new Dictionary<string, string> { { "CDX_TYPE", "CDX_FILE_PATH" }, { "CDX_FILE_PATH", "/a.dwg" } }));
            Assert.False(wellFormed(new Dictionary<string, string> { { "CDX_TYPE", "CDX_FILE_ID" }, { "CDX_FILE_PATH", "/a.dwg" } }));
            Assert.False(wellFormed(new Dictionary<string, string> { { "CDX_TYPE", "OTHER" }, { "OTHER", "x" } }));
            // The three-entry id reference that the drive server accepts is rejected here.
            Assert.False(wellFormed(new Dictionary<string, string> { { "CDX_TYPE", "CDX_FILE_ID" }, { "CDX_FILE_ID", "x" }, { "CDX_SDK_VER", "2.1" } }));
        }
    }
}
