// Stand-in for Sitecore's settings API, which only a Sitecore site holds:
// it reads the settings from the site's web.config <appSettings>.
using System.Configuration;

namespace Sitecore.Configuration
{
    public static class Settings
    {
        public static string GetSetting(string name)
        {
            return ConfigurationManager.AppSettings[name];
        }

        public static int GetIntSetting(string name, int defaultValue)
        {
            int value;
            return int.TryParse(GetSetting(name), out value) ? value : defaultValue;
        }
    }
}
