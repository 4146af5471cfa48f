/*
 * Replaces dbo.name(args) calls in a filter one at a time until none is left. The pattern admits
 * no parentheses inside the arguments, so the innermost call goes first. Compute turns each call
 * into a quoted yyyy-MM-dd literal or into result_name.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Foundations.CommonPlatform.DataLayer
{
    /// <summary>
    /// Computes in C# the dbo. scalar date functions of a sql filter whose arguments are literals,
    /// so that the filter compares with constants. A call it cannot compute becomes result_name.
    /// </summary>
    public class SQLScalarToCSharpProcessor
    {
        private static readonly Regex ScalarCall = new Regex(@"dbo\.(\w+)\s*\(([^()]*)\)", RegexOptions.IgnoreCase);

        public static string GetProcessedFilter(string sqlFilterStatement)
        {
            string processed = sqlFilterStatement;
            // Rescanning from the start always ends, because each replacement drops its dbo.
            // prefix. Once an inner call has become a literal, its outer call matches next.
            for (Match m = ScalarCall.Match(processed); m.Success; m = ScalarCall.Match(processed))
            {
                processed = processed.Substring(0, m.Index) + Compute(m.Groups[1].Value, m.Groups[2].Value) + processed.Substring(m.Index + m.Length);
            }
            return processed;
        }

        private static string Compute(string name, string arguments)
        {
            string[] args = arguments.Split(',').Select(a => a.Trim().Trim('\'')).ToArray();
            DateTime date;
            int days;
            // A first argument that is not a date gives result_name, and so does an empty argument
            // list.
            if (!DateTime.TryParse(args[0], CultureInfo.InvariantCulture, DateTimeStyles.None, out date)) return "result_" + name;
            switch (name.ToLowerInvariant())
            {
                case "fn_adddays":
                    if (args.Length != 2 || !int.TryParse(args[1], out days)) return "result_" + name;
                    // The time of day is dropped first: a date at 18:30 with the argument -1 gives
                    // the previous day.
                    return "'" + date.Date.AddDays(days).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "'";
                case "fn_firstdayofmonth":
                    return "'" + new DateTime(date.Year, date.Month, 1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "'";
                default:
                    return "result_" + name;
            }
        }
    }
}
