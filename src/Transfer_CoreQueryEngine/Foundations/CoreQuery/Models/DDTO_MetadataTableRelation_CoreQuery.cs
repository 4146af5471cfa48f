/*
 * Plain data record for one relation from a table, with its alias and foreign key, to a related
 * table, with its alias and primary key, plus a used flag and table type.
 */
namespace Foundations.CoreQuery
{
    public class DDTO_MetadataTableRelation_CoreQuery    {
        public string TableName { get; set; }
        public string TableName_Alias { get; set; }
        public string TableName_FK { get; set; }
        public string RelatedTable { get; set; }
        public string RelatedTable_Alias { get; set; }
        public string RelatedPK { get; set; }
        public bool used { get; set; }
        public string TableType { get; set; }
    }
}
