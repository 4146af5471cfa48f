/*
 * Smaller metadata parts of a visual unit detail: its aggregate, a value filter and a user
 * attribute filter value.
 */
using ValtaTo.Utilities;

namespace ValtaTo.DataTransferObjects
{
    public class DTO_MetaDataAggregate
    {
        public string AggregateFunction { get; set; }
        public string SqlAggregateFunction { get; set; }
        public string AggregationType { get; set; }
        public Helper.HLDataType DataType { get; set; }
    }

    public class DTO_MetaDataValue
    {
        public string SqlFilter { get; set; }
    }

    public class DTO_MetaDataUserAttribute
    {
        public string FilterValue { get; set; }
    }
}
