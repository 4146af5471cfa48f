using ValtaTo.Utilities;

namespace ValtaTo.DataTransferObjects
{
    public enum SqlDataType
    {
        Varchar = 1
    }

    public enum BinType
    {
    }

    public class DTO_MetaDataBin
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string BinCaseFilter { get; set; }
        public string BinFieldName { get; set; }
        public Helper.HLDataType DataType { get; set; }
        public SqlDataType SqlDataType { get; set; }
        public string SqlColumnName { get; set; }
        public BinType BinType { get; set; }

        /// <summary>
        /// The sql filter format, with [val1], that keeps the rows whose bin is the given value;
        /// empty where the bin's case statement has no such value.
        /// </summary>
        public string GetSqlFilterForBin(string filterValue)
        {
            string binValue = filterValue.Trim().TrimStart('[').TrimEnd(']');
            if (string.IsNullOrEmpty(BinCaseFilter) || !BinCaseFilter.Contains("'" + binValue + "'"))
                return string.Empty;
            return "(" + BinCaseFilter + ") = '[val1]'";
        }
    }
}
