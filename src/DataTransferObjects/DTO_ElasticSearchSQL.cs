/*
 * Shape of an Elasticsearch SQL answer as Program reads it: status text plus resultData rows.
 */
using System.Collections.Generic;

namespace ValtaTo.DataTransferObjects
{
    public class DTO_ElasticSearchSQL
    {
        public List<DTO_ElasticSearchColumn> Columns { get; set; }
        public List<List<object>> Rows { get; set; }
        /// <summary>
        /// Starts empty, so iterating it never meets null unless it is replaced.
        /// </summary>
        public List<Dictionary<string, object>> resultData { get; set; } = new List<Dictionary<string, object>>();
        public int statusCode { get; set; }
        public string statusmessage { get; set; }
    }

    public class DTO_ElasticSearchColumn
    {
        public string Name { get; set; }
    }
}
