/*
 * Result types passed between the query engines and their callers. Program reads VURunMessage,
 * SqlString and VisualUnitData from a run, and builds SearchColumnValues from --column arguments.
 */
using System;
using System.Collections.Generic;
using System.Data;
using ValtaTo.Utilities;

namespace ValtaTo.DataTransferObjects
{
    public class DDTO_RunVisualUnitResult
    {
        public DataSet DimensionValues { get; set; }
        /// <summary>
        /// Program prints only the first table of this set, and prints nothing from it when it is
        /// null.
        /// </summary>
        public DataSet VisualUnitData { get; set; }
        public long DbTimeInMillisecs { get; set; }
        public string VURunMessage { get; set; }
        public string SortColumns { get; set; }
        public bool FilterEmpty { get; set; }
        public string SqlString { get; set; }
        public string SearchString { get; set; }
        public DateTime Ts_startime { get; set; }
        public DateTime Ts_endtime { get; set; }
        public List<Helper.HLDataType> DrillThruColumns_DataTypes { get; set; }
        public List<string> DrillThruColumns_EmptyColor { get; set; }
        public List<string> DrillThruColumns_JavascriptTarget { get; set; }
        public List<int> DrillThruColumns_DisplayOrder { get; set; }
        public List<int> DrillThruColumns_FieldKey { get; set; }
    }

    public class SearchColumnValues
    {
        /// <summary>
        /// Typed as object; the --column option stores the text after the first '='.
        /// </summary>
        public object InputValue { get; set; }
        public int MetadataId { get; set; }
    }
}
