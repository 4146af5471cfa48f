/*
 * Opens a new connection for each call, using the provider and connection string held in two
 * environment variables. It runs one SQL text and returns either a DataSet or a list mapped by
 * Dapper. Both Query paths follow the same failure rule: unless ThrowSqlExceptions is set, any
 * exception is logged through TracerHelper.Error and turned into an empty result. This includes an
 * unregistered provider or a bad connection string.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Dapper;
using ValtaTo.Utilities;

namespace Foundations.CommonPlatform.DataLayer
{
    /// <summary>
    /// Runs the platform's queries on the database named by the settings COREQUERY_DB_PROVIDER
    /// (an ADO.NET provider registered with DbProviderFactories) and COREQUERY_DB_CONNECTION.
    /// </summary>
    public class BaseDAL
    {
        /// <summary>
        /// When set, a failing query throws; otherwise it is logged and answered with an empty result.
        /// </summary>
        public static bool ThrowSqlExceptions { get; set; }

        protected static DbConnection OpenConnection()
        {
            // Both variables are read on every call, so changing them redirects the next query.
            // The caller owns the returned open connection and must dispose it.
            DbConnection connection = DbProviderFactories.GetFactory(Environment.GetEnvironmentVariable("COREQUERY_DB_PROVIDER")).CreateConnection();
            connection.ConnectionString = Environment.GetEnvironmentVariable("COREQUERY_DB_CONNECTION");
            connection.Open();
            return connection;
        }

        public static DataSet Query(string sql)
        {
            return Query(sql, null, 30);
        }

        public static DataSet Query(string sql, Dictionary<string, object> parameters, int timeoutSeconds)
        {
            DataSet ds = new DataSet();
            try
            {
                using (DbConnection connection = OpenConnection())
                using (DbCommand command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    command.CommandTimeout = timeoutSeconds;
                    // Null parameters mean none, and a null value is sent as DBNull.Value.
                    foreach (KeyValuePair<string, object> parameter in parameters ?? new Dictionary<string, object>())
                    {
                        DbParameter dbParameter = command.CreateParameter();
                        dbParameter.ParameterName = parameter.Key;
                        dbParameter.Value = parameter.Value ?? DBNull.Value;
                        command.Parameters.Add(dbParameter);
                    }
                    using (DbDataReader reader = command.ExecuteReader())
                    {
                        // Turned off before Load so that duplicate or null values in the result
                        // cannot fail on constraints inferred from the reader's schema.
                        ds.EnforceConstraints = false;
                        ds.Load(reader, LoadOption.OverwriteChanges, "Table");
                    }
                }
            }
            catch (Exception ex)
            {
                if (ThrowSqlExceptions) throw;
                TracerHelper.Error("Query failed: " + ex.Message + " SQL: " + sql, "Platform", "BaseDAL.Query");
                // The failure result has no tables, which Helper.GetDataSetRows answers with no
                // rows.
                return new DataSet();
            }
            return ds;
        }

        public static IEnumerable<T> Query<T>(string sql, Dictionary<string, object> args)
        {
            try
            {
                using (DbConnection connection = OpenConnection())
                {
                    // ToList runs the query to the end before the using block disposes the
                    // connection.
                    return connection.Query<T>(sql, new DynamicParameters(args)).ToList();
                }
            }
            catch (Exception ex)
            {
                if (ThrowSqlExceptions) throw;
                TracerHelper.Error("Query failed: " + ex.Message + " SQL: " + sql, "Platform", "BaseDAL.Query");
                return new List<T>();
            }
        }
    }
}
