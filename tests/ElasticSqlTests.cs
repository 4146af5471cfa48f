using System.Collections.Generic;
using Foundations.CoreQuery;
using ValtaTo.DataTransferObjects;
using Xunit;

namespace Tests
{
    public class ElasticSqlTests
    {
        private static string DrillThruWhere(int columnId, string value)
        {
            var search = new List<SearchColumnValues> { new SearchColumnValues { MetadataId = columnId, InputValue = value } };
            string sql = ElasticSearchDAL.ComputeElasticSQL(new DTO_User(), ExampleReports.Load("elastic-report"), 60, true, 2, "", false, search, false, "", true).SqlString;
            Assert.StartsWith("Select Id as \"Id\", ReportDate as \"Report Date\", Modality as \"Modality\", Report as \"Report\"", sql);
            return sql.Substring(sql.IndexOf("AND  (") + 6);
        }

        [Fact]
        public void ShortSearchBecomesFuzzyTermsWithoutStopWordsAndNumbers()
        {
            Assert.Equal("(QUERY('Report:nodule~AUTO Report:lung~AUTO')))  order by ReportDate desc", DrillThruWhere(9, "the nodule 12 in lung"));
            Assert.Equal("Id in (3))  order by ReportDate desc", DrillThruWhere(6, "3"));
        }

        [Fact]
        public void LongSearchWithSectionsMatchesEachSectionInPriorityOrder()
        {
            string where = DrillThruWhere(9, "IMPRESSION: pulmonary nodule in the lung\nFINDINGS: small nodule in the right upper lobe of the lung with stable appearance");
            Assert.Equal("(QUERY('(MATCH(Report, ''small nodule right upper lobe lung with stable appearance'', ''operator=or;minimum_should_match=6'')) "
                + "OR (MATCH(Report, ''small nodule right upper lobe'', ''fuzziness=AUTO;operator=or;minimum_should_match=2''))') "
                + "AND QUERY('MATCH(Report, ''pulmonary nodule lung'', ''operator=and;fuzziness=AUTO'')')))  order by score() desc", where);
        }

        [Fact]
        public void LongSearchWithoutSectionsKeepsTheLongerTokensOfLongLists()
        {
            string where = DrillThruWhere(9, "a nodule was seen in the right lung and it is not new nor old but is of a mid size near the hilum");
            Assert.Equal("(QUERY('(MATCH(Report, ''nodule right lung size near hilum'', ''operator=or;minimum_should_match=4'')) "
                + "OR (MATCH(Report, ''nodule right lung size near'', ''fuzziness=AUTO;operator=or;minimum_should_match=2''))')))  order by score() desc", where);
            string few = DrillThruWhere(9, "small nodule in the right upper lobe with stable appearance");
            Assert.Contains("MATCH(Report, ''small nodule right upper lobe with stable appearance'', ''operator=or;minimum_should_match=5'')", few);
        }

        [Fact]
        public void MaxMeasureIsNotAveraged()
        {
            DDTO_VisualUnit report = ExampleReports.Load("elastic-report");
            report.MeasureList[1].MetaDataAggregate.AggregateFunction = "MAX";
            Assert.DoesNotContain("AVG(", ElasticSearchDAL.ComputeElasticSQL(new DTO_User(), report, 0, false, IsElasticMeasure: true).SqlString);
        }
    }
}
