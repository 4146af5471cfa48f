using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Foundations.CoreQuery;
using ValtaTo.DataTransferObjects;
using ValtaTo.Utilities;
using Xunit;
using static Tests.ExampleReports;

namespace Tests
{
    /// <summary>
    /// Each test runs a named example report through the query engine and compares either the
    /// generated SQL text or the result rows, which Rows flattens to pipe-joined strings.
    /// </summary>
    public class FilterTests
    {
        [Fact]
        public void ValueListsIncludeOrExcludeAnyOrAllValues()
        {
            Assert.Equal(new List<string> { "Cardiology|2", "Oncology|2" }, Rows(Run("filter-include-any")));
            Assert.Equal(new List<string> { "Cardiology|1", "Pediatrics|1", "Radiology|1" }, Rows(Run("filter-exclude-any")));
            var all = Run("filter-include-all");
            // An include-all filter becomes a subquery over EncounterDiagnosis, so the SQL text is
            // checked as well as the rows.
            Assert.Contains("edx.EncounterId in ( select distinct loop0.EncounterId from EncounterDiagnosis loop0", all.SqlString);
            Assert.Equal(new List<string> { "Cardiology|2" }, Rows(all));
            Assert.Equal(new List<string> { "Radiology|1" }, Rows(Run("filter-unknown")));
            var bracketed = Load("filter-include-any");
            // The bracketed value form with "__" between values must be accepted; only a non-null
            // result is asserted.
            bracketed.FilterableList[1].FilterValue = "[Dr Adams__Dr Chen]";
            Assert.NotNull(Run(bracketed).VisualUnitData);
        }

        [Fact]
        public void ValuesOfDateAndTableNameFieldsAreQuoted()
        {
            var day = Load("filter-include-any");
            day.FilterableList.RemoveAt(1);
            day.FilterableList[0].MetaDataValue = null;
            day.FilterableList[0].FilterValue = "2026-01-05";
            Assert.Equal(new List<string> { "Cardiology|1" }, Rows(Run(day)));
            // Widening the single day to a two-day range raises the Cardiology count from 1 to 2.
            day.FilterableList[0].FilterValue = "[INCLUDE] [ANY] [2026-01-05__2026-01-20]";
            Assert.Equal(new List<string> { "Cardiology|2" }, Rows(Run(day)));
            var name = Load("filter-include-any");
            name.FilterableList[1].MetaData.DataType = Helper.HLDataType.TableName;
            // The apostrophe must be quoted for a TableName field: the run returns no rows instead
            // of failing.
            name.FilterableList[1].FilterValue = "Dr O'Neil";
            Assert.Empty(Rows(Run(name)));
        }

        [Fact]
        public void FieldsWithoutBinOrAggregateMetadataAreFiltered()
        {
            var report = Load("filter-business-parameter");
            // With the bin and aggregate metadata cleared, the rows must equal those of the
            // unmodified report below.
            foreach (var detail in report.XAxisList.Concat(report.FilterableList))
            {
                detail.MetaDataBin = null;
                detail.MetaDataAggregate = null;
            }
            Assert.Equal(new List<string> { "Cardiology|2", "Oncology|2", "Radiology|1" }, Rows(Run(report)));
            var joined = Load("two-fact-groups");
            joined.XAxisList.ForEach(axis => axis.MetaDataAggregate = null);
            Assert.Equal(new List<string> { "3|200|Cardiology", "2|300|Oncology", "1||Pediatrics", "2|100|Radiology" }, Rows(Run(joined)));
        }

        [Fact]
        public void DateFunctionsRelativeToNowAreComputed()
        {
            var result = Run("filter-relative-date");
            // The range start is 400 days before today, computed at run time, so the expected SQL
            // is built the same way.
            string from = DateTime.Now.Date.AddDays(-400).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            Assert.Contains("between '" + from + "' and '" + DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), result.SqlString);
            Assert.DoesNotContain("dbo.", result.SqlString);
        }

