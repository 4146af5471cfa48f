/*
 * Shared enums and small conversions. The Convert methods read with the invariant culture. They
 * answer unparsable or missing input with a default (an empty string, 0 or false) instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace ValtaTo.Utilities
{
    public static class Helper
    {
        public enum HLDataType
        {
            /// <summary>
            /// String is 0, so EnumParse returns String for text that names no member, such as
            /// "xyz", while "date" gives Date.
            /// </summary>
            String,
            Numeric,
            Decimal,
            Integer,
            Text,
            RTF,
            AlphaNumeric,
            Date,
            Time,
            Enumerable,
            Meta,
            UserDefined,
            TableName,
            Variance,
            BusinessParameter
        }

        public enum HLAggregateFunction
        {
            /// <summary>
            /// AVG is 0, which is what EnumParse returns for unknown text.
            /// </summary>
            AVG,
            Count,
            Sum,
            Min,
            Max
        }

        public enum ReplaceType
        {
            EnableSqlInject
        }

        /// <summary>
        /// The address of the Elasticsearch node, from the setting COREQUERY_ELASTIC_URL.
        /// </summary>
        public static string GetElasticConnectionString()
        {
            return Environment.GetEnvironmentVariable("COREQUERY_ELASTIC_URL");
        }

        public static T EnumParse<T>(string value, bool ignoreCase = true) where T : struct
        {
            T result;
            return Enum.TryParse<T>(value, ignoreCase, out result) ? result : default(T);
        }

        public static bool IsComputed(string sqlColumnFunctionText)
        {
            return string.Equals(sqlColumnFunctionText, "Computed", StringComparison.OrdinalIgnoreCase);
        }

        public static IEnumerable<DataRow> GetDataSetRows(DataSet ds)
        {
            // A null set, or one with no tables such as a failed BaseDAL.Query, gives no rows.
            if (ds == null || ds.Tables.Count == 0) return Enumerable.Empty<DataRow>();
            return ds.Tables[0].Rows.Cast<DataRow>();
        }

        public static object GetDataRowFieldValue(DataRow dr, string columnName)
        {
            // A missing column gives null, while a present but empty one gives DBNull.
            return dr.Table.Columns.Contains(columnName) ? dr[columnName] : null;
        }

        public static string ConvertToString(object value)
        {
            // Both DBNull and null give an empty string, and 1.5 gives "1.5" in any culture.
            return value == null || value == DBNull.Value ? string.Empty : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static int ConvertToInt32(string value)
        {
            int result;
            // "12" gives 12, while "1.5", "" and null give 0.
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : 0;
        }

        public static double ConvertToDouble(string value)
        {
            double result;
            // NumberStyles.Float allows no thousands separators, so "1,5" gives 0 rather than 15.
            return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result) ? result : 0d;
        }

        public static bool ConvertToBool(string value)
        {
            string text = (value ?? string.Empty).Trim().ToLowerInvariant();
            // " Yes " and "1" give true, while null, "no" and "2" give false.
            return text == "yes" || text == "y" || text == "true" || text == "1";
        }

        public static bool IsNullOrEmpty<T>(IEnumerable<T> source)
        {
            // Null counts as empty, as does a sequence with no items.
            return source == null || !source.Any();
        }

        public static string Replace(string value, ReplaceType type)
        {
            // EnableSqlInject: quotes are doubled so that the value stays inside its sql literal
            return value.Replace("'", "''");
        }

        public static DateTime ConvertToTimezone(DateTime value, string fromZone, string toZone)
        {
            return TimeZoneInfo.ConvertTime(value, FindTimeZone(fromZone), FindTimeZone(toZone));
        }

        private static TimeZoneInfo FindTimeZone(string name)
        {
            // Matches on Id or standard name first. Otherwise FindSystemTimeZoneById throws
            // TimeZoneNotFoundException for a name it does not know.
            return TimeZoneInfo.GetSystemTimeZones().FirstOrDefault(zone => zone.Id == name || zone.StandardName == name)
                ?? TimeZoneInfo.FindSystemTimeZoneById(name);
        }
    }
}
