/*
 * Metadata of one field: its type and name, and the SQL table, alias, column and key that hold it.
 * It also records how the field joins to its fact table and the filters that apply.
 */
using ValtaTo.Utilities;

namespace ValtaTo.DataTransferObjects
{
    public class DTO_MetaData
    {
        public int FieldKey { get; set; }
        /// <summary>
        /// Defaults to HLDataType.String, the enum's first member.
        /// </summary>
        public Helper.HLDataType DataType { get; set; }
        public string FieldName { get; set; }
        public string DrillThruDefault { get; set; }
        public string SqlFieldName { get; set; }
        public string SqlColumnName1 { get; set; }
        public string SqlColumnName1_distinct { get; set; }
        public string SqlAliasName1 { get; set; }
        public string SqlTableName1 { get; set; }
        public string SqlTableName1_PK { get; set; }
        public string SqlFactTableName { get; set; }
        public string SqlFactTableName_PK { get; set; }
        public string SqlFactTableAliasName { get; set; }
        public string SqlFactTableJoinKey { get; set; }
        public string SqlFactGroupName { get; set; }
        public bool IsFactColNonNullable { get; set; }
        public string SqlFilter { get; set; }
        public string FactFilter { get; set; }
        public string SqlColumnFunction { get; set; }
        /// <summary>
        /// Helper.IsComputed compares this with Computed, ignoring case.
        /// </summary>
        public string SqlColumnFunctionText { get; set; }
    }
}
