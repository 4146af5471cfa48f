/*
 * Holds one shared NEST ElasticClient in a static field and exposes static helpers that create,
 * check and delete indices, bulk-index or bulk-delete documents, and run or translate
 * Elasticsearch SQL. Initialize must run first: it builds the client from a connection string,
 * whose user info becomes a Basic Authorization header, and starts a separate thread. Until then
 * the client is null, and each data method checks it before touching the cluster. The index and
 * bulk helpers lowercase the index name, log through TracerHelper and report failure as false
 * rather than throwing. The SQL helpers post a small JSON body through the low-level client and
 * return a DTO_ElasticSearchSQL whose statusCode is 1 on success and -1 on failure.
 * GetDocumentsToPublish and UpdateDocumentVersions build on ExecuteElasticSQLQueryAsync and
 * BulkIndexDocumentsAsync.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Threading;
using System.Threading.Tasks;
using Elasticsearch.Net;
using ValtaTo.DataTransferObjects;
using ValtaTo.Utilities;
using Nest;
using Foundations.CommonPlatform.DataLayer;
using Foundations.CoreQuery;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Foundations.CoreQuery
{
    /// <summary>
    /// Every member shown is static, so all callers share the same client and thread fields and
    /// call the type directly without creating an instance.
    /// </summary>
    public class ElasticSearchDAL : BaseDAL
    {
        /// <summary>
        /// Set on each Initialize call. A second call starts another thread and overwrites this
        /// reference, so only the most recent thread stays reachable through the field.
        /// </summary>
        private static Thread KeepAliveThread;
        /// <summary>
        /// Null until Initialize gets a non-blank connection string. Methods read it at call time,
        /// so a later Initialize swaps the client for all subsequent calls. When it is null,
        /// methods return false, return a -1 status or null, or throw, depending on the method.
        /// </summary>
        private static ElasticClient client;

        // Medical report section headings and their order
        public static Dictionary<string, int> medicalSections = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            {"INDICATION", 1},
            {"TECHNIQUE", 2},
            {"FINDINGS", 3},
            {"IMPRESSION", 4},
            {"CLINICAL HISTORY", 1},
            {"COMPARISON", 2},
            {"PROCEDURE", 2},
            {"CONCLUSION", 4},
            {"DIAGNOSIS", 4},
            {"RECOMMENDATION", 5}
        };

        // Stop words for medical text
        public static HashSet<string> medicalStopWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "the", "and", "was", "were", "are", "have", "has", "had", "patient", "exam", "study",
            "image", "images", "view", "views", "show", "shows", "seen", "noted", "demonstrates", "demonstrated"
        };

        /// <summary>
        /// Contains no await, so the whole body runs synchronously on the caller's thread before
        /// returning. Because it returns void, callers cannot await it or observe its completion as
        /// a task.
        /// </summary>
        public static async void Initialize()
        {
            // ServicePointManager is static, so this callback applies to every connection in the
            // application domain that consults it, not only to Elasticsearch. A certificate is
            // accepted only when the chain reports no SSL policy errors.
            System.Net.ServicePointManager.ServerCertificateValidationCallback
                = delegate(object o, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors) { return errors == SslPolicyErrors.None; };

            // A blank or missing connection string logs and returns early without touching the
            // client, which is still null if this is the first call.
            string ElasticSearchHost = Helper.GetElasticConnectionString();
            if (string.IsNullOrWhiteSpace(ElasticSearchHost))
            {
                ValtaTo.Utilities.TracerHelper.Error("Null or empty elastic connection string", "Platform", "ElasticSearchDAL.Initialize");
                return;
            }

            string credentials = Uri.UnescapeDataString(new Uri(ElasticSearchHost).UserInfo);
            // Built even when there are no credentials. It is attached only when credentials are
            // non-empty, so a URI without user info sends no Authorization header.
            JProperty header = new JProperty("Authorization", "Basic " + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(credentials)));

            // The node URI is the full connection string, user info included. The separately built
            // header is what carries the credentials explicitly.
            var node = new Uri(ElasticSearchHost);               
            var settings = new ConnectionSettings(node);
            // Global headers go out on every request this client makes, including the low-level
            // SQL calls further down.
            if (credentials != "") settings.GlobalHeaders(new NameValueCollection { { header.Name, (string)header.Value } });
            // Replaces the shared client. Any thread already holding the previous instance through
            // GetElasticConnector keeps using that old one.
            client = new ElasticClient(settings);

            // The fully qualified type name is needed because inside this class the simple name
            // KeepAliveThread resolves to the static field, not the type. A new Thread is a
            // foreground thread by default, so while Execute runs it keeps the process from
            // exiting.
            ElasticSearchDAL.KeepAliveThread = new Thread(new Foundations.CoreQuery.KeepAliveThread().Execute);
            ElasticSearchDAL.KeepAliveThread.Start();
        }

        /// <summary>
        /// Returns the shared client as-is, which is null before Initialize or when the connection
        /// string was blank.
        /// </summary>
        public static ElasticClient GetElasticConnector()
        {
            return client;
        }

        /// <summary>
        /// Creates a new VisualUnit_QueryEngine for each call and forwards every argument unchanged
        /// to RunVU_Query. The result, null included, is returned directly, and any exception from
        /// the engine reaches the caller.
        /// </summary>
        public static DDTO_RunVisualUnitResult ComputeElasticSQL(DTO_User userObject, DDTO_VisualUnit ddtoVisualUnitDef, int dtMeasureId, bool isDrillThru, int drillThruSetId = -1, string searchText = "", bool disableSort = false, List<SearchColumnValues> InputSearchList = null, bool skipFetchRowCount = false, string sortColumns = "", bool IsElasticMeasure = false)
        {
            VisualUnit_QueryEngine engine = new VisualUnit_QueryEngine();
            DDTO_RunVisualUnitResult ddtoRunVisualUnitResult = null;
            try
            {
                ddtoRunVisualUnitResult = engine.RunVU_Query(userObject, ddtoVisualUnitDef, dtMeasureId, isDrillThru, drillThruSetId, searchText, disableSort, InputSearchList, skipFetchRowCount, sortColumns, IsElasticMeasure);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return ddtoRunVisualUnitResult;
        }

        /// <summary>
        /// Returns an SQL aggregate template containing the literal token [ColumnName]. AVG gives
        /// "AVG([ColumnName])" and Count gives "Count([ColumnName])". Every other enum value falls
        /// to the default and yields an empty string.
        /// </summary>
        public static string ComputeElasticFunction(Helper.HLAggregateFunction aggregateFunction)
        {
            switch (aggregateFunction)
            {
                case Helper.HLAggregateFunction.AVG:
                    return "AVG([ColumnName])";
                case Helper.HLAggregateFunction.Count:
                    return "Count([ColumnName])";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Creates an ElasticSearch index (equivalent to a database in ElasticSearch)
        /// </summary>
        /// <param name="indexName">Name of the index to create</param>
        /// <returns>True if index created successfully or already exists, False if creation failed</returns>
        public static async Task<bool> CreateElasticIndexAsync(string indexName, 
            Func<CreateIndexDescriptor, ICreateIndexRequest> mappings = null)
        {
            // Everything is inside the try. Any exception from the client is logged, passed to
            // ErrorHandler.AppHandleError and turned into false, so callers never see it.
            try
            {
                if (string.IsNullOrWhiteSpace(indexName))
                {
                    ValtaTo.Utilities.TracerHelper.Error("CreateElasticIndexAsync: Index name cannot be null or empty", "Platform", "CreateElasticIndexAsync");
                    return false;
                }

                // Checked after validating the name, so a blank name reports the name error even
                // when there is also no client.
                if (client == null)
                {
                    ValtaTo.Utilities.TracerHelper.Error("CreateElasticIndexAsync: Failed to create Elasticsearch client", "Platform", "CreateElasticIndexAsync");
                    return false;
                }

                // Convert index name to lowercase for ElasticSearch requirements
                indexName = indexName.ToLower();

                // Check if index already exists
                var existsResponse = await client.Indices.ExistsAsync(indexName);
                // An existing index returns true at once, without applying the settings or the
                // mappings argument. An index that already exists keeps whatever analyzer and
                // mappings it had.
                if (existsResponse.Exists)
                {
                    ValtaTo.Utilities.TracerHelper.Info($"CreateElasticIndexAsync: Index '{indexName}' already exists", "Platform", "CreateElasticIndexAsync");
                    return true;
                }

                // Create the index
                var createResponse = await client.Indices.CreateAsync(indexName, c =>
                {
                    // New indices get one primary shard, one replica and a custom analyzer named
                    // "standard_lowercase": the standard tokenizer followed by a lowercase filter.
                    // A replica can only be allocated on a node other than the one holding its
                    // primary.
                    c.Settings(s => s
                               .NumberOfShards(1)
                               .NumberOfReplicas(1)
                               .Analysis(a => a
                                    .Analyzers(an => an
                                         .Custom("standard_lowercase", ca => ca
                                              .Tokenizer("standard")
                                              .Filters("lowercase")
                                         )
                                    )
                               )
                    );
                    // The mappings delegate receives the descriptor after settings are applied,
                    // and whatever it returns becomes the request sent. It can therefore add
                    // mappings and also change or replace the settings above.
                    if (mappings != null)
                    {
                        return mappings(c);
                    }
                    return c;
                });

                // IsValid is false for any non-success response. If another caller creates the
                // same index between the exists check and this create call, the server rejects the
                // create and this method returns false even though the index now exists.
                if (createResponse.IsValid)
                {
                    ValtaTo.Utilities.TracerHelper.Info($"CreateElasticIndexAsync: Successfully created index '{indexName}'", "Platform", "CreateElasticIndexAsync");
                    return true;
                }
                else
                {
                    // DebugInformation is NEST's text summary of the request and response, used
                    // here only for the log line.
                    string errorMessage = createResponse.DebugInformation;
                    ValtaTo.Utilities.TracerHelper.Error($"CreateElasticIndexAsync: Failed to create index '{indexName}'. Status: {createResponse.ApiCall.HttpStatusCode}, Error: {errorMessage}", "Platform", "CreateElasticIndexAsync");
                    return false;
                }
            }
            catch (Exception ex)
            {
                // If the exception happens after lowercasing, the logged index name is the
                // lowercased value, not the caller's original.
                ValtaTo.Utilities.TracerHelper.Error($"CreateElasticIndexAsync: Error creating index '{indexName}': {ex.Message}", "Platform", "CreateElasticIndexAsync");
                ValtaTo.Utilities.ErrorHandler.AppHandleError(ex, $"CreateElasticIndexAsync - Index: {indexName}");
                return false;
            }
        }

        /// <summary>
        /// Creates an ElasticSearch index if it doesn't exist
        /// </summary>
        /// <param name="indexName">Name of the index to create</param>
        /// <returns>True if index created successfully or already exists, False if creation failed</returns>
        public static async Task<bool> CreateElasticIndexIfNotExistsAsync(string indexName, 
            Func<CreateIndexDescriptor, ICreateIndexRequest> mappings = null)
        {
            // Same guard sequence as CreateElasticIndexAsync: name first, then client, then
            // lowercase.
            try
            {
                if (string.IsNullOrWhiteSpace(indexName))
                {
                    ValtaTo.Utilities.TracerHelper.Error("CreateElasticIndexIfNotExistsAsync: Index name cannot be null or empty", "Platform", "CreateElasticIndexIfNotExistsAsync");
                    return false;
                }

                if (client == null)
                {
                    ValtaTo.Utilities.TracerHelper.Error("CreateElasticIndexIfNotExistsAsync: Failed to create Elasticsearch client", "Platform", "CreateElasticIndexIfNotExistsAsync");
                    return false;
                }

                // Convert index name to lowercase for ElasticSearch requirements
                indexName = indexName.ToLower();

                // Check if index already exists
                var existsResponse = await client.Indices.ExistsAsync(indexName);
                // Stricter than the check in CreateElasticIndexAsync because it also requires HTTP
                // status 200. When this fails, CreateElasticIndexAsync repeats its own exists
                // request, so a missing index costs two exists calls before the create.
                if (existsResponse.Exists && existsResponse.ApiCall.HttpStatusCode == 200)
                {
                    ValtaTo.Utilities.TracerHelper.Info($"CreateElasticIndexIfNotExistsAsync: Index '{indexName}' already exists", "Platform", "CreateElasticIndexIfNotExistsAsync");
                    return true;
                }

                // Use the first method to create the index
                return await CreateElasticIndexAsync(indexName, mappings);
            }
            catch (Exception ex)
            {
                // CreateElasticIndexAsync catches its own exceptions and returns false. This catch
                // therefore sees only failures raised by the checks in this method.
                ValtaTo.Utilities.TracerHelper.Error($"CreateElasticIndexIfNotExistsAsync: Error checking/creating index '{indexName}': {ex.Message}", "Platform", "CreateElasticIndexIfNotExistsAsync");
                ValtaTo.Utilities.ErrorHandler.AppHandleError(ex, $"CreateElasticIndexIfNotExistsAsync - Index: {indexName}");
                return false;
            }
        }

        /// <summary>
        /// Deletes an ElasticSearch index (equivalent to DROP DATABASE in ElasticSearch)
        /// </summary>
        /// <param name="indexName">Name of the index to delete</param>
        /// <returns>True if index deleted successfully, False if deletion failed</returns>
        public static async Task<bool> DeleteElasticIndexAsync(string indexName)
        {
            // No existence check comes first. Deleting an index that is not there makes the server
            // answer with an error status, so the call logs and returns false.
            try
            {
                if (string.IsNullOrWhiteSpace(indexName))
                {
                    ValtaTo.Utilities.TracerHelper.Error("DeleteElasticIndexAsync: Index name cannot be null or empty", "Platform", "DeleteElasticIndexAsync");
                    return false;
                }

                if (client == null)
                {
                    ValtaTo.Utilities.TracerHelper.Error("DeleteElasticIndexAsync: Failed to create Elasticsearch client", "Platform", "DeleteElasticIndexAsync");
                    return false;
                }

                // Convert index name to lowercase for ElasticSearch requirements
                indexName = indexName.ToLower();

                // Delete the index
                var deleteResponse = await client.Indices.DeleteAsync(indexName);

                // true only when the server accepted the delete. The index name is passed as given
                // after lowercasing, so its exact text decides what the server removes.
                if (deleteResponse.IsValid)
                {
                    ValtaTo.Utilities.TracerHelper.Info($"DeleteElasticIndexAsync: Successfully deleted index '{indexName}'", "Platform", "DeleteElasticIndexAsync");
                    return true;
                }
                else
                {
                    // Both the HTTP status and NEST's debug text are logged. ApiCall is assumed
                    // non-null on the response here.
                    string errorMessage = deleteResponse.DebugInformation;
                    ValtaTo.Utilities.TracerHelper.Error($"DeleteElasticIndexAsync: Failed to delete index '{indexName}'. Status: {deleteResponse.ApiCall.HttpStatusCode}, Error: {errorMessage}", "Platform", "DeleteElasticIndexAsync");
                    return false;
                }
            }
            catch (Exception ex)
            {
                ValtaTo.Utilities.TracerHelper.Error($"DeleteElasticIndexAsync: Error deleting index '{indexName}': {ex.Message}", "Platform", "DeleteElasticIndexAsync");
                ValtaTo.Utilities.ErrorHandler.AppHandleError(ex, $"DeleteElasticIndexAsync - Index: {indexName}");
                return false;
            }
        }

        /// <summary>
        /// Deletes multiple documents from an ElasticSearch index (equivalent to batch DELETE in SQL)
        /// </summary>
        /// <param name="indexName">Name of the index</param>
        /// <param name="documentIds">List of document IDs to delete</param>
        /// <returns>True if all documents deleted successfully, False if deletion failed</returns>
        public static async Task<bool> BulkDeleteDocumentsAsync(string indexName, List<string> documentIds)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(indexName))
                {
                    ValtaTo.Utilities.TracerHelper.Error("BulkDeleteDocumentsAsync: Index name cannot be null or empty", "Platform", "BulkDeleteDocumentsAsync");
                    return false;
                }

                // A null or empty list counts as success and returns before the client check, so
                // it returns true even when Initialize never ran.
                if (documentIds == null || documentIds.Count == 0)
                {
                    ValtaTo.Utilities.TracerHelper.Info("BulkDeleteDocumentsAsync: No documents to delete", "Platform", "BulkDeleteDocumentsAsync");
                    return true;
                }

                if (client == null)
                {
                    ValtaTo.Utilities.TracerHelper.Error("BulkDeleteDocumentsAsync: Elasticsearch client is not initialized", "Platform", "BulkDeleteDocumentsAsync");
                    return false;
                }

                // Convert index name to lowercase for ElasticSearch requirements
                indexName = indexName.ToLower();

                // Bulk delete operation
                var bulkResponse = await client.BulkAsync(b => b
                    .Index(indexName)
                    .DeleteMany<object>(documentIds)
                );

                // The bulk index is set once at the request level, and DeleteMany turns each id
                // string into one delete action against it. The Errors flag means at least one
                // item failed.
                if (bulkResponse.IsValid)
                {
                    // Bulk requests are not atomic: items that succeeded stay deleted even though
                    // the method returns false. Each failed item's id and reason is logged on its
                    // own line.
                    if (bulkResponse.Errors)
                    {
                        ValtaTo.Utilities.TracerHelper.Error($"BulkDeleteDocumentsAsync: Some documents failed to delete from '{indexName}'", "Platform", "BulkDeleteDocumentsAsync");
                        foreach (var item in bulkResponse.ItemsWithErrors)
                        {
                            ValtaTo.Utilities.TracerHelper.Error($"Failed to delete document with ID {item.Id}: {item.Error.Reason}", "Platform", "BulkDeleteDocumentsAsync");
                        }
                        return false;
                    }
                    else
                    {
                        // The logged count is the number of ids requested, not a count read back
                        // from the response items.
                        ValtaTo.Utilities.TracerHelper.Info($"BulkDeleteDocumentsAsync: Successfully deleted {documentIds.Count} documents from '{indexName}'", "Platform", "BulkDeleteDocumentsAsync");
                        return true;
                    }
                }
                else
                {
                    // Prefers the server's error reason and falls back to NEST's debug text when
                    // the server sent no structured error, for example on a connection failure.
                    string errorMessage = bulkResponse.ServerError?.Error?.Reason ?? bulkResponse.DebugInformation;
                    ValtaTo.Utilities.TracerHelper.Error($"BulkDeleteDocumentsAsync: Failed to bulk delete from '{indexName}'. Error: {errorMessage}", "Platform", "BulkDeleteDocumentsAsync");
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one thrown while building the bulk request, becomes
                // false after logging.
                ValtaTo.Utilities.TracerHelper.Error($"BulkDeleteDocumentsAsync: Error bulk deleting from '{indexName}': {ex.Message}", "Platform", "BulkDeleteDocumentsAsync");
                ValtaTo.Utilities.ErrorHandler.AppHandleError(ex, $"BulkDeleteDocumentsAsync - Index: {indexName}");
                return false;
            }
        }

        /// <summary>
        /// Inserts multiple documents into an ElasticSearch index in bulk
        /// </summary>
        /// <typeparam name="T">Document type</typeparam>
        /// <param name="indexName">Name of the index</param>
        /// <param name="documents">List of documents to insert</param>
        /// <param name="idSelector">Function to select document ID (optional)</param>
        /// <returns>True if all documents inserted successfully, False if insertion failed</returns>
        public static async Task<bool> BulkIndexDocumentsAsync<T>(string indexName, List<T> documents, Func<T, string> idSelector = null) where T : class
        {
            try
            {
                if (string.IsNullOrWhiteSpace(indexName))
                {
                    ValtaTo.Utilities.TracerHelper.Error("BulkIndexDocumentsAsync: Index name cannot be null or empty", "Platform", "BulkIndexDocumentsAsync");
                    return false;
                }

                // As in BulkDeleteDocumentsAsync, an empty or null list returns true before the
                // client is checked.
                if (documents == null || documents.Count == 0)
                {
                    ValtaTo.Utilities.TracerHelper.Info("BulkIndexDocumentsAsync: No documents to index", "Platform", "BulkIndexDocumentsAsync");
                    return true;
                }

                if (client == null)
                {
                    ValtaTo.Utilities.TracerHelper.Error("BulkIndexDocumentsAsync: Failed to create Elasticsearch client", "Platform", "BulkIndexDocumentsAsync");
                    return false;
                }

                // Convert index name to lowercase for ElasticSearch requirements
                indexName = indexName.ToLower();

                // Bulk index operation
                var bulkResponse = await client.BulkAsync(b => b
                    .Index(indexName)
                    .IndexMany(documents, (descriptor, doc) =>
                    {
                        // Each item also names the same index as the bulk request, so the per-item
                        // and request-level targets always match.
                        descriptor.Index(indexName);
                        // Without an idSelector the server generates an id for every document, so
                        // indexing the same list twice creates duplicates. With a selector, an
                        // item whose id already exists replaces that document.
                        if (idSelector != null)
                        {
                            descriptor.Id(idSelector(doc));
                        }
                        return descriptor;
                    })
                );

                // Check if bulk operation was successful
                bool isHttpSuccess = bulkResponse.ApiCall?.HttpStatusCode >= 200 && bulkResponse.ApiCall?.HttpStatusCode < 300;
                
                // Success needs either NEST's IsValid, or an HTTP status of 200 to 299 with no
                // item errors. The nullable comparisons make isHttpSuccess false when ApiCall is
                // null. For example, status 200 with Errors false passes this test even if IsValid
                // is false.
                if (bulkResponse.IsValid || (isHttpSuccess && !bulkResponse.Errors))
                {
                    // Reports per-item failures and returns false. Items that were indexed
                    // successfully in the same request remain in the index.
                    if (bulkResponse.Errors)
                    {
                        // Some items had errors
                        ValtaTo.Utilities.TracerHelper.Error($"BulkIndexDocumentsAsync: Some documents failed to index into '{indexName}'", "Platform", "BulkIndexDocumentsAsync");
                        foreach (var item in bulkResponse.ItemsWithErrors)
                        {
                            // Logs the id of the failed item, which is server-generated when no
                            // idSelector was supplied, along with the server's reason.
                            ValtaTo.Utilities.TracerHelper.Error($"Failed to index document with ID {item.Id}: {item.Error.Reason}", "Platform", "BulkIndexDocumentsAsync");
                        }
                        return false;
                    }
                    else
                    {
                        ValtaTo.Utilities.TracerHelper.Info($"BulkIndexDocumentsAsync: Successfully indexed {documents.Count} documents into '{indexName}'", "Platform", "BulkIndexDocumentsAsync");
                        return true;
                    }
                }
                else
                {
                    // Reached on a whole-request failure, such as a non-2xx status or a transport
                    // error. It uses the same error-text fallback as the bulk delete.
                    string errorMessage = bulkResponse.ServerError?.Error?.Reason ?? bulkResponse.DebugInformation;
                    ValtaTo.Utilities.TracerHelper.Error($"BulkIndexDocumentsAsync: Failed to bulk index into '{indexName}'. Error: {errorMessage}", "Platform", "BulkIndexDocumentsAsync");
                    return false;
                }
            }
            catch (Exception ex)
            {
                ValtaTo.Utilities.TracerHelper.Error($"BulkIndexDocumentsAsync: Error bulk indexing into '{indexName}': {ex.Message}", "Platform", "BulkIndexDocumentsAsync");
                ValtaTo.Utilities.ErrorHandler.AppHandleError(ex, $"BulkIndexDocumentsAsync - Index: {indexName}");
                return false;
            }
        }

        /// <summary>
        /// Checks if an ElasticSearch index exists
        /// </summary>
        /// <param name="indexName">Name of the index to check</param>
        /// <returns>True if index exists, False if index doesn't exist or error occurred</returns>
        public static async Task<bool> IndexExistsAsync(string indexName)
        {
            try
            {
                // Unlike the other helpers, a blank name or missing client returns false here
                // without logging anything.
                if (string.IsNullOrWhiteSpace(indexName))
                {
                    return false;
                }

                if (client == null)
                {
                    return false;
                }

                // Convert index name to lowercase for ElasticSearch requirements
                indexName = indexName.ToLower();

                var existsResponse = await client.Indices.ExistsAsync(indexName);
                // Returns true only when the response is valid and the status is exactly 200. Any
                // other status, including the one for a missing index, gives false rather than an
                // exception.
                return existsResponse.IsValid && existsResponse.ApiCall.HttpStatusCode == 200;
            }
            catch (Exception ex)
            {
                ValtaTo.Utilities.TracerHelper.Error($"IndexExistsAsync: Error checking if index '{indexName}' exists: {ex.Message}", "Platform", "IndexExistsAsync");
                ValtaTo.Utilities.ErrorHandler.AppHandleError(ex, $"IndexExistsAsync - Index: {indexName}");
                return false;
            }
        }

        /// <summary>
        /// Posts the SQL text to the Elasticsearch SQL endpoint and returns a DTO whose statusCode
        /// is 1 or -1. The whole body is inside a try, so it does not throw. On success it also
        /// converts positional rows into resultData, a list of column-name dictionaries.
        /// </summary>
        public static async Task<DTO_ElasticSearchSQL> ExecuteElasticSQLQueryAsync(string sqlQuery)
        {
            // Created up front so the early returns and the catch block have an object to fill in.
            // A successful call replaces it with the deserialized response.
            DTO_ElasticSearchSQL result = new DTO_ElasticSearchSQL();
            try
            {
                if (string.IsNullOrWhiteSpace(sqlQuery))
                {
                    ValtaTo.Utilities.TracerHelper.Error("ExecuteElasticSQLQueryAsync: SQL query cannot be null or empty", "Platform", "ExecuteElasticSQLQueryAsync");
                    result.statusCode = -1;
                    result.statusmessage = "SQL query cannot be null or empty";
                    return result;
                }

                if (client == null)
                {
                    ValtaTo.Utilities.TracerHelper.Error("ExecuteElasticSQLQueryAsync: Elasticsearch client is not initialized", "Platform", "ExecuteElasticSQLQueryAsync");
                    result.statusCode = -1;
                    result.statusmessage = "Elasticsearch client is not initialized";
                    return result;
                }

                // Create the query object and serialize to JSON string
                var query = new
                {
                    query = sqlQuery
                };
                // Serializing through JsonConvert escapes quotes and newlines in the SQL. For
                // example, SELECT "x" becomes {"query":"SELECT \"x\""} in the payload.
                string jsonPayload = JsonConvert.SerializeObject(query);

                // Execute SQL query using Low Level Client
                var queryResults = await client.LowLevel.Sql.QueryAsync<StringResponse>(
                    PostData.String(jsonPayload),
                    null
                );

                // Success reflects the low-level call's HTTP outcome. The body is parsed only in
                // this branch.
                if (queryResults.Success)
                {
                    result = JsonConvert.DeserializeObject<DTO_ElasticSearchSQL>(queryResults.Body);
                    // Deserialization can yield null, for example on an empty body, and that case
                    // is reported as a -1 status with the raw body logged.
                    if (result == null)
                    {
                        result = new DTO_ElasticSearchSQL
                        {
                            statusCode = -1,
                            statusmessage = "Failed to deserialize Elasticsearch response"
                        };
                        ValtaTo.Utilities.TracerHelper.Error($"ExecuteElasticSQLQueryAsync: Failed to deserialize response. Body: {queryResults.Body}", "Platform", "ExecuteElasticSQLQueryAsync");
                    }
                    else
                    {
                        // Convert raw rows into resultData (List of dictionaries keyed by column name)
                        try
                        {
                            // Each row is paired with the column list by position, up to the
                            // shorter of the two. With 3 columns and a 2-value row, the dictionary
                            // gets 2 keys. Extra row cells are dropped, and missing ones are
                            // simply absent.
                            if (result.Columns != null && result.Rows != null)
                            {
                                foreach (var row in result.Rows)
                                {
                                    // Keys compare case-insensitively, so columns named "Id" and
                                    // "id" share one key, and the later column's value wins.
                                    var dict = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                                    var max = Math.Min(result.Columns.Count, row.Count);
                                    for (int i = 0; i < max; i++)
                                    {
                                        // A column with a null entry or null name is keyed by its
                                        // position, so index 2 becomes "col2".
                                        var colName = result.Columns[i]?.Name ?? ($"col{i}");
                                        dict[colName] = row[i];
                                    }
                                    result.resultData.Add(dict);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A conversion error is logged but does not change the outcome: the
                            // status below is still set to 1, and resultData keeps whatever rows
                            // were added before the failure.
                            ValtaTo.Utilities.TracerHelper.Error($"ExecuteElasticSQLQueryAsync: Error converting rows to resultData: {ex.Message}", "Platform", "ExecuteElasticSQLQueryAsync");
                            ValtaTo.Utilities.ErrorHandler.AppHandleError(ex, "ExecuteElasticSQLQueryAsync - Convert Rows");
                        }

                        // Status 1 is set only after a non-null deserialization. It overwrites any
                        // status field that came from the response body.
                        result.statusCode = 1;
                        result.statusmessage = "Success";
                        
                        ValtaTo.Utilities.TracerHelper.Info($"ExecuteElasticSQLQueryAsync: Successfully executed SQL query. Rows returned: {result.Rows?.Count ?? 0}, ResultData entries: {result.resultData?.Count ?? 0}", "Platform", "ExecuteElasticSQLQueryAsync");
                    }
                }
                else
                {
                    // The caller gets a generic message here. The server's own error text appears
                    // only in the log lines below.
                    result.statusCode = -1;
                    result.statusmessage = "Failed executing SQL query against Elasticsearch";

                    // On failure the body usually holds the server's error JSON. When it is null,
                    // NEST's debug text is used instead.
                    string errorMessage = queryResults.Body ?? queryResults.DebugInformation;
                    ValtaTo.Utilities.TracerHelper.Error($"ExecuteElasticSQLQueryAsync: Error executing SQL query. Status: {queryResults.HttpStatusCode}, Error: {errorMessage}", "Platform", "ExecuteElasticSQLQueryAsync");
                    // The full SQL text is written to the error log alongside the failure.
                    ValtaTo.Utilities.TracerHelper.Error($"ExecuteElasticSQLQueryAsync: SQL Query: {sqlQuery}", "Platform", "ExecuteElasticSQLQueryAsync");
                }
            }
            catch (Exception ex)
            {
                // If the exception happens after deserialization, result is already the parsed
                // object, and only its status and message are overwritten.
                result.statusCode = -1;
                result.statusmessage = "Exception executing SQL query: " + ex.Message;
                ValtaTo.Utilities.TracerHelper.Error($"ExecuteElasticSQLQueryAsync: Exception executing SQL query: {ex.Message}", "Platform", "ExecuteElasticSQLQueryAsync");
                ValtaTo.Utilities.TracerHelper.Error($"ExecuteElasticSQLQueryAsync: SQL Query: {sqlQuery}", "Platform", "ExecuteElasticSQLQueryAsync");
                ValtaTo.Utilities.ErrorHandler.AppHandleError(ex, $"ExecuteElasticSQLQueryAsync - Query: {sqlQuery}");
            }
            return result;
        }

        /// <summary>
        /// Executes an SQL query against ElasticSearch with a given fetch size
        /// </summary>
        /// <param name="sqlQuery">SQL query to execute</param>
        /// <param name="fetchSize">Number of rows to fetch per page</param>
        /// <returns>Query results</returns>
        public static async Task<DTO_ElasticSearchSQL> ExecuteElasticSQLQueryWithPaginationAsync(string sqlQuery, int fetchSize = 1000)
        {
            // Sends the same request as ExecuteElasticSQLQueryAsync but adds fetch_size. It makes
            // one request, so only the first page, at most fetchSize rows, comes back here.
            DTO_ElasticSearchSQL result = new DTO_ElasticSearchSQL();
            try
            {
                if (string.IsNullOrWhiteSpace(sqlQuery))
                {
                    ValtaTo.Utilities.TracerHelper.Error("ExecuteElasticSQLQueryWithPaginationAsync: SQL query cannot be null or empty", "Platform", "ExecuteElasticSQLQueryWithPaginationAsync");
                    result.statusCode = -1;
                    result.statusmessage = "SQL query cannot be null or empty";
                    return result;
                }

                if (client == null)
                {
                    ValtaTo.Utilities.TracerHelper.Error("ExecuteElasticSQLQueryWithPaginationAsync: Elasticsearch client is not initialized", "Platform", "ExecuteElasticSQLQueryWithPaginationAsync");
                    result.statusCode = -1;
                    result.statusmessage = "Elasticsearch client is not initialized";
                    return result;
                }

                // Create the query object with fetch_size and serialize to JSON string
                var query = new
                {
                    query = sqlQuery,
                    fetch_size = fetchSize
                };
                // With the default fetch size, the payload is {"query":"...","fetch_size":1000}.
                string jsonPayload = JsonConvert.SerializeObject(query);

                // Execute SQL query using Low Level Client
                var queryResults = await client.LowLevel.Sql.QueryAsync<StringResponse>(
                    PostData.String(jsonPayload),
                    null
                );

                if (queryResults.Success)
                {
                    result = JsonConvert.DeserializeObject<DTO_ElasticSearchSQL>(queryResults.Body);
                    if (result == null)
                    {
                        result = new DTO_ElasticSearchSQL
                        {
                            statusCode = -1,
                            statusmessage = "Failed to deserialize Elasticsearch response"
                        };
                        ValtaTo.Utilities.TracerHelper.Error($"ExecuteElasticSQLQueryWithPaginationAsync: Failed to deserialize response. Body: {queryResults.Body}", "Platform", "ExecuteElasticSQLQueryWithPaginationAsync");
                    }
                    else
                    {
                        // Unlike ExecuteElasticSQLQueryAsync, rows are not converted into
                        // resultData here, so consumers must pair Rows with Columns themselves.
                        result.statusCode = 1;
                        result.statusmessage = "Success";
                        
                        ValtaTo.Utilities.TracerHelper.Info($"ExecuteElasticSQLQueryWithPaginationAsync: Successfully executed SQL query. Rows returned: {result.Rows?.Count ?? 0}", "Platform", "ExecuteElasticSQLQueryWithPaginationAsync");
                    }
                }
                else
                {
                    // Failure handling matches ExecuteElasticSQLQueryAsync: a generic status
                    // message for the caller, with details only in the log.
                    result.statusCode = -1;
                    result.statusmessage = "Failed executing SQL query against Elasticsearch";

                    string errorMessage = queryResults.Body ?? queryResults.DebugInformation;
                    ValtaTo.Utilities.TracerHelper.Error($"ExecuteElasticSQLQueryWithPaginationAsync: Error executing SQL query. Status: {queryResults.HttpStatusCode}, Error: {errorMessage}", "Platform", "ExecuteElasticSQLQueryWithPaginationAsync");
                    ValtaTo.Utilities.TracerHelper.Error($"ExecuteElasticSQLQueryWithPaginationAsync: SQL Query: {sqlQuery}", "Platform", "ExecuteElasticSQLQueryWithPaginationAsync");
                }
            }
            catch (Exception ex)
            {
                result.statusCode = -1;
                result.statusmessage = "Exception executing SQL query: " + ex.Message;
                ValtaTo.Utilities.TracerHelper.Error($"ExecuteElasticSQLQueryWithPaginationAsync: Exception executing SQL query: {ex.Message}", "Platform", "ExecuteElasticSQLQueryWithPaginationAsync");
                ValtaTo.Utilities.TracerHelper.Error($"ExecuteElasticSQLQueryWithPaginationAsync: SQL Query: {sqlQuery}", "Platform", "ExecuteElasticSQLQueryWithPaginationAsync");
                ValtaTo.Utilities.ErrorHandler.AppHandleError(ex, $"ExecuteElasticSQLQueryWithPaginationAsync - Query: {sqlQuery}");
            }
            return result;
        }

        /// <summary>
        /// Translates SQL query to native ElasticSearch DSL
        /// </summary>
        /// <param name="sqlQuery">SQL query to translate</param>
        /// <returns>DSL query string, or null if translation failed</returns>
        public static async Task<string> TranslateSQLToElasticDSLAsync(string sqlQuery)
        {
            // Returns the translated query body on success and null for every failure: blank
            // input, no client, an error response or an exception.
            try
            {
                if (string.IsNullOrWhiteSpace(sqlQuery))
                {
                    ValtaTo.Utilities.TracerHelper.Error("TranslateSQLToElasticDSLAsync: SQL query cannot be null or empty", "Platform", "TranslateSQLToElasticDSLAsync");
                    return null;
                }

                if (client == null)
                {
                    ValtaTo.Utilities.TracerHelper.Error("TranslateSQLToElasticDSLAsync: Elasticsearch client is not initialized", "Platform", "TranslateSQLToElasticDSLAsync");
                    return null;
                }

                // Create the query object and serialize to JSON string
                var query = new
                {
                    query = sqlQuery
                };
                string jsonPayload = JsonConvert.SerializeObject(query);

                // Execute SQL translation using Low Level Client
                var translateResults = await client.LowLevel.Sql.TranslateAsync<StringResponse>(
                    PostData.String(jsonPayload),
                    null
                );

                // Same request body as the query method, sent to the translate endpoint, which
                // returns the query DSL the server would run for this SQL.
                if (translateResults.Success)
                {
                    ValtaTo.Utilities.TracerHelper.Info($"TranslateSQLToElasticDSLAsync: Successfully translated SQL to DSL", "Platform", "TranslateSQLToElasticDSLAsync");
                    // Returns the raw JSON text as the server sent it, without parsing or
                    // validation.
                    return translateResults.Body;
                }
                else
                {
                    string errorMessage = translateResults.Body ?? translateResults.DebugInformation;
                    ValtaTo.Utilities.TracerHelper.Error($"TranslateSQLToElasticDSLAsync: Error translating SQL. Status: {translateResults.HttpStatusCode}, Error: {errorMessage}", "Platform", "TranslateSQLToElasticDSLAsync");
                    return null;
                }
            }
            catch (Exception ex)
            {
                ValtaTo.Utilities.TracerHelper.Error($"TranslateSQLToElasticDSLAsync: Exception translating SQL query: {ex.Message}", "Platform", "TranslateSQLToElasticDSLAsync");
                ValtaTo.Utilities.ErrorHandler.AppHandleError(ex, $"TranslateSQLToElasticDSLAsync - Query: {sqlQuery}");
                return null;
            }
        }

        /// <summary>
        /// Checks if an ElasticSearch index exists
        /// </summary>
        /// <param name="indexName">Name of the index to check</param>
        /// <returns>True if index exists, false otherwise</returns>
        public static bool IndexExists(string indexName)
        {
            // Blocking counterpart of IndexExistsAsync. It logs a missing client, which the async
            // version does not.
            try
            {
                if (string.IsNullOrWhiteSpace(indexName))
                    return false;

                if (client == null)
                {
                    ValtaTo.Utilities.TracerHelper.Error("IndexExists: Elasticsearch client is not initialized", "Platform", "IndexExists");
                    return false;
                }

                // Lowercases with the invariant culture, so the resulting name does not depend on
                // the current thread's culture.
                indexName = indexName.ToLowerInvariant();

                // Synchronous call: the current thread waits for the HTTP round trip.
                var existsResponse = client.Indices.Exists(indexName);
                if (existsResponse == null)
                    return false;

                // Requires all three conditions, so a valid response with any status other than
                // 200 still returns false.
                return existsResponse.IsValid &&
                       existsResponse.Exists &&
                       existsResponse.ApiCall.HttpStatusCode == 200;
            }
            catch (Exception ex)
            {
                ValtaTo.Utilities.TracerHelper.Error($"IndexExists: Error checking if index '{indexName}' exists: {ex.Message}", "Platform", "IndexExists");
                ValtaTo.Utilities.ErrorHandler.AppHandleError(ex, $"IndexExists - Index: {indexName}");
                return false;
            }
        }

        /// <summary>
        /// Gets all documents with version = 10000 from an ElasticSearch index
        /// </summary>
        /// <param name="indexName">Name of the ElasticSearch index</param>
        /// <returns>Query results containing the documents</returns>
        public static async Task<DTO_ElasticSearchSQL> GetDocumentsToPublish(string indexName)
        {
            // Unlike the other helpers, this method throws on failure. Only a blank index name
            // returns a freshly constructed, empty DTO instead.
            try
            {
                if (string.IsNullOrWhiteSpace(indexName))
                {
                    ValtaTo.Utilities.TracerHelper.Error("GetDocumentsToPublish: Index name cannot be null or empty", "Platform", "GetDocumentsToPublish");
                    return new DTO_ElasticSearchSQL();
                }

                if (client == null)
                {
                    ValtaTo.Utilities.TracerHelper.Error("GetDocumentsToPublish: ElasticSearch client is not initialized", "Platform", "GetDocumentsToPublish");
                    // Thrown inside the try, so the catch below logs it again, passes it to
                    // AppHandleError and rethrows it to the caller.
                    throw new InvalidOperationException("ElasticSearch client is not initialized.");
                }

                // Build SQL query
                string sqlQuery = $"SELECT en, Id, version FROM \"{indexName.Replace("\"", "\"\"")}\" WHERE version = 10000";

                // The index name is wrapped as a double-quoted SQL identifier, with embedded
                // quotes doubled. For example, my"idx becomes "my""idx". The query selects the en,
                // Id and version fields of rows whose version equals 10000.
                ValtaTo.Utilities.TracerHelper.Info($"GetDocumentsToPublish: Executing query: {sqlQuery}", "Platform", "GetDocumentsToPublish");

                // Execute SQL query
                DTO_ElasticSearchSQL result = await ExecuteElasticSQLQueryAsync(sqlQuery);

                // Anything other than status 1, or a null resultData, is turned into an exception
                // carrying the status message.
                if (result.statusCode != 1 || result.resultData == null)
                {
                    ValtaTo.Utilities.TracerHelper.Error($"GetDocumentsToPublish: Failed to fetch documents. Status: {result.statusCode}, Message: {result.statusmessage}", "Platform", "GetDocumentsToPublish");
                    throw new Exception($"Error querying ElasticSearch: {result.statusmessage}");
                }

                // The count comes from resultData, which ExecuteElasticSQLQueryAsync fills one
                // entry per returned row.
                ValtaTo.Utilities.TracerHelper.Info($"GetDocumentsToPublish: Successfully fetched {result.resultData.Count} documents with version = 10000", "Platform", "GetDocumentsToPublish");

                return result;
            }
            catch (Exception ex)
            {
                ValtaTo.Utilities.TracerHelper.Error($"GetDocumentsToPublish: Error in GetDocumentsToPublish: {ex.Message}", "Platform", "GetDocumentsToPublish");
                ValtaTo.Utilities.ErrorHandler.AppHandleError(ex, $"GetDocumentsToPublish - Index: {indexName}");
                // Rethrows with throw; so the original stack trace is preserved for the caller.
                throw;
            }
        }

        /// <summary>
        /// Updates version for a set of documents in ElasticSearch
        /// </summary>
        /// <param name="indexName">Name of the ElasticSearch index</param>
        /// <param name="documents">List of arbitrary JsonSerializable documents containing Id and version</param>
        /// <returns>True if successful</returns>
        public static bool UpdateDocumentVersions(string indexName, List<object> documents)
        {
            // Synchronous wrapper: it waits on BulkIndexDocumentsAsync through Result, so the
            // calling thread blocks until the bulk request finishes.
            try
            {
                // Throws instead of returning false. The catch below logs and rethrows it.
                if (client == null) throw new InvalidOperationException("ElasticSearch client is not initialized.");

                List<object> docs = new List<object>();
                // A null documents list fails on enumeration, and that exception is logged and
                // rethrown like any other.
                foreach (var doc in documents)
                {
                    // Only items that are Dictionary<string, object> are kept. Anything else is
                    // skipped without logging.
                    var dictDoc = doc as Dictionary<string, object>;
                    if (dictDoc == null) continue;

                    int id = 0;
                    if (dictDoc.TryGetValue("Id", out object idObj))
                    {
                        // A long id outside the int range makes Convert.ToInt32 throw
                        // OverflowException, which aborts the whole call. A string that does not
                        // parse as int leaves the id at 0.
                        if (idObj is int) id = (int)idObj;
                        else if (idObj is long) id = Convert.ToInt32((long)idObj);
                        else if (idObj is string && int.TryParse((string)idObj, out int idVal)) id = idVal;
                    }

                    int newVersion = 0;
                    if (dictDoc.TryGetValue("version", out object verObj))
                    {
                        // Version conversion follows the same rules: long values beyond int range
                        // throw, and unparseable strings leave 0.
                        if (verObj is int) newVersion = (int)verObj;
                        else if (verObj is long) newVersion = Convert.ToInt32((long)verObj);
                        else if (verObj is string && int.TryParse((string)verObj, out int verVal)) newVersion = verVal;
                    }

                    // The dictionary itself is forwarded unchanged, so every key it holds is
                    // indexed as a document field.
                    docs.Add(dictDoc);
                }

                // The document id combines Id and version with a pipe. For example, Id 42 and
                // version 3 give "42|3". Each new version therefore becomes a separate document
                // rather than overwriting the earlier one, and a dictionary lacking either key
                // gets a null id.
                return BulkIndexDocumentsAsync(indexName, docs, doc =>
                {
                    var d = doc as Dictionary<string, object>;
                    if (d != null && d.ContainsKey("Id") && d.ContainsKey("version"))
                        return $"{d["Id"]}|{d["version"]}";
                    return null;
                }).Result;
            }
            catch (Exception ex)
            {
                // BulkIndexDocumentsAsync reports its own failures as false rather than throwing.
                // Exceptions reaching here come from the checks and conversions in this method.
                ValtaTo.Utilities.TracerHelper.Error("Error in UpdateDocumentVersions: " + ex.Message, "Platform", "UpdateDocumentVersions");
                throw;
            }
        }
    }
}
