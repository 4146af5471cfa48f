/*
 * Holds one detail entry of a visual unit: its axis type and subtype, the ids behind them, a
 * filter value and the metadata parts it uses.
 */
using System.Collections.Generic;

namespace ValtaTo.DataTransferObjects
{
    public enum AxisSubType
    {
        /// <summary>
        /// Numbering starts at 1, so a default of 0 matches no named subtype.
        /// </summary>
        BusinessParameter = 1,
        SingleValueReport = 2
    }

    public class DDTO_VisualUnitDetail
    {
        public string AxisType { get; set; }
        public AxisSubType AxisSubType { get; set; }
        public int BusinessParameterId { get; set; }
        public int SingleValueReportId { get; set; }
        public int InputFilterType { get; set; }
        public string FilterValue { get; set; }
        /// <summary>
        /// MetaData, MetaDataBin and MetaDataAggregate start as empty objects, while MetaDataValue
        /// and MetaDataUserAttribute start null.
        /// </summary>
        public DTO_MetaData MetaData { get; set; } = new DTO_MetaData();
        public DTO_MetaDataBin MetaDataBin { get; set; } = new DTO_MetaDataBin();
        public DTO_MetaDataAggregate MetaDataAggregate { get; set; } = new DTO_MetaDataAggregate();
        public DTO_MetaDataValue MetaDataValue { get; set; }
        public List<DTO_MetaDataUserAttribute> MetaDataUserAttribute { get; set; }
        public DDTO_VisualUnit SVUName { get; set; }
        public DDTO_RunVisualUnitResult SVUResult { get; set; }
    }
}
