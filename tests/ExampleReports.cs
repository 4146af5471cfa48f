using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Foundations.CoreQuery;
using ValtaTo.DataTransferObjects;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Runs the example's visual units on the example database, as the example program does.
    /// </summary>
    public static class ExampleReports
    {
        static ExampleReports()
        {
            Example.Program.CreateDatabase(Path.Combine(Path.GetTempPath(), "corequery-tests.db"));
        }

        public static DDTO_VisualUnit Load(string name)
        {
            return Example.Program.LoadVisualUnit(Path.Combine(AppContext.BaseDirectory, "visualunits", name + ".json"));
        }

        public static DDTO_RunVisualUnitResult Run(DDTO_VisualUnit visualUnit, int measureId = 0, int drillThruSetId = -1, string searchText = "",
            List<SearchColumnValues> columnSearch = null, string sortColumns = "", string callerType = "")
        {
            return new VisualUnit_QueryEngine().RunVU_Query(new DTO_User { FullName = "Test" }, visualUnit, measureId, drillThruSetId > 0, drillThruSetId,
                searchText, false, columnSearch, false, sortColumns, false, false, 60, callerType);
        }

        public static DDTO_RunVisualUnitResult Run(string name)
        {
            return Run(Load(name));
        }

        /// <summary>The rows as text, one line a row, cells separated by '|'.</summary>
        public static List<string> Rows(DDTO_RunVisualUnitResult result)
        {
            return result.VisualUnitData.Tables[0].Rows.Cast<DataRow>().Select(r => string.Join("|", r.ItemArray)).ToList();
        }
    }
}
