/*
 * Checks the data-layer helpers against the one-fact-group example data. It covers app settings
 * and their fallbacks, metadata lookups, dimension key filters, drill-through sets and business
 * parameters. It also checks how scalar date functions are rewritten and the switch that decides
 * whether a failed query throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Foundations.CommonPlatform.DataLayer;
using ValtaTo.Utilities;
using Xunit;

namespace Tests
{
    public class DataLayerTests
    {
        public DataLayerTests()
        {
            // xUnit builds a new instance for each test, so every test starts from freshly loaded
            // example data.
            ExampleReports.Load("one-fact-group");
        }

        [Fact]
        public void AppSettingsFallBackToTheDefault()
        {
            Assert.Equal("1", AppSettingDAL.AppSettingValue("DATEFIRSTVALUE", "7", false));
            // A name with no row gives the passed default, because throwIfMissing is false.
            Assert.Equal("7", AppSettingDAL.AppSettingValue("NoSuchSetting", "7", false));
            Assert.Equal("en-US", AppSettingDAL.SafeConfiguredCulture.Name);
        }

        [Fact]
        public void MetadataQueriesAnswerFromTheMetadataTables()
        {
            Assert.Equal("EncounterId", MetaDataDAL.GetMetadataTableRelation("EncounterDiagnosis", "Encounter").FK_Name);
            // The reverse pair has no relation row, so FirstOrDefault yields null.
            Assert.Null(MetaDataDAL.GetMetadataTableRelation("Payment", "Encounter"));
            // The value holds %, so the condition becomes [Code] like '%I10%' and the = that was
            // passed is ignored.
            Assert.Equal(new List<int> { 1 }, MetaDataDAL.GetDimension_KeySet(Helper.HLDataType.Text, "Diagnosis", "DiagnosisId", "Code", "=", "'%I10%'", ""));
            // With no % in the value, the given operator is used, giving [Code] = 'E11'.
            Assert.Equal(new List<int> { 2 }, MetaDataDAL.GetDimension_KeySet(Helper.HLDataType.Text, "Diagnosis", "DiagnosisId", "Code", "=", "'E11'", ""));
            // With a filter format, the quotes are trimmed from the value before it fills [val1],
            // so the condition becomes Diagnosis.[Code] = 'J45'.
            Assert.Equal(new List<int> { 3 }, MetaDataDAL.GetDimension_KeySet(Helper.HLDataType.Text, "Diagnosis", "DiagnosisId", "Code", "=", "'J45'", "[AliasName1].[[ColumnName1]] = '[val1]'"));
            var columns = MetaDataDAL.GetMetaDataDrillThruColumns(1);
            Assert.Equal(new[] { "Encounter", "Service Date", "Note", "Provider", "Provider Department" }, columns.Select(c => c.FieldName));
            Assert.True(columns[0].IsFactColNonNullable);
            Assert.Equal("prv", columns[4].SqlFactTableAliasName);
        }

        [Fact]
        public void DrillThruSetAndBusinessParameterAreFoundById()
        {
            Assert.Equal("enc", VisualUnitDrillThruDAL.GetDrillThruSet(1, 1).DeepestFactTable_Alias);
            Assert.Null(VisualUnitDrillThruDAL.GetDrillThruSet(1, 2));
            var parameter = new BusinessParameterDAL().GetBusinessParameterById(2).Single();
            Assert.Equal("Date", parameter.DataType);
            Assert.Equal(new DateTime(2020, 1, 1), parameter.ValidUntil);
        }

        [Fact]
        public void ScalarDateFunctionsBecomeLiteralsOrResultNames()
        {
            Assert.Equal("d >= '2026-03-01' and d < '2026-03-08'", SQLScalarToCSharpProcessor.GetProcessedFilter("d >= dbo.fn_FirstDayOfMonth('2026-03-15') and d < dbo.fn_AddDays(dbo.fn_FirstDayOfMonth('2026-03-15'), 7)"));
            Assert.Equal("d >= result_fn_Unknown", SQLScalarToCSharpProcessor.GetProcessedFilter("d >= dbo.fn_Unknown('2026-03-15')"));
        }

        [Fact]
        public void FailingQueryThrowsOnlyWhenAsked()
        {
            // With ThrowSqlExceptions off, the failing query comes back as a result with no
            // tables.
            Assert.Empty(BaseDAL.Query("SELECT * FROM NoSuchTable").Tables);
            BaseDAL.ThrowSqlExceptions = true;
            try
            {
                Assert.ThrowsAny<Exception>(() => BaseDAL.Query("SELECT * FROM NoSuchTable"));
            }
            finally
            {
                // The flag is static and shared by all tests, so it is reset even when the
                // assertion fails.
                BaseDAL.ThrowSqlExceptions = false;
            }
        }
    }
}
