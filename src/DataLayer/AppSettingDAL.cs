using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Foundations.CommonPlatform.DataLayer
{
    public class AppSettingDAL : BaseDAL
    {
        /// <summary>
        /// The value of a platform setting from the AppSettings table, or the default where it has none.
        /// </summary>
        public static string AppSettingValue(string key, string defaultValue, bool throwIfMissing)
        {
            string value = Query<string>("SELECT [Value] FROM AppSettings WHERE [Name] = @Name", new Dictionary<string, object> { { "Name", key } }).FirstOrDefault();
            if (value == null && throwIfMissing) throw new KeyNotFoundException("App setting '" + key + "' is missing.");
            return value ?? defaultValue;
        }

        /// <summary>
        /// The culture named by the setting Culture, or the invariant culture where it names none that is known.
        /// </summary>
        public static CultureInfo SafeConfiguredCulture
        {
            get
            {
                try
                {
                    return CultureInfo.GetCultureInfo(AppSettingValue("Culture", "en-US", false));
                }
                catch (CultureNotFoundException)
                {
                    return CultureInfo.InvariantCulture;
                }
            }
        }
    }
}
