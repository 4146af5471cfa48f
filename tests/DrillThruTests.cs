/*
 * Runs the drill-through example reports through ExampleReports.Run and checks both the returned
 * rows and the generated SQL. The tests cover join order, free-text and per-column search,
 * sorting, paging, the autonext column cut and an unknown set. Rows come back as pipe-joined
 * strings whose first field is the encounter.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ValtaTo.DataTransferObjects;
using Xunit;
using static Tests.ExampleReports;

namespace Tests
{
    public class DrillThruTests
    {
        /// <summary>
        /// Keeps the text before the first pipe of each row; for example, the first row checked
        /// below gives "1".
        /// </summary>
        private static List<string> Encounters(DDTO_RunVisualUnitResult result)
        {
            return Rows(result).Select(r => r.Split('|')[0]).ToList();
        }

        [Fact]
        public void DrillThruReturnsTheRowsOfTheSetJoinedInDependencyOrder()
        {
            var result = Run(Load("drill-through"), 1, 1);
            Assert.Equal(new List<string> { "1", "2", "3", "4", "5", "6", "7", "10" }, Encounters(result));
            Assert.Equal("1|2026-01-05|chest pain follow up|Dr Adams|Cardiology|8", Rows(result)[0]);
            string sql = result.SqlString;
            // The department join refers to the prv alias, so it must come after the Provider join
            // that defines that alias.
            Assert.True(sql.IndexOf("left join Provider prv on prv.ProviderId = enc.ProviderId") < sql.IndexOf("on dep_____0.DepartmentId = prv.DepartmentId"));
        }

        [Fact]
        public void SearchTextMatchesTextColumnsAndNumbers()
        {
            Assert.Equal(new List<string> { "1", "5" }, Encounters(Run(Load("drill-through"), 1, 1, "chest")));
            // A numeric search also matches the EncounterId key, as the in (3) clause in the SQL
            // shows.
            var number = Run(Load("drill-through"), 1, 1, "3");
            Assert.Contains("(enc.EncounterId in (3))", number.SqlString);
            Assert.Equal(new List<string> { "3" }, Encounters(number));
        }

        [Fact]
        public void ColumnSearchListMatchesEachColumn()
        {
            var search = new List<SearchColumnValues> { new SearchColumnValues { MetadataId = 4, InputValue = "Chen" }, new SearchColumnValues { MetadataId = 1, InputValue = 4 } };
            Assert.Equal(new List<string> { "4" }, Encounters(Run(Load("drill-through"), 1, 1, "", search)));
        }

        [Fact]
        public void SortColumnsAndPagingOrderAndCutTheRows()
        {
            Assert.Equal(new List<string> { "10", "7", "6", "5", "4", "3", "2", "1" }, Encounters(Run(Load("drill-through"), 1, 1, "", null, "enc.[ServiceDate] desc")));
            // A sort named by the field caption, rather than by alias.[column], leaves the default
            // ascending order, as asserted here.
            Assert.Equal(new List<string> { "1", "2", "3", "4", "5", "6", "7", "10" }, Encounters(Run(Load("drill-through"), 1, 1, "", null, "Service Date desc")));
            var page = Run(Load("drill-through-page-2"), 1, 1);
            Assert.Equal(new List<string> { "4", "5", "6" }, Encounters(page));
            // The second page holds the fourth to sixth of the eight rows, while TotalRows still
            // counts all eight.
            Assert.Equal(8L, page.VisualUnitData.Tables[0].Rows[0]["TotalRows"]);
        }

        [Fact]
        public void AutonextKeepsOnlyTheSortedAndHeaderColumns()
        {
            var result = Run(Load("drill-through"), 1, 1, "", null, "enc.[EncounterId] asc", "autonext");
            Assert.Equal(new[] { "Encounter", "Provider", "TotalRows" }, result.VisualUnitData.Tables[0].Columns.Cast<DataColumn>().Select(c => c.ColumnName));
        }

        [Fact]
        public void UnknownSetAnswersAnEmptyResult()
        {
            // Set 9 is not defined, so neither data nor SQL is produced.
            var result = Run(Load("drill-through"), 1, 9);
            Assert.Null(result.VisualUnitData);
            Assert.Null(result.SqlString);
        }
    }
}
