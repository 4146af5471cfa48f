/*
 * Plain row shapes that Dapper fills from the DAL queries by matching column names or aliases to
 * property names. Renaming a property here therefore needs the same change to the query aliases.
 */
namespace ValtaTo.DataTransferObjects
{
    /// <summary>
    /// Columns of one DrillThruSet row, as selected by VisualUnitDrillThruDAL.GetDrillThruSet.
    /// </summary>
    public class DDTO_DrillThruSet
    {
        public int Id { get; set; }
        public string SortColumns { get; set; }
        public string FactGroupName { get; set; }
        public string FromTableQuery { get; set; }
        public string FromTableQuery_PK { get; set; }
        public string DeepestFactTable_Alias { get; set; }
    }

    /// <summary>
    /// Filled by MetaDataDAL.GetMetaDataDrillThruColumns, where MDSColumnId comes from the
    /// DrillThruColumn Id through an alias. Rows arrive in DisplayOrder.
    /// </summary>
    public class DTO_MetadataDrillThruColumn
    {
        public int MDSColumnId { get; set; }
        public string DataType { get; set; }
        public string FieldName { get; set; }
        public string SqlColumnName1 { get; set; }
        public string SqlAliasName1 { get; set; }
        public string SqlTableName1 { get; set; }
        public string SqlTableName1_PK { get; set; }
        public string SqlFactTableName { get; set; }
        public string SqlFactTableAliasName { get; set; }
        public string SqlFactTableJoinKey { get; set; }
        public bool IsFactColNonNullable { get; set; }
        public string EmptyColor { get; set; }
        public string JavascriptTarget { get; set; }
        public string javascriptTargetParams { get; set; }
        public int DisplayOrder { get; set; }
    }

    public class DTO_leftjoins
    {
        public string leftjointablename { get; set; }
        public string leftjoinaliasname { get; set; }
        public string leftjoin_pk { get; set; }
        public string fk_tablename { get; set; }
        public string fk_aliasname { get; set; }
        public string fk_name { get; set; }
        public bool IsFactColNonNullable { get; set; }
    }

    /// <summary>
    /// FK_Name receives the fk_Name column, aliased in MetaDataDAL.GetMetadataTableRelation.
    /// </summary>
    public class DTO_MetadataTableRelation
    {
        public string FK_Name { get; set; }
    }
}
