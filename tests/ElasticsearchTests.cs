using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Foundations.CoreQuery;
using Nest;
using Stubs;
using Xunit;

namespace Tests
{
    public class ElasticsearchTests
    {
        private static readonly ElasticsearchStandIn StandIn;

        static ElasticsearchTests()
        {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            StandIn = new ElasticsearchStandIn(port);
            StandIn.Start();
            Environment.SetEnvironmentVariable("COREQUERY_ELASTIC_URL", "http://elastic:changeme@127.0.0.1:" + port);
            ElasticSearchDAL.Initialize();
        }

        private static List<Dictionary<string, object>> Documents()
        {
            return new List<Dictionary<string, object>>
            {
                new Dictionary<string, object> { { "Id", 1 }, { "en", "one" }, { "version", 10000 } },
                new Dictionary<string, object> { { "Id", 2 }, { "en", "two" }, { "version", 3 } },
                new Dictionary<string, object> { { "Id", 3 }, { "en", "three" }, { "version", 10000 } }
            };
        }

        [Fact]
        public void InitializeConnectsAndKeepsTheNodeAliveInTheBackground()
        {
            Assert.True(ElasticSearchDAL.GetElasticConnector().Ping().IsValid);
            Thread keepAlive = (Thread)typeof(ElasticSearchDAL).GetField("KeepAliveThread", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            SpinWait.SpinUntil(() => keepAlive.IsBackground, 5000);
            Assert.True(keepAlive.IsAlive && keepAlive.IsBackground);
        }

        [Fact]
        public void IndicesAreCreatedCheckedAndDeleted()
        {
            Assert.True(ElasticSearchDAL.CreateElasticIndexAsync("Encounters-Index").Result);
            Assert.True(ElasticSearchDAL.IndexExists("encounters-index"));
            Assert.True(ElasticSearchDAL.IndexExistsAsync("ENCOUNTERS-INDEX").Result);
            Assert.True(ElasticSearchDAL.CreateElasticIndexIfNotExistsAsync("encounters-index").Result);
            Assert.True(ElasticSearchDAL.DeleteElasticIndexAsync("encounters-index").Result);
            Assert.False(ElasticSearchDAL.IndexExists("encounters-index"));
            Assert.False(ElasticSearchDAL.IndexExistsAsync("encounters-index").Result);
            Assert.False(ElasticSearchDAL.DeleteElasticIndexAsync("encounters-index").Result);
        }

        [Fact]
        public void IndexWithMappingsHasTheMappedFields()
        {
            Assert.True(ElasticSearchDAL.CreateElasticIndexIfNotExistsAsync("mapped", c => c.Map(m => m.Properties(p => p.Keyword(k => k.Name("code"))))).Result);
            var result = ElasticSearchDAL.ExecuteElasticSQLQueryAsync("SELECT code FROM \"mapped\"").Result;
            Assert.Equal(1, result.statusCode);
            Assert.Equal("code", result.Columns.Single().Name);
            Assert.True(ElasticSearchDAL.DeleteElasticIndexAsync("mapped").Result);
        }

        [Fact]
        public void DocumentsAreIndexedDeletedAndPublishedByVersion()
        {
            Assert.True(ElasticSearchDAL.BulkIndexDocumentsAsync("documents", Documents(), d => d["Id"].ToString()).Result);
            Assert.True(ElasticSearchDAL.BulkDeleteDocumentsAsync("documents", new List<string> { "2", "404" }).Result);
            var left = ElasticSearchDAL.ExecuteElasticSQLQueryAsync("SELECT Id, en FROM \"documents\" ORDER BY Id").Result;
            Assert.Equal(new object[] { 1L, 3L }, left.resultData.Select(r => r["id"]));
            Assert.False(ElasticSearchDAL.BulkDeleteDocumentsAsync("no-such-index", new List<string> { "1" }).Result);

            Assert.True(ElasticSearchDAL.UpdateDocumentVersions("versions", Documents().Cast<object>().ToList()));
            var publish = ElasticSearchDAL.GetDocumentsToPublish("versions").Result;
            Assert.Equal(new object[] { "one", "three" }, publish.resultData.Select(r => r["en"]).OrderBy(e => e));
            var ids = ElasticSearchDAL.ExecuteElasticSQLQueryAsync("SELECT COUNT(*) AS n FROM \"versions\"").Result;
            Assert.Equal(3L, ids.resultData.Single()["n"]);
        }

        [Fact]
        public void SqlIsExecutedPagedAndTranslated()
        {
            Assert.True(ElasticSearchDAL.BulkIndexDocumentsAsync("sql", Documents()).Result);
            var all = ElasticSearchDAL.ExecuteElasticSQLQueryAsync("SELECT en, version FROM \"sql\" WHERE version > 5 ORDER BY en").Result;
            Assert.Equal(new object[] { "one", "three" }, all.resultData.Select(r => r["EN"]));
            var paged = ElasticSearchDAL.ExecuteElasticSQLQueryWithPaginationAsync("SELECT en FROM \"sql\"", 2).Result;
            Assert.Equal(1, paged.statusCode);
            Assert.Equal(2, paged.Rows.Count);
            Assert.Equal("{\"size\":2,\"query\":{\"bool\":{\"must\":[{\"range\":{\"version\":{\"gt\":5}}},{\"term\":{\"Id\":{\"value\":3}}}]}},\"_source\":false,"
                + "\"fields\":[{\"field\":\"en\"}],\"sort\":[{\"en\":{\"order\":\"desc\"}}]}",
                ElasticSearchDAL.TranslateSQLToElasticDSLAsync("SELECT en FROM \"sql\" WHERE version > 5 AND Id = 3 ORDER BY en DESC LIMIT 2").Result);
            Assert.Contains("\"query\":{\"match_all\":{}}", ElasticSearchDAL.TranslateSQLToElasticDSLAsync("SELECT en FROM \"sql\"").Result);

            var bad = ElasticSearchDAL.ExecuteElasticSQLQueryAsync("SELECT nothing FROM \"no-such-index\"").Result;
            Assert.Equal(-1, bad.statusCode);
            Assert.Equal("Failed executing SQL query against Elasticsearch", bad.statusmessage);
            Assert.Equal(-1, ElasticSearchDAL.ExecuteElasticSQLQueryWithPaginationAsync("SELEC 1", 2).Result.statusCode);
            Assert.Null(ElasticSearchDAL.TranslateSQLToElasticDSLAsync("SELEC 1").Result);
        }

        [Fact]
        public void ReportSqlForElasticsearchRunsOnTheIndex()
        {
            var report = ElasticSearchDAL.ComputeElasticSQL(new ValtaTo.DataTransferObjects.DTO_User(), ExampleReports.Load("elastic-report"), 0, false, IsElasticMeasure: true);
            Assert.Equal("Select Modality as  \"Modality\" ,  Count(Id) as  \"Count Reports\" ,  AVG(TurnaroundHours) as  \"AVG Turnaround Hours\" from \"radiology\" "
                + "where ReportDate between '2026-01-01' and '2026-03-31' AND ( (1 = 1))  group by Modality", report.SqlString);
            Assert.True(ElasticSearchDAL.BulkIndexDocumentsAsync("radiology", Example.Program.LoadReports(), d => d["Id"].ToString()).Result);
            var rows = ElasticSearchDAL.ExecuteElasticSQLQueryAsync(report.SqlString).Result;
            Assert.Equal(new[] { "CT|2|3", "MR|1|12", "XR|1|1" }, rows.resultData.Select(r => string.Join("|", r.Values)));
        }

        [Fact]
        public void EmptyNamesAndQueriesAreRefused()
        {
            Assert.False(ElasticSearchDAL.CreateElasticIndexAsync(" ").Result);
            Assert.False(ElasticSearchDAL.CreateElasticIndexIfNotExistsAsync("").Result);
            Assert.False(ElasticSearchDAL.DeleteElasticIndexAsync(null).Result);
            Assert.False(ElasticSearchDAL.IndexExists(""));
            Assert.False(ElasticSearchDAL.IndexExistsAsync("").Result);
            Assert.False(ElasticSearchDAL.BulkIndexDocumentsAsync("", Documents()).Result);
            Assert.False(ElasticSearchDAL.BulkDeleteDocumentsAsync("", new List<string> { "1" }).Result);
            Assert.Empty(ElasticSearchDAL.GetDocumentsToPublish("").Result.resultData);
            Assert.Equal(-1, ElasticSearchDAL.ExecuteElasticSQLQueryAsync("").Result.statusCode);
            Assert.Null(ElasticSearchDAL.TranslateSQLToElasticDSLAsync("").Result);
        }

        [Fact]
        public void WithoutAClientEveryCallAnswersItsError()
        {
            FieldInfo clientField = typeof(ElasticSearchDAL).GetField("client", BindingFlags.NonPublic | BindingFlags.Static);
            object client = clientField.GetValue(null);
            clientField.SetValue(null, null);
            try
            {
                Assert.False(ElasticSearchDAL.CreateElasticIndexAsync("x").Result);
                Assert.False(ElasticSearchDAL.CreateElasticIndexIfNotExistsAsync("x").Result);
                Assert.False(ElasticSearchDAL.DeleteElasticIndexAsync("x").Result);
                Assert.False(ElasticSearchDAL.IndexExists("x"));
                Assert.False(ElasticSearchDAL.IndexExistsAsync("x").Result);
                Assert.False(ElasticSearchDAL.BulkIndexDocumentsAsync("x", Documents()).Result);
                Assert.False(ElasticSearchDAL.BulkDeleteDocumentsAsync("x", new List<string> { "1" }).Result);
                Assert.Equal("Elasticsearch client is not initialized", ElasticSearchDAL.ExecuteElasticSQLQueryAsync("SELECT 1").Result.statusmessage);
                Assert.Equal(-1, ElasticSearchDAL.ExecuteElasticSQLQueryWithPaginationAsync("SELECT 1").Result.statusCode);
                Assert.Null(ElasticSearchDAL.TranslateSQLToElasticDSLAsync("SELECT 1").Result);
                Assert.ThrowsAny<InvalidOperationException>(() => ElasticSearchDAL.GetDocumentsToPublish("x").GetAwaiter().GetResult());
                Assert.Throws<InvalidOperationException>(() => ElasticSearchDAL.UpdateDocumentVersions("x", new List<object>()));
            }
            finally
            {
                clientField.SetValue(null, client);
            }
        }
    }
}
