// Stand-in for the host's configuration file: the settings the service layer reads by key
// (RptDownloadUrl, DbCommandTimeout, TempFilePath, ...). The host fills it at start.
using System;
using System.Collections.Generic;

namespace Kingdee.BOS
{
    public static class HostConfig
    {
        private static readonly Dictionary<string, string> settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static string Get(string key)
        {
            lock (settings)
            {
                string value;
                return settings.TryGetValue(key, out value) ? value : null;
            }
        }

        public static void Set(string key, string value)
        {
            lock (settings)
            {
                settings[key] = value;
            }
        }
    }
}
