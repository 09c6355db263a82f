using System;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;
using InternalCDXAPI;

using Autodesk.Revit;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB.ExternalService;

namespace ConnectedDesktopDB
{
    /// <summary>
    /// Provides a set of utility functions and properties needed for this sample.
    /// </summary>
    internal class ConnectedDesktopUtils
    {
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        #region Class Member Variable

        /// <summary>
        /// The main application
        /// </summary>
        static internal ControlledApplication Application { get; set; }
        #endregion
        /// <summary>
        /// determine if the debug.ini file contains directive to use the ConnectedDesktopServer instead of the AutodeskDriveServer for external resources
        /// </summary>
        /// <param name="journalFolder">folder containing the journal file</param>
        /// <returns></returns>
        static internal bool IsTestedConnectedDesktopServerEnabled(string journalFolder)
        {
            // The journal's folder is checked first; the process working directory is only a
            // fallback.
            string path = Path.Combine(journalFolder, "debug.ini");
            if (!System.IO.File.Exists(path))
            {
                path = Path.Combine(Environment.CurrentDirectory, "debug.ini");
                if (!System.IO.File.Exists(path))
                    return false;
            }

            int size = 255;
            StringBuilder resultBuf = new StringBuilder(size);
            // An absent section or key yields the empty default, so only an exact value of "1"
            // turns the test server on. Values longer than 254 characters are truncated.
            GetPrivateProfileString("ConnectedDesktopServer", "EnableTestedConnectedDesktopServer", "", resultBuf, size, path);

            return resultBuf.ToString() == "1";
        }
        /// <summary>
        /// returns true if pinned Login to A360 is on and there is a cached A360 account
        /// false if there is no Login info or A360 doesn't have a login dialog
        /// Login Dialog for A360 shows immediately (not async as other API) and window blocks until login succeeds or fails
        /// follow pattern from BIM360 server for support
        /// </summary>
        /// <returns></returns>
        static internal bool IsLoggedIntoA360()
        {
            try
            {
                AdWebServicesBase adw = AdWebServicesBase.GetInstance();
                AdWebServicesBaseUI adui = AdWebServicesBaseUI.GetInstance();

                // A session counts only if it is logged in and not expired. Any exception from the
                // services is treated as not logged in.
                return adw.IsLoggedIn() && !adw.IsLoginExpired();
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// return true 
        /// Login dialog window blocks end user until login succeeds or fails
        /// same pattern as BIM360 server
        /// </summary>
        /// <returns></returns>
        static internal bool LogInA360Account()
        {
            try
            {
                AdWebServicesBaseUI adui = AdWebServicesBaseUI.GetInstance();
                if (!IsLoggedIntoA360())
                {
                    // Login blocks until the dialog closes, so the second check reports whether
                    // sign-in actually succeeded.
                    adui.Login();
                    return IsLoggedIntoA360();
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

    }  
}   // namespace ConnectedDesktopDB
