// Stand-in for an Elasticsearch 7.17 node, which cannot be had here: a small HTTP server on 127.0.0.1 that
// keeps indices and their documents in memory and answers in Elasticsearch's JSON shapes (with the header
// X-elastic-product: Elasticsearch that NEST checks): ping, index exists / create / delete, _bulk index and
// delete actions, _sql (the SELECT runs on an in-memory SQLite table built from the index's documents) and
// _sql/translate (a SELECT of columns with a WHERE of comparisons joined by AND, ORDER BY and LIMIT becomes
// the query DSL: fields, term / range / bool must clauses, sort and size). An Authorization header that holds
// no user and password is refused with 401, as a secured node does; any user and password are let in. Start
// it alone with:
// dotnet run --project stubs -- <port>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public class ElasticsearchStandIn
    {
        private class Index
        {
            /// <summary>
            /// Only field names are kept, so the types in a mapping are dropped; Elasticsearch
            /// stores a type for each mapped field.
            /// </summary>
            public List<string> MappedFields = new List<string>();
            public Dictionary<string, JObject> Documents = new Dictionary<string, JObject>();
        }

        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, Index> indices = new Dictionary<string, Index>();

        public ElasticsearchStandIn(int port)
        {
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 9200;
            new ElasticsearchStandIn(port).Start();
            Console.WriteLine("Elasticsearch stand-in listening on http://127.0.0.1:" + port);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    _ = Task.Run(() => Handle(context));
                }
            });
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Handle(HttpListenerContext context)
        {
            string method = context.Request.HttpMethod;
            string[] path = context.Request.Url.AbsolutePath.Trim('/').Split('/');
            string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
            int status = 200;
            JToken answer;
            string authorization = context.Request.Headers["Authorization"];
            lock (indices)
            {
                if (authorization != null && !HasCredentials(authorization))
                    answer = Error(401, "security_exception", "unable to authenticate with provided credentials", ref status);
                else if (path[0] == "")
                    answer = new JObject { ["name"] = "stand-in", ["cluster_name"] = "stand-in", ["version"] = new JObject { ["number"] = "7.17.5", ["build_flavor"] = "default" }, ["tagline"] = "You Know, for Search" };
                else if (path[0] == "_sql" && path.Length == 1)
                    answer = body == "" ? Error(400, "parse_exception", "request body or source parameter is required", ref status) : Sql(JObject.Parse(body), ref status);
                else if (path[0] == "_sql" && path[1] == "translate")
                    answer = Translate(JObject.Parse(body), ref status);
                else if (path[path.Length - 1] == "_bulk")
                    answer = Bulk(path.Length > 1 ? path[0] : null, body);
                else if (method == "PUT")
                    answer = CreateIndex(path[0], body, ref status);
                else if (!indices.ContainsKey(path[0]))
                    answer = Error(404, "index_not_found_exception", "no such index [" + path[0] + "]", ref status);
                else if (method == "DELETE")
                {
                    // Only the exact index named in the path is removed; Elasticsearch also
                    // accepts a comma-separated list of indices here.
                    indices.Remove(path[0]);
                    answer = new JObject { ["acknowledged"] = true };
                }
                else
                    answer = new JObject();
            }
            context.Response.StatusCode = status;
            context.Response.Headers["X-elastic-product"] = "Elasticsearch";
            context.Response.ContentType = "application/json; charset=UTF-8";
            byte[] bytes = Encoding.UTF8.GetBytes(answer.ToString(Formatting.None));
            if (method != "HEAD") context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        // As with security on: a request may come without an Authorization header, but one that it carries
        // must hold a user and a password.
        private static bool HasCredentials(string authorization)
        {
            Match basic = Regex.Match(authorization, @"^Basic (?<credentials>\S+)$");
            try { return basic.Success && Encoding.UTF8.GetString(Convert.FromBase64String(basic.Groups["credentials"].Value)).Contains(":"); }
            catch (FormatException) { return false; }
        }

        private static JObject Error(int status, string type, string reason, ref int statusCode)
        {
            statusCode = status;
            JObject error = new JObject { ["type"] = type, ["reason"] = reason };
            return new JObject { ["error"] = new JObject { ["root_cause"] = new JArray(error.DeepClone()), ["type"] = type, ["reason"] = reason }, ["status"] = status };
        }

        private JToken CreateIndex(string name, string body, ref int status)
        {
            if (indices.ContainsKey(name))
                return Error(400, "resource_already_exists_exception", "index [" + name + "] already exists", ref status);
            Index index = new Index();
            JObject properties = string.IsNullOrWhiteSpace(body) ? null : JObject.Parse(body).SelectToken("mappings.properties") as JObject;
            if (properties != null) index.MappedFields.AddRange(properties.Properties().Select(p => p.Name));
            indices[name] = index;
            return new JObject { ["acknowledged"] = true, ["shards_acknowledged"] = true, ["index"] = name };
        }

        private JToken Bulk(string defaultIndex, string body)
        {
            JArray items = new JArray();
            bool errors = false;
            string[] lines = body.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < lines.Length; i++)
            {
                JProperty action = JObject.Parse(lines[i]).Properties().First();
                string name = (string)action.Value["_index"] ?? defaultIndex;
                string id = (string)action.Value["_id"] ?? Guid.NewGuid().ToString("N");
                JObject item = new JObject { ["_index"] = name, ["_type"] = "_doc", ["_id"] = id };
                Index index;
                if (action.Name == "delete")
                {
                    if (!indices.TryGetValue(name, out index))
                    {
                        int status = 0;
                        item["error"] = Error(404, "index_not_found_exception", "no such index [" + name + "]", ref status)["error"];
                        item["status"] = 404;
                        errors = true;
                    }
                    else
                    {
                        bool found = index.Documents.Remove(id);
                        item["result"] = found ? "deleted" : "not_found";
                        item["status"] = found ? 200 : 404;
                    }
                }
                else
                {
                    // Every action other than delete is handled as index, and the next line is
                    // stored whole as the document. Elasticsearch would instead apply the doc of
                    // an update action, or refuse a create for an id that already exists.
                    if (!indices.TryGetValue(name, out index)) indices[name] = index = new Index();
                    bool exists = index.Documents.ContainsKey(id);
                    index.Documents[id] = JObject.Parse(lines[++i]);
                    // The version stays 1 even when a document is replaced; Elasticsearch raises
                    // it on each write.
                    item["_version"] = 1;
                    item["result"] = exists ? "updated" : "created";
                    item["status"] = exists ? 200 : 201;
                }
                items.Add(new JObject { [action.Name] = item });
            }
            return new JObject { ["took"] = 1, ["errors"] = errors, ["items"] = items };
        }

        private SqliteConnection OpenIndicesAsTables()
        {
            SqliteConnection connection = new SqliteConnection("Data Source=:memory:");
            connection.Open();
            foreach (KeyValuePair<string, Index> index in indices)
            {
                List<string> fields = index.Value.MappedFields.Concat(index.Value.Documents.Values.SelectMany(d => d.Properties().Select(p => p.Name)))
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                if (fields.Count == 0) fields.Add("_id");
                Execute(connection, "CREATE TABLE \"" + index.Key + "\" (" + string.Join(", ", fields.Select(f => "\"" + f + "\"")) + ")");
                foreach (JObject document in index.Value.Documents.Values)
                {
                    List<JProperty> values = document.Properties().ToList();
                    if (values.Count == 0) continue;
                    SqliteCommand insert = connection.CreateCommand();
                    insert.CommandText = "INSERT INTO \"" + index.Key + "\" (" + string.Join(", ", values.Select(p => "\"" + p.Name + "\"")) + ") VALUES ("
                        + string.Join(", ", values.Select((p, n) => "$p" + n)) + ")";
                    for (int n = 0; n < values.Count; n++)
                    {
                        JToken value = values[n].Value;
                        object parameter = value.Type == JTokenType.Integer ? (object)value.Value<long>()
                            : value.Type == JTokenType.Float ? value.Value<double>()
                            : value.Type == JTokenType.Boolean ? (value.Value<bool>() ? 1L : 0L)
                            : value.Type == JTokenType.Null ? DBNull.Value
                            : value.Type == JTokenType.String || value.Type == JTokenType.Date ? value.ToString()
                            : (object)value.ToString(Formatting.None);
                        insert.Parameters.AddWithValue("$p" + n, parameter);
                    }
                    insert.ExecuteNonQuery();
                }
            }
            return connection;
        }

        private static void Execute(SqliteConnection connection, string sql)
        {
            SqliteCommand command = connection.CreateCommand();
            command.CommandText = sql;
            command.ExecuteNonQuery();
        }

        private JToken Sql(JObject request, ref int status)
        {
            int fetchSize = (int?)request["fetch_size"] ?? 1000;
            try
            {
                using (SqliteConnection connection = OpenIndicesAsTables())
                {
                    SqliteCommand command = connection.CreateCommand();
                    command.CommandText = (string)request["query"];
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        JArray columns = new JArray();
                        JArray rows = new JArray();
                        // Rows beyond fetch_size are dropped and no cursor is returned, whereas
                        // Elasticsearch returns a cursor for fetching the rest.
                        while (rows.Count < fetchSize && reader.Read())
                        {
                            JArray row = new JArray();
                            for (int i = 0; i < reader.FieldCount; i++) row.Add(reader.IsDBNull(i) ? JValue.CreateNull() : new JValue(reader.GetValue(i)));
                            rows.Add(row);
                        }
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            // Column types come only from the values in the first row, giving
                            // long, double, text or null; Elasticsearch reports the mapped type of
                            // the field.
                            JTokenType type = rows.Count > 0 ? rows[0][i].Type : JTokenType.Null;
                            columns.Add(new JObject { ["name"] = reader.GetName(i), ["type"] = type == JTokenType.Integer ? "long" : type == JTokenType.Float ? "double" : type == JTokenType.String ? "text" : "null" });
                        }
                        return new JObject { ["columns"] = columns, ["rows"] = rows };
                    }
                }
            }
            catch (SqliteException ex)
            {
                return Error(400, "verification_exception", ex.Message, ref status);
            }
        }

        private static readonly Regex SelectPattern = new Regex(@"^\s*SELECT\s+(?<fields>.+?)\s+FROM\s+(""[^""]+""|\w+)(\s+WHERE\s+(?<where>.+?))?(\s+ORDER\s+BY\s+(?<order>.+?))?(\s+LIMIT\s+(?<limit>\d+))?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private const string NamePattern = @"^\s*(""(?<name>[^""]+)""|(?<name>\w+))";
        private static readonly Regex FieldPattern = new Regex(NamePattern + @"\s*$");
        private static readonly Regex ComparisonPattern = new Regex(NamePattern + @"\s*(?<op>>=|<=|=|>|<)\s*('(?<text>[^']*)'|(?<number>-?\d+(\.\d+)?))\s*$");
        private static readonly Regex SortPattern = new Regex(NamePattern + @"(\s+(?<order>ASC|DESC))?\s*$", RegexOptions.IgnoreCase);

        private static Match Read(Regex pattern, string text)
        {
            Match match = pattern.Match(text);
            if (!match.Success) throw new FormatException("cannot translate [" + text.Trim() + "]");
            return match;
        }

        private JToken Translate(JObject request, ref int status)
        {
            string sql = (string)request["query"];
            try
            {
                using (SqliteConnection connection = OpenIndicesAsTables())
                {
                    Execute(connection, "EXPLAIN " + sql);
                }
                Match select = Read(SelectPattern, sql);
                JArray fields = new JArray(select.Groups["fields"].Value.Split(',').Select(f => new JObject { ["field"] = Read(FieldPattern, f).Groups["name"].Value }));
                JArray must = new JArray();
                if (select.Groups["where"].Success)
                    foreach (string comparison in Regex.Split(select.Groups["where"].Value, @"\s+AND\s+", RegexOptions.IgnoreCase))
                    {
                        Match match = Read(ComparisonPattern, comparison);
                        string op = match.Groups["op"].Value;
                        JToken value = match.Groups["text"].Success ? new JValue(match.Groups["text"].Value) : JToken.Parse(match.Groups["number"].Value);
                        must.Add(op == "="
                            ? new JObject { ["term"] = new JObject { [match.Groups["name"].Value] = new JObject { ["value"] = value } } }
                            : new JObject { ["range"] = new JObject { [match.Groups["name"].Value] = new JObject { [op == ">" ? "gt" : op == ">=" ? "gte" : op == "<" ? "lt" : "lte"] = value } } });
                    }
                JObject answer = new JObject
                {
                    ["size"] = select.Groups["limit"].Success ? int.Parse(select.Groups["limit"].Value) : 1000,
                    ["query"] = must.Count == 0 ? new JObject { ["match_all"] = new JObject() } : must.Count == 1 ? must[0] : new JObject { ["bool"] = new JObject { ["must"] = must } },
                    ["_source"] = false,
                    ["fields"] = fields
                };
                if (select.Groups["order"].Success)
                    answer["sort"] = new JArray(select.Groups["order"].Value.Split(',').Select(o => Read(SortPattern, o)).Select(o => new JObject
                        { [o.Groups["name"].Value] = new JObject { ["order"] = o.Groups["order"].Success ? o.Groups["order"].Value.ToLowerInvariant() : "asc" } }));
                return answer;
            }
            catch (Exception ex) when (ex is SqliteException || ex is FormatException)
            {
                return Error(400, "verification_exception", ex.Message, ref status);
            }
        }
    }
}
