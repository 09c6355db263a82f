using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExternalService;
using Autodesk.Revit.ApplicationServices;
using InternalCDXAPI;


namespace ConnectedDesktopDB
{
    /// <summary>
    /// Main class, which is the interface between Revit and External Server.
    /// </summary>
    internal class ConnectedDesktopServer : AutodeskDriveServerBase<ConnectedDesktopResItem, Guid>
    {
        #region IExternalResourceServer

        /// <summary>
        /// Get the version for linked document.
        /// </summary>
        /// <param name="resourceItem">The given link document.</param> 
        /// <returns>The version.</returns>
        protected override string GetCurrentVersion(ConnectedDesktopResItem resourceItem)
        {
            // A wrapper with no underlying item falls back to the base class version.
            if (resourceItem.m_item != null)
            {
                // The version is derived from the item's last-modified time.
                DateTime last = resourceItem.m_item.LastModifiedDate;
                return GetVersionFromTime(last);
            }
            return base.GetCurrentVersion(resourceItem);
        }

        internal override string GetInSessionPathFromItem(ConnectedDesktopResItem item)
        {
            string relativePath = !IsNullItem(item) ? item.m_item.RelativePath : "";
            return ServerName + "://" + relativePath;
        }


        public override string GetFullPathFromJournalPath(string journalPath)
        {
            string prefix = ServerName + "://";
            string fullPath = string.Empty;
            if (journalPath.StartsWith(prefix, true, new CultureInfo("en-US")))
            {
                // Without the prefix, fullPath stays empty and an empty relative path is resolved.
                fullPath = journalPath.Substring(prefix.Length);

            }
            // This server ignores the GUID, so default(Guid) is passed, and forward slashes from
            // the relative path become system separators.
            return PathUtils.UseDirectorySeparators(GetFullPathByRelativePath(default(Guid), fullPath));
        }

        internal override string GetFullPathByRelativePath(Guid dsiGuid, string relativePath)
        {
            // The root comes from the API and is joined with a backslash. For example, root
            // "C:\Drive" and "Proj/a.rvt" give "C:\Drive\Proj/a.rvt".
            return CDXImitationAPI.GetRootPathByRelativePath(relativePath) + '\\' + relativePath;
        }

        internal override bool IsNullItem(ConnectedDesktopResItem resourceItem)
        {
            // A wrapper whose item is null counts as null, just like a null wrapper.
            return resourceItem == null || resourceItem.m_item == null;
        }

        /// <summary>
        /// gets server name
        /// </summary>
        /// 
        internal override string ServerName { get { return "Autodesk Drive"; } }
        /// <summary>
        /// get linked file item from resource reference
        /// </summary>
        /// <param name="resourceReference">the given resource reference</param>
        /// <returns></returns>
        internal override ConnectedDesktopResItem GetItemFromExternalResourceReference(ExternalResourceReference resourceReference)
        {
            try
            {
                IDictionary<string, string> refInfo = resourceReference.GetReferenceInformation();
                // Only ConnectedDesktopNotInstalledException is caught here. A missing key or a
                // malformed GUID propagates to the caller.
                string refType = refInfo["CDX_TYPE"];
                if (refType == "CDX_FILE_ID")
                {
                    // Parsing into a Guid and back normalizes the id's text form before the
                    // lookup.
                    return new ConnectedDesktopResItem(CDXImitationAPI.GetItemByPersistableId(new Guid(refInfo["CDX_FILE_ID"]).ToString()));
                }
                else if (refType == "CDX_FILE_PATH")
                {
                    return new ConnectedDesktopResItem(CDXImitationAPI.GetItemByFullPath(refInfo["CDX_FILE_PATH"]));
                }
            }
            catch (ConnectedDesktopNotInstalledException)
            {
                Dictionary<AutodeskDriveErrorOtherDataType, string> errorOtherData = new Dictionary<AutodeskDriveErrorOtherDataType, string>();
                errorOtherData.Add(AutodeskDriveErrorOtherDataType.DisplayName, resourceReference.InSessionPath);
                m_errorMap[m_currentLoadRequest] = new AutodeskDriveErrorData(AutodeskDriveErrorCode.InternalConnectedDesktopError, errorOtherData);
            }
            // An unrecognized CDX_TYPE returns null without recording an error.
            return null;
        }

