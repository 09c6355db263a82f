/*
 * Revit database application that registers one external resource server at startup. It caches the
 * ControlledApplication in ConnectedDesktopUtils. It uses ConnectedDesktopServer when debug.ini,
 * next to the recording journal or in the current directory, sets
 * EnableTestedConnectedDesktopServer to 1, and AutodeskDriveServer otherwise.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB.ExternalService;
using System.IO;

namespace ConnectedDesktopDB
{
   public class ServerApp : IExternalDBApplication
    {
       /// Method for external database initialize
       /// <param name="application">Controlled application.</param>
       public ExternalDBApplicationResult OnStartup(ControlledApplication application)
        {
            // Cache ControlledApplication for later use.
            ConnectedDesktopUtils.Application = application;

            // If the resource service is unavailable, no server is registered, but startup still
            // succeeds.
            ExternalService resourceService = ExternalServiceRegistry.GetService(ExternalServices.BuiltInExternalServices.ExternalResourceService);
            if (resourceService != null)
            {
                IExternalResourceServer cloudServer = null;

                // The folder of the journal being recorded is the first place searched for
                // debug.ini.
                if (ConnectedDesktopUtils.IsTestedConnectedDesktopServerEnabled(Path.GetDirectoryName(application.RecordingJournalFilename)))
                {
                    cloudServer = new ConnectedDesktopServer();
                }
                else
                {
                    cloudServer = new AutodeskDriveServer();
                }

                if (cloudServer != null)
                {
                    resourceService.AddServer(cloudServer);
                }
            }

            // Startup reports success whether or not a server was added.
            return ExternalDBApplicationResult.Succeeded;
       }

       /// Method for external database shut down
       /// <param name="application">Controlled application.</param>
       public ExternalDBApplicationResult OnShutdown(ControlledApplication application)
        {
            // Nothing is unregistered or released at shutdown.
            return ExternalDBApplicationResult.Succeeded;        
       }
   }
}