        [Fact]
        public void BinFiltersUseTheBinCaseOrTheBinColumn()
        {
            Assert.Equal(new List<string> { "Cardiology|1", "Pediatrics|1", "Radiology|2" }, Rows(Run("filter-bin")));
            var column = Run("filter-bin-column");
            Assert.Contains("enc.Note = 'chest x-ray'", column.SqlString);
            Assert.Equal(new List<string> { "Radiology|1" }, Rows(column));
        }

        [Fact]
        public void PersonalizedFilterNeedsTheUsersAttributes()
        {
            Assert.Equal(new List<string> { "Cardiology|3" }, Rows(Run("filter-personalized")));
            Assert.Contains("needs a mapping for 'Provider'", Assert.Throws<InvalidOperationException>(() => Run("filter-personalized-unmapped")).Message);
        }

        [Fact]
        public void BusinessParameterFilterIsReplacedOrAnswersItsError()
        {
            var result = Run("filter-business-parameter");
            Assert.Contains("(enc.[Charge]) > 120", result.SqlString);
            Assert.Equal(new List<string> { "Cardiology|2", "Oncology|2", "Radiology|1" }, Rows(result));
            // The reason is read from Data["FilterError"], not from Message.
            Assert.Contains("Business parameter Id: 99 not found", (string)Assert.Throws<Exception>(() => Run("filter-business-parameter-missing")).Data["FilterError"]);
            Assert.Contains("(Old charge threshold : [7d1c0a52-1111-4c6e-9d0a-000000000002]) has expired",
                (string)Assert.Throws<Exception>(() => Run("filter-business-parameter-expired")).Data["FilterError"]);
            var numeric = Load("filter-business-parameter");
            // Pointing the filter at another parameter makes the threshold 1000, which no
            // encounter's charge exceeds.
            numeric.FilterableList[1].FilterValue = "[{3}]";
            var over = Run(numeric);
            Assert.Contains("(enc.[Charge]) > 1000", over.SqlString);
            Assert.Empty(Rows(over));
        }

        [Fact]
        public void AndOrFiltersAreJoinedWithOrAndNumericFiltersGetAHavingClause()
        {
            Assert.Equal(new List<string> { "Oncology|2", "Pediatrics|1" }, Rows(Run("filter-and-or")));
            var queryEngine = new DDTO_VisualUnit_CoreQuery(Load("filter-business-parameter"), new DTO_User());
            queryEngine.Initialize(false);
            // After Initialize alone, the having clause still holds the column and the bracketed
            // value; the final SQL has "> 120".
            Assert.Equal("enc.Charge [120]", queryEngine.NewQ_FilterableList.Last().QrySqlFilter_havingclause.Trim());
        }

        [Fact]
        public void SpecialMeasuresAreComputedFromTheOtherMeasuresAndParameters()
        {
            var result = Run("special-measures");
            Assert.Equal(new List<string> { "Cardiology|3|550|1183|93600|600|35|2", "Oncology|2|700|1350|93600|600|44|2",
                "Pediatrics|1|50|1050|93600|600|3|0", "Radiology|2|270|1135|93600|600|17|0" }, Rows(result));
            // Measures are referenced by generated aliases; e.g. Cardiology 550 / 3 = 183 under
            // integer division, + 1000 = 1183.
            Assert.Contains("Sum_ChargeCharge_2_m / Count_EncountersEncounters_1_m + 1000 as [Charge per encounter]", result.SqlString);
            var parameters = Load("special-measures");
            parameters.MeasureList[2].MetaData.SqlColumnFunction = "<bp>3</bp> + <bp>4</bp>";
            // Each <bp>n</bp> becomes that parameter's value: 3 gives 1000 and 4 gives 93600.
            Assert.Contains("1000 + 93600 as [Charge per encounter]", Run(parameters).SqlString);
        }
    }
}
