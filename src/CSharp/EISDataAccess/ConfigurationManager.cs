using System.Collections.Specialized;

namespace Minotia.Configuration
{
    public static class ConfigurationManager
    {
        // the service's appSettings from the application's configuration file; the application may set more in code
        public static readonly NameValueCollection ServiceAppSettings = new NameValueCollection(System.Configuration.ConfigurationManager.AppSettings);
    }
}
