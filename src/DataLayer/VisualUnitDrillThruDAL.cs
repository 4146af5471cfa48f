/*
 * Three small helpers. Two read single tables through BaseDAL.Query<T> with named parameters,
 * matched to DTO properties by column alias. The third formats a list separator.
 */
using System.Collections.Generic;
using System.Linq;
using ValtaTo.DataTransferObjects;

namespace Foundations.CommonPlatform.DataLayer
{
    public class VisualUnitDrillThruDAL : BaseDAL
    {
        /// <summary>
        /// The drill through set of a measure, or null where the measure has no such set.
        /// </summary>
        public static DDTO_DrillThruSet GetDrillThruSet(int drillThruSetId, int dtMeasureId)
        {
            string query = @"SELECT Id, SortColumns, FactGroupName, FromTableQuery, FromTableQuery_PK, DeepestFactTable_Alias
                            FROM DrillThruSet WHERE Id = @Id AND MeasureId = @MeasureId";
            // Both Id and MeasureId must match; no match, or a logged failure, gives null.
            return Query<DDTO_DrillThruSet>(query, new Dictionary<string, object> { { "Id", drillThruSetId }, { "MeasureId", dtMeasureId } }).FirstOrDefault();
        }
    }

    public class BusinessParameterDAL : BaseDAL
    {
        public List<DTO_BusinessParameter> GetBusinessParameterById(int id)
        {
            // Only rows marked Available = 'Y' are returned, and there may be none.
            string query = @"SELECT Id, Guid, Name, BPValue, DataType, ValidUntil FROM BusinessParameters WHERE Available = 'Y' AND Id = @Id";
            return Query<DTO_BusinessParameter>(query, new Dictionary<string, object> { { "Id", id } }).ToList();
        }
    }

    public class HelperDAL
    {
        public static string SuffixComma(string value)
        {
            // Gives ", " for any non-empty value and nothing for null or empty.
            return string.IsNullOrEmpty(value) ? string.Empty : ", ";
        }
    }
}
