using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace Velderix.Common.Helpers
{
    public static class CorporateHelper
    {
        /// <summary>
        /// The values of the policy key HKLM\SOFTWARE\Policies\Velderix as a JSON object, or null
        /// when there are none.
        /// </summary>
        public static string CorporateSettings
        {
            get
            {
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Velderix"))
                {
                    if (key == null || key.ValueCount == 0)
                    {
                        return null;
                    }
                    var settings = new JObject();
                    foreach (var name in key.GetValueNames())
                    {
                        settings[name] = JToken.FromObject(key.GetValue(name));
                    }
                    return settings.ToString(Newtonsoft.Json.Formatting.None);
                }
            }
        }
    }
}
