using System;
using System.Collections.Generic;
using Xunit;
using static Tests.ExampleReports;

namespace Tests
{
    /// <summary>
    /// These tests cover the report-level rules: grouping, validation messages, SQL-only runs,
    /// fact-group joins and ranking.
    /// </summary>
    public class ReportTests
    {
        [Fact]
        public void OneFactGroupGroupsTheMeasuresByBothAxes()
        {
            var result = Run("one-fact-group");
            // A provider with no value shows as an empty field and sorts before "Dr Diaz".
            Assert.Equal(new List<string> { "Cardiology|Dr Adams|2|300", "Cardiology|Dr Baker|1|250", "Oncology|Dr Chen|2|700",
                "Pediatrics|Dr Evans|1|50", "Radiology||1|120", "Radiology|Dr Diaz|1|150" }, Rows(result));
            Assert.StartsWith("SET DATEFIRST 1;", result.SqlString);
        }

        [Fact]
        public void ReportRulesAnswerMissingFiltersAndMeasures()
        {
            var noFilter = Run("no-filter");
            // Missing filters and measures are reported three ways: a run message with no data, an
            // exception message, and Data["UserType1ErrorMsg"].
            Assert.StartsWith("Please add at least one filter", noFilter.VURunMessage);
            Assert.Null(noFilter.VisualUnitData);
            Assert.Contains("at least one filter", Assert.Throws<Exception>(() => Run("no-fact-filter")).Message);
            var noMeasure = Assert.ThrowsAny<Exception>(() => Run("no-measure"));
            Assert.Contains("Measure is misconfigure", (string)noMeasure.Data["UserType1ErrorMsg"]);
        }

        [Fact]
        public void BuildQueryOnlyFillsTheSqlAndCustomSqlReplacesIt()
        {
            var sqlOnly = Run("sql-only");
            Assert.Null(sqlOnly.VisualUnitData);
            Assert.Contains("group by dep.Name", sqlOnly.SqlString);
            var custom = Run("custom-sql");
            Assert.EndsWith("GROUP BY Name ORDER BY Name", custom.SqlString);
            Assert.Equal(4, Rows(custom).Count);
        }

        [Fact]
        public void TwoFactGroupsAreJoinedOnTheSharedAxisOrCrossJoined()
        {
            var joined = Run("two-fact-groups");
            Assert.Contains("full outer join ctePayments", joined.SqlString);
            // Pediatrics has no payments, so the full outer join leaves that column empty.
            Assert.Equal(new List<string> { "3|200|Cardiology", "2|300|Oncology", "1||Pediatrics", "2|100|Radiology" }, Rows(joined));
            var crossed = Run("two-fact-groups-no-axis");
            Assert.Contains("cross join ctePayments", crossed.SqlString);
            // With no shared axis, the single row is the totals: 3+2+1+2 = 8 encounters and
            // 200+300+100 = 600.
            Assert.Equal(new List<string> { "8|600" }, Rows(crossed));
        }

        [Fact]
        public void RankedAxisKeepsTheTopOrBottomRowsOfTheFirstMeasure()
        {
            // Top rows by charge are 700, 550, 270, so Pediatrics at 50 is dropped; bottom-2 keeps
            // 50 and 270.
            Assert.Equal(new List<string> { "Oncology|700|2", "Cardiology|550|3", "Radiology|270|2" }, Rows(Run("top-3")));
            Assert.Equal(new List<string> { "Pediatrics|50", "Radiology|270" }, Rows(Run("bottom-2")));
            var ambiguous = Run("ranked-two-axes");
            Assert.StartsWith("Ambiguous Organization", ambiguous.VURunMessage);
            Assert.Null(ambiguous.VisualUnitData);
        }
    }
}
