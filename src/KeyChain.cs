using System.Configuration;

namespace GoogleLib.Service
{
    /// <summary>
    /// The application's OAuth client registration, read from the host program's appSettings.
    /// </summary>
    internal static class KeyChain
    {
        public static string ClientID
        {
            get { return ConfigurationManager.AppSettings["ClientID"]; }
        }

        public static string SecretKey
        {
            get { return ConfigurationManager.AppSettings["SecretKey"]; }
        }
    }
}
