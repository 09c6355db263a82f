// Stand-in for the host's sign-in service. Nobody is signed in here and no sign-in dialog is
// shown, so every question about a session answers no.
namespace Autodesk.Revit.ApplicationServices
{
    public class AdWebServicesBase
    {
        private static readonly AdWebServicesBase s_instance = new AdWebServicesBase();

        public static AdWebServicesBase GetInstance()
        {
            return s_instance;
        }

        public bool IsLoggedIn()
        {
            return false;
        }

        public bool IsLoginExpired()
        {
            return true;
        }
    }
}

namespace Autodesk.Revit.UI
{
    public class AdWebServicesBaseUI
    {
        private static readonly AdWebServicesBaseUI s_instance = new AdWebServicesBaseUI();

        public static AdWebServicesBaseUI GetInstance()
        {
            return s_instance;
        }

        /// <summary>Shows no dialog; the user stays signed out.</summary>
        public void Login()
        {
        }
    }
}