        internal override bool IsPathInWorkspace(string fullPath)
        {
            // Any path that resolves to a Drive item counts as inside the workspace.
            return GetItemFromFullPath(fullPath) != null;
        }

        internal override ConnectedDesktopResItem GetItemFromFullPath(string fullPath)
        {
            try
            {
                // The wrapper is built even when the lookup finds nothing. The check below ensures
                // that only real items are returned.
                ConnectedDesktopResItem res = new ConnectedDesktopResItem(CDXImitationAPI.GetItemByFullPath(fullPath));
                if (res.m_item != null)
                {
                    return res;
                }
            }
            catch (ConnectedDesktopNotInstalledException )
            {
                Dictionary<AutodeskDriveErrorOtherDataType, string> errorOtherData = new Dictionary<AutodeskDriveErrorOtherDataType, string>();
                errorOtherData.Add(AutodeskDriveErrorOtherDataType.DisplayName, fullPath);
                m_errorMap[m_currentLoadRequest] = new AutodeskDriveErrorData(AutodeskDriveErrorCode.InternalConnectedDesktopError, errorOtherData);
            }
            return null;
        }


        internal Guid GetGuidFromFullPath(string fullPath)
        {
            ConnectedDesktopResItem resItem = GetItemFromFullPath(fullPath);
            if (resItem == null || resItem.m_item == null)
            {
                // Unresolvable paths and items not yet on the server both give Guid.Empty.
                // GetReferenceMapFromFullPath then stores the path form instead of an id.
                return Guid.Empty;
            }
            else if (!resItem.m_item.IsOnServer)
            {
                return Guid.Empty;
            }

            return new Guid(resItem.m_item.PersistableId);
        }

        internal override Dictionary<string, string> GetReferenceMapFromFullPath(string fullPath)
        {
            Guid guid = GetGuidFromFullPath(fullPath);

            Dictionary<string, string> map = new Dictionary<string, string>();

            // For example, a synced file gives {CDX_TYPE: CDX_FILE_ID, CDX_FILE_ID: guid}, and a
            // local-only file gives {CDX_TYPE: CDX_FILE_PATH, CDX_FILE_PATH: fullPath}.
            if (guid != Guid.Empty)
            {
                map["CDX_TYPE"] = "CDX_FILE_ID";
                map["CDX_FILE_ID"] = guid.ToString();
            }
            else
            {
                map["CDX_TYPE"] = "CDX_FILE_PATH";
                map["CDX_FILE_PATH"] = fullPath;
            }
            return map;
        }

        // Check to see if the external resource indentity stored in the model
        // is in the expected form for this desktop service.
        //
        // returns -- True if the identity is consistent with the expected form. False otherwise.
        public override bool IsResourceWellFormed(ExternalResourceReference extRef)
        {
            IDictionary<string, string> dict = extRef.GetReferenceInformation();
            // A well-formed reference has exactly two keys: CDX_TYPE and the key whose name is its
            // value.
            if (dict.Keys.Count != 2)
            {
                return false;
            }

            if (!dict.ContainsKey("CDX_TYPE"))
            {
                return false;
            }

            string key = dict["CDX_TYPE"];
            if (key.CompareTo("CDX_FILE_PATH") == 0)
            {
                // Make sure there is the expected key for this type.
                if (!dict.ContainsKey("CDX_FILE_PATH"))
                {
                    return false;
                }
            }
            else if (key.CompareTo("CDX_FILE_ID") == 0)
            {
                // Make sure there is the expected key for this type.
                if (!dict.ContainsKey("CDX_FILE_ID"))
                {
                    return false;
                }
            }
            else
            {
                // Any CDX_TYPE other than the two known forms is rejected.
                return false;
            }
            return true;
        }

        #endregion


        internal override string GetSavedPath(ConnectedDesktopResItem resourceItem)
        {
            if (resourceItem.m_item == null) return "";
            // Unlike GetFullPathByRelativePath, this joins root and relative path with a forward
            // slash.
            return CDXImitationAPI.GetRootPath(resourceItem.m_item) + "/" + resourceItem.m_item.RelativePath;
        }


    }
}
