// The host's part for linking one file: starts the add-in, takes the server it registered, links
// and loads the file through that server, and checks its version.
using System;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExternalService;
using ConnectedDesktopDB;

static class Program
{
    static int Main(string[] args)
    {
        // Exit codes: 2 for bad arguments, 1 when the server refuses the path, 0 once the load and
        // version check have run.
        if (args.Length != 3)
        {
            Console.WriteLine("usage: Example.exe JOURNAL TYPE PATH");
            return 2;
        }
        // The type is found by reflection from a public static property of
        // BuiltInExternalResourceTypes whose name matches the second argument exactly, so
        // "KeynoteTable" works but "keynotetable" does not; an unknown name makes GetProperty
        // return null, the ?. passes that null on, and the check below reports it.
        var type = (ExternalResourceType)typeof(ExternalResourceTypes.BuiltInExternalResourceTypes).GetProperty(args[1])?.GetValue(null);
        if (type == null)
        {
            Console.WriteLine("unknown resource type: " + args[1]);
            return 2;
        }
        string path = args[2];

        var app = new ControlledApplication(args[0]);
        new ServerApp().OnStartup(app);
        // The server is taken as the last IExternalResourceServer in the resource service, so the
        // one this OnStartup added must be the most recently added.
        var server = ExternalServiceRegistry.GetService(ExternalServices.BuiltInExternalServices.ExternalResourceService)
            .GetServers().OfType<IExternalResourceServer>().Last();
        // This cast throws InvalidCastException if the chosen server does not also implement
        // IExternalResourceServerInternal.
        var local = (IExternalResourceServerInternal)server;
        Console.WriteLine("server: " + server.GetName());

        if (!local.CanHandleLocalPath(path, type, false))
        {
            Console.WriteLine("the server cannot handle " + path);
            return 1;
        }
        // This one reference is used for the load and for the version check further down.
        ExternalResourceReference reference = local.GetExternalResourceReferenceFromLocalPath(path, type);
        foreach (var entry in reference.GetReferenceInformation())
            Console.WriteLine("reference: " + entry.Key + " = " + entry.Value);
        Console.WriteLine("version: " + reference.Version);
        Console.WriteLine("in-session path: " + reference.InSessionPath);

        // Keynote and assembly code tables load as key-based entries, and every other type loads
        // as a link; the casts in the output below depend on this choice.
        bool keyBased = type == ExternalResourceTypes.BuiltInExternalResourceTypes.KeynoteTable
            || type == ExternalResourceTypes.BuiltInExternalResourceTypes.AssemblyCodeTable;
        ExternalResourceLoadContent content = keyBased ? (ExternalResourceLoadContent)new KeyBasedTreeEntriesLoadContent() : new LinkLoadContent();
        // Each run sends a new load request id, and the server reports its result by filling in
        // the content passed here.
        server.LoadResource(Guid.NewGuid(), type, reference, new ExternalResourceLoadContext(), content);
        Console.WriteLine("load status: " + content.LoadStatus);
        Console.WriteLine("loaded version: " + content.Version);
        if (keyBased)
            Console.WriteLine("entries: " + ((KeyBasedTreeEntriesLoadContent)content).Entries.Count);
        else
            Console.WriteLine("link path: " + ((LinkLoadContent)content).LinkDataPath?.UserVisiblePath);

        Console.WriteLine("version status: " + server.GetResourceVersionStatus(reference));
        new ServerApp().OnShutdown(app);
        return 0;
    }
}
