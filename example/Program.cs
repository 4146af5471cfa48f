/*
 * Rebuilds a database file in the temp folder, parses the command line, then can load
 * radiology.json into an Elasticsearch index and run one visual unit read from JSON.
 * CreateDatabase must run first, because it registers the provider and sets the COREQUERY_DB_*
 * variables that BaseDAL.OpenConnection reads on each query. With --es, the index is created
 * before the unit runs and deleted after it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Foundations.CoreQuery;
using Newtonsoft.Json;
using Stubs;
using ValtaTo.DataTransferObjects;

namespace Example
{
    /// <summary>
    /// Does the host's part: registers the SQL Server stand-in, creates the example database and runs a visual unit.
    /// </summary>
    public static class Program
    {
        public static void CreateDatabase(string path)
        {
            // Must come before any DbProviderFactories.GetFactory lookup of ProviderName.
            // BaseDAL.OpenConnection does one such lookup per query, so without this every BaseDAL
            // query fails.
            SqlServerStandInFactory.Register();
            // File.Delete does not throw for a missing file, so the first run needs no check.
            File.Delete(path);
            Environment.SetEnvironmentVariable("COREQUERY_DB_PROVIDER", SqlServerStandInFactory.ProviderName);
            Environment.SetEnvironmentVariable("COREQUERY_DB_CONNECTION", "Data Source=" + path);
            using (var connection = SqlServerStandInFactory.Instance.CreateConnection())
            {
                connection.ConnectionString = "Data Source=" + path;
                connection.Open();
                var command = connection.CreateCommand();
                // The command comes from SqlServerStandInFactory.Instance, so its CommandText
                // setter passes both scripts, schema first, through
                // SqlServerStandInCommand.Rewrite.
                command.CommandText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "DataLayer", "Schema.sql"))
                    + File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.sql"));
                command.ExecuteNonQuery();
            }
        }

        public static DDTO_VisualUnit LoadVisualUnit(string path)
        {
            return JsonConvert.DeserializeObject<DDTO_VisualUnit>(File.ReadAllText(path));
        }

        public static List<Dictionary<string, object>> LoadReports()
        {
            return JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "radiology.json")));
        }

        // usage: example [<visual-unit.json>] [--drill <setId> <measureId>] [--search <text>] [--column <id>=<value>]
        //                [--sort <columns>] [--caller <type>] [--elastic] [--es <address>]
        public static int Main(string[] args)
        {
            CreateDatabase(Path.Combine(Path.GetTempPath(), "corequery-example.db"));
            Dictionary<string, string> options = new Dictionary<string, string>();
            List<SearchColumnValues> columnSearch = new List<SearchColumnValues>();
            // -1 means no drill-through. Only ids above zero count as a drill request, so --drill
            // 0 5 runs without drilling.
            int drillThruSetId = -1, measureId = 0;
            string visualUnitFile = null;
            for (int i = 0; i < args.Length; i++)
            {
                // A bare argument sets the visual unit file, and the last one wins. --drill takes
                // two integers, --elastic takes no value and --column takes one id=value pair. Any
                // other --name stores the next argument under name, so --search knee sets
                // options["search"] to knee.
                if (!args[i].StartsWith("--")) visualUnitFile = args[i];
                else if (args[i] == "--drill") { drillThruSetId = int.Parse(args[++i]); measureId = int.Parse(args[++i]); }
                else if (args[i] == "--elastic") options["elastic"] = "yes";
                else if (args[i] == "--column")
                {
                    // The split makes at most two parts, so a later '=' stays in the value: 7=a=b
                    // gives MetadataId 7 and InputValue a=b.
                    string[] pair = args[++i].Split(new[] { '=' }, 2);
                    columnSearch.Add(new SearchColumnValues { MetadataId = int.Parse(pair[0]), InputValue = pair[1] });
                }
                else options[args[i].TrimStart('-')] = args[++i];
            }
            string address;
            // address stays null without --es, which skips both the Elasticsearch query in
            // RunVisualUnit and the index deletion.
            if (options.TryGetValue("es", out address)) RunElasticsearch(address);
            if (visualUnitFile != null) RunVisualUnit(visualUnitFile, options, columnSearch, drillThruSetId, measureId, address);
            if (address != null) Console.WriteLine("delete index: " + ElasticSearchDAL.DeleteElasticIndexAsync("radiology").Result);
            return 0;
        }

        private static void RunVisualUnit(string visualUnitFile, Dictionary<string, string> options, List<SearchColumnValues> columnSearch, int drillThruSetId, int measureId, string address)
        {
            DDTO_VisualUnit visualUnit = LoadVisualUnit(visualUnitFile);
            DTO_User user = new DTO_User { FullName = "Example User" };
            string search = options.ContainsKey("search") ? options["search"] : "";
            string sort = options.ContainsKey("sort") ? options["sort"] : "";
            string caller = options.ContainsKey("caller") ? options["caller"] : "";
            // --elastic chooses ElasticSearchDAL.ComputeElasticSQL. Otherwise RunVU_Query runs
            // with the value 60 and the caller option, which the Elasticsearch path does not take.
            DDTO_RunVisualUnitResult result = options.ContainsKey("elastic")
                ? ElasticSearchDAL.ComputeElasticSQL(user, visualUnit, measureId, drillThruSetId > 0, drillThruSetId, search, false, columnSearch, false, sort, true)
                : new VisualUnit_QueryEngine().RunVU_Query(user, visualUnit, measureId, drillThruSetId > 0, drillThruSetId, search, false, columnSearch, false, sort, false, false, 60, caller);
            if (result.VURunMessage != null) Console.WriteLine(result.VURunMessage);
            Console.WriteLine(result.SqlString);
            // The SQL runs on Elasticsearch only when --elastic and --es are both given and no
            // drill-through was asked for.
            if (options.ContainsKey("elastic") && address != null && drillThruSetId <= 0)
            {
                var rows = ElasticSearchDAL.ExecuteElasticSQLQueryAsync(result.SqlString).Result;
                Console.WriteLine(rows.statusmessage);
                foreach (var row in rows.resultData) Console.WriteLine(string.Join("\t", row.Select(c => c.Key + "=" + c.Value)));
            }
            if (result.VisualUnitData != null) Print(result.VisualUnitData.Tables[0]);
        }

        private static void RunElasticsearch(string address)
        {
            Environment.SetEnvironmentVariable("COREQUERY_ELASTIC_URL", address);
            ElasticSearchDAL.Initialize();
            Console.WriteLine("create index: " + ElasticSearchDAL.CreateElasticIndexAsync("radiology").Result);
            // Each report's Id entry becomes its document id, and a report without an Id entry
            // throws KeyNotFoundException.
            Console.WriteLine("bulk index: " + ElasticSearchDAL.BulkIndexDocumentsAsync("radiology", LoadReports(), d => d["Id"].ToString()).Result);
            DTO_ElasticSearchSQL read = ElasticSearchDAL.ExecuteElasticSQLQueryAsync("SELECT Id, Modality, ReportDate FROM \"radiology\" ORDER BY Id").Result;
            Console.WriteLine("read back: " + read.statusmessage);
            foreach (var row in read.resultData) Console.WriteLine(string.Join("\t", row.Select(c => c.Key + "=" + c.Value)));
        }

        /// <summary>
        /// Prints a header of tab-joined column names, then one line per row, where DBNull values
        /// print as empty strings.
        /// </summary>
        private static void Print(DataTable table)
        {
            Console.WriteLine(string.Join("\t", table.Columns.Cast<DataColumn>().Select(c => c.ColumnName)));
            foreach (DataRow row in table.Rows) Console.WriteLine(string.Join("\t", row.ItemArray));
        }
    }
}
