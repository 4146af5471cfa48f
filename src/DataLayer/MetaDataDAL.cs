using System.Collections.Generic;
using System.Linq;
using ValtaTo.DataTransferObjects;
using ValtaTo.Utilities;

namespace Foundations.CommonPlatform.DataLayer
{
    public class MetaDataDAL : BaseDAL
    {
        /// <summary>
        /// The relation from a fact table to a related table, with the fact table's key column in FK_Name.
        /// </summary>
        public static DTO_MetadataTableRelation GetMetadataTableRelation(string factTableName, string measureTableName)
        {
            string query = @"SELECT mtr.fk_Name AS FK_Name FROM MetadataTableRelation mtr
                            INNER JOIN MetadataTable mt ON mt.Id = mtr.fk_TableName
                            INNER JOIN MetadataTable mr ON mr.Id = mtr.fk_RelatedTableName
                            WHERE mt.TableName = @FactTableName AND mr.TableName = @RelatedTableName";
            return Query<DTO_MetadataTableRelation>(query, new Dictionary<string, object> { { "FactTableName", factTableName }, { "RelatedTableName", measureTableName } }).FirstOrDefault();
        }

        /// <summary>
        /// The keys of the rows of a dimension table whose column matches the value (a sql literal);
        /// a value with % is matched with like, and a filter format, where given, is the condition with the value in [val1].
        /// </summary>
        public static List<int> GetDimension_KeySet(Helper.HLDataType dataType, string tableName, string tablePk, string columnName, string matchOperator, string filterValue, string filterFormat)
        {
            string condition = string.IsNullOrEmpty(filterFormat)
                ? string.Format("[{0}] {1} {2}", columnName, filterValue.Contains("%") ? "like" : matchOperator, filterValue)
                : filterFormat.Replace("[AliasName1]", tableName).Replace("[ColumnName1]", columnName).Replace("[val1]", filterValue.Trim('\''));
            return Query<int>(string.Format("SELECT [{0}] FROM {1} WHERE {2}", tablePk, tableName, condition), new Dictionary<string, object>()).ToList();
        }

        public static List<DTO_MetadataDrillThruColumn> GetMetaDataDrillThruColumns(int drillThruSetId)
        {
            string query = @"SELECT Id AS MDSColumnId, DataType, FieldName, SqlColumnName1, SqlAliasName1, SqlTableName1, SqlTableName1_PK,
                            SqlFactTableName, SqlFactTableAliasName, SqlFactTableJoinKey, IsFactColNonNullable, EmptyColor, JavascriptTarget,
                            javascriptTargetParams, DisplayOrder
                            FROM DrillThruColumn WHERE DrillThruSetId = @DrillThruSetId ORDER BY DisplayOrder";
            return Query<DTO_MetadataDrillThruColumn>(query, new Dictionary<string, object> { { "DrillThruSetId", drillThruSetId } }).ToList();
        }
    }
}
