/*
 * Exercises the drive server through the entry points the host uses. Each test starts the add-in
 * with Host.StartDrive, creates files in the temporary drive's server or workspace folders, and
 * turns a local path into a reference with Host.Link before loading, checking or resolving that
 * reference. Host.OnServer writes only the server copy and returns the workspace path, so many
 * tests begin with a workspace file that does not exist yet. Some tests flip static debug switches
 * or environment variables and restore them in finally blocks, because later tests in the serial
 * run share that state.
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
    /// <summary>The drive server, started and driven as the host does it.</summary>
    public class DriveServerTests
    {
        [Fact]
        public void LinksAServerFileByIdAndAWorkspaceOnlyFileByPath()
        {
            var server = Host.StartDrive();
            var local = (IExternalResourceServerInternal)server;
            // onServer has only a server copy and workspaceOnly has only a workspace copy; the
            // first is expected to link by file id and the second by path.
            string onServer = Host.OnServer("link/plan.dwg");
            string workspaceOnly = Host.InWorkspace("draft.dwg");

            // The path is accepted while only its server copy exists; the extension test below
            // shows that a path with neither copy is refused.
            Assert.True(local.CanHandleLocalPath(onServer, Types.CADLink, false));
            var byId = Host.Link(server, onServer, Types.CADLink);
            Assert.Equal("CDX_FILE_ID", byId.GetReferenceInformation()["CDX_TYPE"]);
            Assert.True(Guid.TryParse(byId.GetReferenceInformation()["CDX_FILE_ID"], out _));
            // Version holds a tick count of the server copy's last write time. It may sit up to 9
            // ticks below that time and never above it, so for a write time of 1000 ticks,
            // versions 991 through 1000 pass.
            Assert.InRange(File.GetLastWriteTimeUtc(Host.Server("link/plan.dwg")).Ticks - long.Parse(byId.Version), 0, 9);
            // The in-session path is the drive root name, then "://", then the path relative to
            // the workspace with backslashes.
            Assert.Equal("Proj://link\\plan.dwg", byId.InSessionPath);

            var byPath = Host.Link(server, workspaceOnly, Types.CADLink);
            Assert.Equal("CDX_FILE_PATH", byPath.GetReferenceInformation()["CDX_TYPE"]);
            // A path reference stores the workspace path exactly as it was given.
            Assert.Equal(workspaceOnly, byPath.GetReferenceInformation()["CDX_FILE_PATH"]);
            Assert.Equal("Proj://draft.dwg", byPath.InSessionPath);
        }

        [Fact]
        public void LoadingALinkSyncsItsServerCopyAndTracksItsVersion()
        {
            var server = Host.StartDrive();
            string path = Host.OnServer("site.dwg");
            var reference = Host.Link(server, path, Types.CADLink);

            // Host.Load hands back the content object it passed in, so the cast reads what
            // LoadResource filled in.
            var content = (LinkLoadContent)Host.Load(server, Types.CADLink, reference, new LinkLoadContent());

            Assert.Equal(ExternalResourceLoadStatus.Success, content.LoadStatus);
            Assert.Equal(reference.Version, content.Version);
            // UserVisiblePath comes back with backslashes; Host.Local normalises it before the
            // comparison with the workspace path.
            Assert.Equal(path, Host.Local(content.LinkDataPath.UserVisiblePath));
            // Before the load only the server copy existed, so the workspace file's text shows
            // that the load copied it down.
            Assert.Equal("server copy", File.ReadAllText(path));
            Assert.Equal(ResourceVersionStatus.Current, server.GetResourceVersionStatus(reference));

            // ChangeOnServer moves the server copy's write time five minutes ahead, so the version
            // saved in the reference no longer matches it.
            Host.ChangeOnServer("site.dwg");
            Assert.Equal(ResourceVersionStatus.OutOfDate, server.GetResourceVersionStatus(reference));
        }

        [Fact]
        public void LoadingAKeynoteTableReadsItsEntries()
        {
            var server = Host.StartDrive();
            // Each line holds a key, its text and an optional parent key, separated by tabs; "A1"
            // names "A" as its parent.
            string path = Host.OnServer("keynotes.txt", "A\tWalls\nA1\tBrick\tA\n");
            var reference = Host.Link(server, path, Types.KeynoteTable);

            var content = (KeyBasedTreeEntriesLoadContent)Host.Load(server, Types.KeynoteTable, reference, new KeyBasedTreeEntriesLoadContent());

            Assert.Equal(ExternalResourceLoadStatus.Success, content.LoadStatus);
            // Entries come back in file order.
            Assert.Equal(new[] { "A", "A1" }, new[] { content.Entries[0].Key, content.Entries[1].Key });
            Assert.Equal("A", content.Entries[1].ParentKey);
        }

        [Fact]
        public void ABatchLoadReportsEachRequestByItsState()
        {
            var server = Host.StartDrive();
            var local = (IExternalResourceServerInternal)server;
            // outOfDate is linked before its server copy changes, so its version is the old one
            // captured as oldVersion.
            var outOfDate = Host.Link(server, Host.OnServer("batch/old.dwg"), Types.CADLink);
            Host.ChangeOnServer("batch/old.dwg");
            // current and decal are never loaded, so neither has a workspace copy; gone loses its
            // server copy after it is linked.
            var current = Host.Link(server, Host.OnServer("batch/current.dwg"), Types.CADLink);
            var decal = Host.Link(server, Host.OnServer("batch/decal.png"), Types.DecalMap);
            var gone = Host.Link(server, Host.OnServer("batch/gone.dwg"), Types.CADLink);
            File.Delete(Host.Server("batch/gone.dwg"));
            string oldVersion = outOfDate.Version;
            var requests = new List<ExternalResourceLoadData>
            {
                new ExternalResourceLoadData(Guid.NewGuid(), Types.CADLink, outOfDate, new LinkLoadContent()),
                new ExternalResourceLoadData(Guid.NewGuid(), Types.CADLink, current, new LinkLoadContent()),
                new ExternalResourceLoadData(Guid.NewGuid(), Types.DecalMap, decal, new LinkLoadContent()),
                new ExternalResourceLoadData(Guid.NewGuid(), Types.CADLink, gone, new LinkLoadContent()),
            };

            // PreProcessResources sees all four requests before any load. Each load then reuses
            // its request's id, and the error lookup at the end reads by that same id.
            Assert.True(local.SupportBatchLoad());
            local.PreProcessResources(requests);
            var contents = new List<ExternalResourceLoadContent>();
            foreach (var request in requests)
                contents.Add(Host.Load(server, request.ExternalResourceType, request.GetExternalResourceReference(), new LinkLoadContent(), request.GetLoadRequestId()));

            Assert.Equal(ExternalResourceLoadStatus.Success, contents[0].LoadStatus);
            Assert.True(contents[0].IsDownloaded);
            // The reference held by the request gets the new version, and the content reports that
            // same version.
            Assert.NotEqual(oldVersion, requests[0].GetExternalResourceReference().Version);
            Assert.Equal(requests[0].GetExternalResourceReference().Version, contents[0].Version);
            Assert.Equal("changed on the server", File.ReadAllText(Host.Workspace("batch/old.dwg")));
            Assert.Equal(Host.Workspace("batch/old.dwg"), Host.Local(((LinkLoadContent)contents[0]).LinkDataPath.UserVisiblePath));

            // current has no workspace copy, yet it is reported as already current and nothing is
            // downloaded.
            Assert.Equal(ExternalResourceLoadStatus.ResourceAlreadyCurrent, contents[1].LoadStatus);
            Assert.False(contents[1].IsDownloaded);
            Assert.False(File.Exists(Host.Workspace("batch/current.dwg")));

            // A decal map loaded with a LinkLoadContent is still downloaded into the workspace.
            Assert.Equal(ExternalResourceLoadStatus.Success, contents[2].LoadStatus);
            Assert.True(contents[2].IsDownloaded);
            Assert.True(File.Exists(Host.Workspace("batch/decal.png")));

            // A missing server copy fails the load and leaves an internal error recorded under
            // that request's id.
            Assert.Equal(ExternalResourceLoadStatus.Failure, contents[3].LoadStatus);
            Assert.NotNull(((AutodeskDriveServer)server).GetInternalError(requests[3].GetLoadRequestId()));
        }

        [Fact]
        public void WorksharingTurnsPathReferencesIntoIdReferences()
        {
            var server = Host.StartDrive();
            var local = (IExternalResourceServerInternal)server;
            string path = Host.InWorkspace("shared.dwg");
            var byPath = Host.Link(server, path, Types.CADLink);

            Assert.True(local.ResourceNeedsUpdateForWorksharing(byPath));
            // While the drive has no server copy, no updated reference is given, only a failure
            // definition id.
            var notYet = local.GetUpdatedResourceDataForWorksharing(byPath);
            Assert.Null(notYet.UpdatedReference);
            Assert.Equal(new Guid("DC41842A-B7A7-4841-8EB9-0C496F3D4817"), notYet.FailureDefinitionId.Guid);

            // Once the server holds a copy, the same path reference converts to an id reference
            // that keeps its in-session path and needs no further update.
            Host.OnServer("shared.dwg");
            var updated = local.GetUpdatedResourceDataForWorksharing(byPath).UpdatedReference;
            Assert.Equal("CDX_FILE_ID", updated.GetReferenceInformation()["CDX_TYPE"]);
            Assert.Equal(byPath.InSessionPath, updated.InSessionPath);
            Assert.False(local.ResourceNeedsUpdateForWorksharing(updated));
        }

        [Fact]
        public void JournalPathsAndRootsResolveThroughTheDrive()
        {
            var server = Host.StartDrive();
            var local = (IExternalResourceServerInternal)server;
            string path = Host.OnServer("journal/model.rvt");
            var reference = Host.Link(server, path, Types.RevitLink);

            Assert.Equal(path, Host.Local(local.GetFullPathFromJournalPath(reference.InSessionPath)));
            // The drive root "Proj" that Host creates is claimed, and another root name is not.
            Assert.True(local.RootBelongsToServer("Proj"));
            Assert.False(local.RootBelongsToServer("Other"));
        }

        [Fact]
        public void OpeningALinkedModelGivesItsLocalPath()
        {
            var server = Host.StartDrive();
            string path = Host.OnServer("open/model.rvt");
            var reference = Host.Link(server, path, Types.RevitLink);
            var extensions = new ExternalResourceServerExtensions();

            // The server fills the extensions object with operations for each resource type.
            server.GetTypeSpecificServerOperations(extensions);

            Assert.Equal(path, Host.Local(extensions.GetRevitLinkOperations().LocalPathForOpenCallback.GetLocalPathForOpen(reference)));
            // CAD links get a callback for saving shared coordinates.
            Assert.NotNull(extensions.GetCADLinkOperations().SharedCoordinatesSavedCallback);
        }

        [Fact]
        public void TheInSessionPathFallsBackToTheSavedPathWhenTheItemIsGone()
        {
            var server = Host.StartDrive();
            var reference = Host.Link(server, Host.OnServer("moved.dwg"), Types.CADLink);

            // While the server copy exists the path comes from the item; once the copy is deleted,
            // the given saved path is returned unchanged.
            Assert.Equal("Proj://moved.dwg", server.GetInSessionPath(reference, "saved"));
            File.Delete(Host.Server("moved.dwg"));
            Assert.Equal("saved", server.GetInSessionPath(reference, "saved"));
        }

        [Fact]
        public void DriveCallsAreJournaledWhenTheHostAllowsTheLogger()
        {
            // The app is kept so that its journal file can be read afterwards; Host.StartDrive
            // does not expose it.
            var app = Host.App();
            var local = (IExternalResourceServerInternal)Host.Start(app);
            string path = Host.OnServer("logged.dwg");
            // The logger switch is static, so it is cleared in finally even when the call throws,
            // and later tests are not logged.
            ExternalResourceReferenceDebugModes.SetAllowAutodeskDriveLogger(true);
            try
            {
                local.CanHandleLocalPath(path, Types.CADLink, false);
            }
            finally
            {
                ExternalResourceReferenceDebugModes.SetAllowAutodeskDriveLogger(false);
            }

            // The logged drive call writes an input line and an output line to the session
            // journal.
            string journal = File.ReadAllText(app.RecordingJournalFilename);
            Assert.Contains("AutodeskDriveLogger:IsFileInWorkspace:Input: Path = " + path, journal);
            Assert.Contains("AutodeskDriveLogger:IsFileInWorkspace:Output: bool = True", journal);
        }

        [Fact]
        public void AFailedLoadRecordsWhyItFailed()
        {
            var server = Host.StartDrive();
            var reference = Host.Link(server, Host.OnServer("errors.dwg"), Types.CADLink);

            // Each case breaks one thing, loads, and restores it before the next case; unsetting
            // DRIVE_ROOT is reported as the drive not running.
            Assert.Equal(AutodeskDriveErrorCode.AutodeskDriveNotRunning, FailedLoad(server, reference, () =>
                Environment.SetEnvironmentVariable("DRIVE_ROOT", null), () => Environment.SetEnvironmentVariable("DRIVE_ROOT", Host.DriveRoot)));
            Assert.Equal(AutodeskDriveErrorCode.RevitNeedsUpdate, FailedLoad(server, reference, () =>
                ExternalResourceReferenceDebugModes.SetThrowRevitNeedsUpdateException(true), () => ExternalResourceReferenceDebugModes.SetThrowRevitNeedsUpdateException(false)));
            Assert.Equal(AutodeskDriveErrorCode.AutodeskDriveNeedsUpdate, FailedLoad(server, reference, () =>
                ExternalResourceReferenceDebugModes.SetThrowAutodeskDriveNeedsUpdateException(true), () => ExternalResourceReferenceDebugModes.SetThrowAutodeskDriveNeedsUpdateException(false)));
        }

        /// <summary>
        /// Runs breakIt and expects the load to fail. mendIt runs in finally, so a failed assertion
        /// cannot leave the environment broken. The method then reads the error recorded under the
        /// fixed request id.
        /// </summary>
        private static AutodeskDriveErrorCode FailedLoad(IExternalResourceServer server, ExternalResourceReference reference, Action breakIt, Action mendIt)
        {
            // A fixed id is needed because GetInternalError looks up the failure by it.
            Guid request = Guid.NewGuid();
            breakIt();
            try
            {
                Assert.Equal(ExternalResourceLoadStatus.Failure, Host.Load(server, Types.CADLink, reference, new LinkLoadContent(), request).LoadStatus);
            }
            finally
            {
                mendIt();
            }
            return ((AutodeskDriveServer)server).GetInternalError(request).ErrorCode;
        }

        [Fact]
        public void CanHandleLocalPathFollowsTheTypesExtensions()
        {
            var local = (IExternalResourceServerInternal)Host.StartDrive();
            string upper = Host.OnServer("UPPER.DWG");
            string text = Host.OnServer("readme.txt");

            // The extension check ignores case, so "UPPER.DWG" counts as a CAD link.
            Assert.True(local.CanHandleLocalPath(upper, Types.CADLink, false));
            Assert.False(local.CanHandleLocalPath(text, Types.CADLink, false));
            // With the third argument true, a text file is accepted even though the CAD link
            // extensions refuse it.
            Assert.True(local.CanHandleLocalPath(text, Types.CADLink, true));
            // A path with neither a workspace copy nor a server copy is refused.
            Assert.False(local.CanHandleLocalPath(Host.Workspace("missing.dwg"), Types.CADLink, false));
        }

        [Fact]
        public void WellFormedReferencesAndSameResources()
        {
            var server = Host.StartDrive();
            // A well-formed id reference has CDX_TYPE, the key that CDX_TYPE names, and
            // CDX_SDK_VER.
            var id = new Dictionary<string, string> { { "CDX_TYPE", "CDX_FILE_ID" }, { "CDX_FILE_ID", "x" }, { "CDX_SDK_VER", "2.1" } };
            var noVersion = new Dictionary<string, string> { { "CDX_TYPE", "CDX_FILE_ID" }, { "CDX_FILE_ID", "x" } };
            var noValue = new Dictionary<string, string> { { "CDX_TYPE", "CDX_FILE_PATH" }, { "CDX_SDK_VER", "2.1" } };

            Assert.True(server.IsResourceWellFormed(new ExternalResourceReference(server.GetServerId(), id, "", "")));
            Assert.False(server.IsResourceWellFormed(new ExternalResourceReference(server.GetServerId(), noVersion, "", "")));
            // A path-type reference that lacks its CDX_FILE_PATH entry is rejected.
            Assert.False(server.IsResourceWellFormed(new ExternalResourceReference(server.GetServerId(), noValue, "", "")));

            // A copy of the same entries counts as the same resource; dropping the version or
            // changing the file id makes them differ.
            Assert.True(server.AreSameResources(id, new Dictionary<string, string>(id)));
            Assert.False(server.AreSameResources(id, noVersion));
            Assert.False(server.AreSameResources(id, new Dictionary<string, string>(id) { ["CDX_FILE_ID"] = "y" }));
        }
    }
}
