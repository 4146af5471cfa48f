/*
 * Builds SQL for a visual unit and runs it. Each fact group becomes a common table expression
 * assembled from one or more inner sub queries, and these expressions are joined into a final
 * select, or executed as a drill-through select over the set's columns. Table joins come from
 * metadata relation rows that GetTableRelations_CoreQuery reads, ordered by a depth rank, while
 * drill-through column joins are ordered by a depth-first dependency graph built from Node
 * objects. Computed measures rewrite their <m> and <bp> tags through MatchEvaluator callbacks that
 * read the lstOrganizeBy field, so RunVU_Query_WindowingSubQuery must set that field before those
 * rewrites run. The elastic path returns early with only SqlString filled, and the token helpers
 * turn long free text into MATCH and fuzzy terms for it.
 */
using ValtaTo.DataTransferObjects;
using ValtaTo.Utilities;
using Foundations.CommonPlatform.DataLayer;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using static ValtaTo.Utilities.Helper;

namespace Foundations.CoreQuery
{
    /// <summary>
    /// This class have methods and declaration
    /// to work with visual unit core query end to end
    /// right from validation and sqlgeneration to execution
    /// and fetching the result also for dimension values.
    /// </summary>
    public class VisualUnit_QueryEngine : BaseDAL
    {
        /// <summary>
        /// Organized visual unit items for the current run, copied from the query engine after
        /// Initialize and, when only one fact group exists, narrowed to that group plus business
        /// parameter, single value report and computed items. The regex callbacks and
        /// GetSingleValueReportValue read this field, so it is instance state shared by every call
        /// made on the same object.
        /// </summary>
        private List<DDTO_VisualUnitDetail_CoreQuery> lstOrganizeBy;

        /// <summary>
        /// Fetches the metadata table relations for the given table names
        /// </summary>
        protected static List<DDTO_MetadataTableRelation_CoreQuery> GetTableRelations_CoreQuery(string tablenames)
        {
            // tablenames must already be a comma-separated list of quoted names, such as "
            // 'A','B'" built in the caller, because it is pasted straight into IN (...). When it
            // is empty, no where clause is added and relations for every table are returned.
            string query = @" select mtt.TableName as TableName, mt.TableName as RelatedTableName,mtr.fk_Name , LTRIM(RTRIM(mt.PrimaryKeyName)) as PrimaryKeyName, LTRIM(RTRIM(mt.AliasName)) as AliasName,
                                        LTRIM(RTRIM(mtt.AliasName)) as TableAliasName,mtt.TableType as TableType from MetadataTableRelation mtr 
                                    inner join MetadataTable mt on LTRIM(RTRIM(mt.Id))= LTRIM(RTRIM(mtr.fk_RelatedTableName))
                                    left join MetadataTable mtt on LTRIM(RTRIM(mtt.Id)) = LTRIM(RTRIM(mtr.fk_TableName))
                                    " + (string.IsNullOrEmpty(tablenames) ? string.Empty : " where  LTRIM(RTRIM(mtt.TableName)) in (" + tablenames + ")");
            // The union adds relations of bridge tables, meaning tables whose relations point at
            // more than one of the given tables (having count(*) > 1) and whose type is 'Map'.
            // With empty tablenames the inner select only gets its closing parenthesis, so neither
            // the group by nor the 'Map' filter applies. Union also drops rows that both selects
            // return.
            query += " union ";
            //MDS-11366-Support bridge tables In Relations
            query += @"select mtt.TableName as TableName, mt.TableName as RelatedTableName,mtr.fk_Name , LTRIM(RTRIM(mt.PrimaryKeyName)) as PrimaryKeyName, LTRIM(RTRIM(mt.AliasName))  as AliasName
                                    , LTRIM(RTRIM(mtt.AliasName)) as TableAliasName,mtt.TableType as TableType from MetadataTableRelation mtr
                                    inner join MetadataTable mt on LTRIM(RTRIM(mt.Id)) = LTRIM(RTRIM(mtr.fk_RelatedTableName))
                                    left join MetadataTable mtt on LTRIM(RTRIM(mtt.Id)) = LTRIM(RTRIM(mtr.fk_TableName))
                                    where mtt.TableName in (select LTRIM(RTRIM(mt_t_inr.TableName)) as TableName from MetadataTableRelation MTR_inr Left Join MetadataTable mt_r_inr on MTR_inr.fk_RelatedTableName=mt_r_inr.Id 
                                     Left join MetadataTable mt_t_inr on MTR_inr.fk_TableName=mt_t_inr.Id " + (string.IsNullOrEmpty(tablenames) ? ")" : " where  LTRIM(RTRIM(mt_r_inr.TableName)) in  (" + tablenames+ " ) group by mt_t_inr.TableName having count(*) > 1) and mtt.TableType = 'Map'");
            //MDS-12601 Fetching all table relations from database
            List<DDTO_MetadataTableRelation_CoreQuery> lstTableRelations = new List<DDTO_MetadataTableRelation_CoreQuery>();
            // Each row becomes one relation object with every text field trimmed, so later
            // case-insensitive comparisons against table names and aliases are not thrown off by
            // padding from the metadata tables.
            DataSet ds = Query(query);
            foreach (DataRow dr in Helper.GetDataSetRows(ds))
            {
                DDTO_MetadataTableRelation_CoreQuery tableRelations = new DDTO_MetadataTableRelation_CoreQuery();
                tableRelations.TableName = Helper.ConvertToString(Helper.GetDataRowFieldValue(dr, "TableName")).Trim();
                tableRelations.TableName_Alias = Helper.ConvertToString(Helper.GetDataRowFieldValue(dr, "TableAliasName")).Trim();
                tableRelations.TableName_FK = Helper.ConvertToString(Helper.GetDataRowFieldValue(dr, "FK_Name")).Trim();
                tableRelations.RelatedTable = Helper.ConvertToString(Helper.GetDataRowFieldValue(dr, "RelatedTableName")).Trim();
                tableRelations.RelatedPK = Helper.ConvertToString(Helper.GetDataRowFieldValue(dr, "PrimaryKeyName")).Trim();
                tableRelations.RelatedTable_Alias = Helper.ConvertToString(Helper.GetDataRowFieldValue(dr, "AliasName")).Trim();
                // used starts false on every fetched relation; the join builder in
                // RunVU_Query_WindowingSubQuery sets it to true once a relation has been turned
                // into a join, so the same relation is not joined twice within one inner sub
                // query.
                tableRelations.used = false;
                tableRelations.TableType = Helper.ConvertToString(Helper.GetDataRowFieldValue(dr, "TableType")).Trim();
                lstTableRelations.Add(tableRelations);
            }
            return lstTableRelations;
        }

        /// <summary>
        /// Returns only the bridge-table part of GetTableRelations_CoreQuery: relations of tables
        /// linked to more than one given table, with no 'Map' type filter and no TableType column,
        /// so TableType and used keep their default values on the returned objects.
        /// </summary>
        protected static List<DDTO_MetadataTableRelation_CoreQuery> GetTableRelations_MultipleJoinQuery(string tablenames)
        {
            string query = @"select mtt.TableName as TableName, mt.TableName as RelatedTableName,mtr.fk_Name , LTRIM(RTRIM(mt.PrimaryKeyName)) as PrimaryKeyName, LTRIM(RTRIM(mt.AliasName))  as AliasName
                                    , LTRIM(RTRIM(mtt.AliasName)) as TableAliasName from MetadataTableRelation mtr
                                    inner join MetadataTable mt on LTRIM(RTRIM(mt.Id)) = LTRIM(RTRIM(mtr.fk_RelatedTableName))
                                    left join MetadataTable mtt on LTRIM(RTRIM(mtt.Id)) = LTRIM(RTRIM(mtr.fk_TableName))
                                    where mtt.TableName in (select LTRIM(RTRIM(mt_t_inr.TableName)) as TableName from MetadataTableRelation MTR_inr Left Join MetadataTable mt_r_inr on MTR_inr.fk_RelatedTableName=mt_r_inr.Id 
                                     Left join MetadataTable mt_t_inr on MTR_inr.fk_TableName=mt_t_inr.Id " + (string.IsNullOrEmpty(tablenames) ? ")" : " where  LTRIM(RTRIM(mt_r_inr.TableName)) in  (" + tablenames + " ) group by mt_t_inr.TableName having count(*) > 1)");
           List<DDTO_MetadataTableRelation_CoreQuery> lstTableRelations = new List<DDTO_MetadataTableRelation_CoreQuery>();
           DataSet ds = Query(query);
            foreach (DataRow dr in Helper.GetDataSetRows(ds))
            {
                DDTO_MetadataTableRelation_CoreQuery tableRelations = new DDTO_MetadataTableRelation_CoreQuery();
                tableRelations.TableName = Helper.ConvertToString(Helper.GetDataRowFieldValue(dr, "TableName")).Trim();
                tableRelations.TableName_Alias = Helper.ConvertToString(Helper.GetDataRowFieldValue(dr, "TableAliasName")).Trim();
                tableRelations.TableName_FK = Helper.ConvertToString(Helper.GetDataRowFieldValue(dr, "FK_Name")).Trim();
                tableRelations.RelatedTable = Helper.ConvertToString(Helper.GetDataRowFieldValue(dr, "RelatedTableName")).Trim();
                tableRelations.RelatedPK = Helper.ConvertToString(Helper.GetDataRowFieldValue(dr, "PrimaryKeyName")).Trim();
                tableRelations.RelatedTable_Alias = Helper.ConvertToString(Helper.GetDataRowFieldValue(dr, "AliasName")).Trim();
                lstTableRelations.Add(tableRelations);
            }
            return lstTableRelations;
        }
        /// <summary>
        /// Passes every argument unchanged to RunVU_Query_WindowingSubQuery, which does all the
        /// work; default values only differ in how the search list default is written.
        /// </summary>
        public DDTO_RunVisualUnitResult RunVU_Query(DTO_User usercontext, DDTO_VisualUnit invu, int dtMeasureId, bool isDrillThru, int drillThruSetId = -1, string searchText = "", bool disableSort = false, List<SearchColumnValues> InputSearchList = default(List<SearchColumnValues>), bool skipFetchRowCount = false, string sortColumns = "", bool IsElasticMeasure = false, bool isEnabledTimeZone = false, int sqlquerytimeout = 60, string callerType="")
        {
            return RunVU_Query_WindowingSubQuery(usercontext, invu, dtMeasureId, isDrillThru, drillThruSetId, searchText, disableSort, InputSearchList, skipFetchRowCount, sortColumns, IsElasticMeasure, isEnabledTimeZone, sqlquerytimeout, callerType);
        }
        /// <summary>
        /// Name	:	ReplaceMetadataIdWithQryRawValue
        /// Purpose	:	This code replaces a metadata id tag with the inner cte field name of the matching measure.
        /// </summary>
        /// <param name="m"></param>
        /// <returns></returns>
        protected string ReplaceMetadataIdWithQryRawValue(Match m)
        {
            // The tag text such as "<m>42</m>" holds one run of digits, so the first \d+ match
            // gives the metadata field key 42. The method returns the inner CTE field name of the
            // first measure (axis type "M") in lstOrganizeBy with that key. When no measure
            // matches it returns "0", so the computed expression stays valid SQL arithmetic.
            string match = Regex.Match(m.Value, @"\d+").Value;
            int metadataid = ConvertToInt32(match);
            foreach (DDTO_VisualUnitDetail_CoreQuery coreQueryVUdetail in lstOrganizeBy)
            {
                if (coreQueryVUdetail.vudetaildef.MetaData.FieldKey == metadataid &&
                    coreQueryVUdetail.vudetaildef.AxisType == "M")
                {
                    return coreQueryVUdetail.QryInnerCTEFieldName;
                }
            }
            return "0";
        }

        /// <summary>
        /// Name	:	ReplaceMetadataIdWithQryValue
        /// Purpose	:	This code replaces a metadata id tag with the inner cte field name of the matching measure.
        /// </summary>
        /// <param name="m"></param>
        /// <returns></returns>
        protected string ReplaceMetadataIdWithQryValue(Match m)
        {
            // Same lookup as ReplaceMetadataIdWithQryRawValue: first digits of the tag, first
            // matching measure in lstOrganizeBy, its QryInnerCTEFieldName, or "0" when none
            // matches.
            string match = Regex.Match(m.Value, @"\d+").Value;
            int metadataid = ConvertToInt32(match);
            foreach (DDTO_VisualUnitDetail_CoreQuery coreQueryVUdetail in lstOrganizeBy)
            {
                if (coreQueryVUdetail.vudetaildef.MetaData.FieldKey == metadataid && coreQueryVUdetail.vudetaildef.AxisType == "M")
                {
                    return coreQueryVUdetail.QryInnerCTEFieldName;
                }
            }
            return "0";
        }
        protected string GetBusinessParameterValue(Match m)
        {
            // Takes the digits out of a "<bp>n</bp>" tag and resolves them with the integer
            // overload; it is the MatchEvaluator used for computed measure text.
            return GetBusinessParameterValue(GetBusinessParameterId(m));
        }
        protected string GetBusinessParameterValue(int businessParameterId)
        {
            // Result is "0" when the id is zero or negative or when no parameter row comes back,
            // so a computed expression using the parameter still yields a number.
            string strValue = "0";
            if (businessParameterId > 0)
            {
                BusinessParameterDAL busiData = new BusinessParameterDAL();
                List<DTO_BusinessParameter> objdto = busiData.GetBusinessParameterById(businessParameterId);

                if (objdto.Count > 0)
                {
                    // When several rows are returned, the last one processed decides the result,
                    // because strValue is overwritten on every pass.
                    foreach (DTO_BusinessParameter objGetdto in objdto)
                    {
                        strValue = objGetdto.BPValue;
                        Helper.HLDataType eType = Helper.EnumParse<Helper.HLDataType>(objGetdto.DataType, false);
                        Match timeSpanMatch;
                        switch (eType)
                        {
                            case HLDataType.Time:
                                // Time values are written as day, hour, minute and second parts
                                // separated by colons, e.g. "1d:2h:3m:4s", "3h:4m" or "5s",
                                // case-insensitive. The pattern is not anchored, so the first
                                // matching part of the text is used. Without a match the raw
                                // BPValue is returned unchanged, as it is for every non-Time type.
                                timeSpanMatch = Regex.Match(strValue, @"(?:(?<days>[0-9]{1,3})[dD](?::(?<hours>[01]?\d|2[0-3])[hH](?::(?<minutes>[0-5]?\d)[mM](?::(?<seconds>[0-5]?\d)[sS])?)?)?|(?<hours>[01]?\d|2[0-3])[hH](?::(?<minutes>[0-5]?\d)[mM](?::(?<seconds>[0-5]?\d)[sS])?)?|(?<minutes>[0-5]?\d)[mM](?::(?<seconds>[0-5]?\d)[sS])?|(?<seconds>[0-5]?\d)[sS])", RegexOptions.IgnoreCase);
                                if (timeSpanMatch.Success)
                                {
                                    int days = ConvertToInt32(timeSpanMatch.Groups["days"].Value);
                                    int hours = ConvertToInt32(timeSpanMatch.Groups["hours"].Value);
                                    int minutes = ConvertToInt32(timeSpanMatch.Groups["minutes"].Value);
                                    int seconds = ConvertToInt32(timeSpanMatch.Groups["seconds"].Value);
                                    // Converts the matched parts to total seconds. Example
                                    // "1d:2h:3m:4s" gives 1*86400 + 2*3600 + 3*60 + 4 = 93784,
                                    // which is returned as the text "93784".
                                    strValue = ((days * 24 * 60 * 60) + (hours * 60 * 60) + (minutes * 60) + seconds).ToString();
                                }
                                break;
                        }
                    }
                }
            }
            return strValue;
        }
        protected int GetBusinessParameterId(Match m)
        {
            // The first digit run of the tag is the id, e.g. "<bp>7</bp>" gives 7.
            return ConvertToInt32(Regex.Match(m.Value, @"\d+").Value);
        }
        protected double GetSingleValueReportValue(List<DDTO_VisualUnitDetail_CoreQuery> lstOrganize, int singleValueReportId)
        {
            double result = 0d;

            // Searches the lstOrganizeBy field (not the lstOrganize argument) for the first
            // measure of subtype SingleValueReport with the requested report id. If none is found
            // the value stays 0.
            DDTO_VisualUnitDetail_CoreQuery coreQueryVUdetail = (from m in lstOrganizeBy
                                                                    where m.vudetaildef.AxisType == "M"
                                                                    && m.vudetaildef.AxisSubType == AxisSubType.SingleValueReport
                                                                    && m.vudetaildef.SingleValueReportId == singleValueReportId
                                                                    select m).FirstOrDefault();

            if (coreQueryVUdetail != null)
            {
                DataSet ds = coreQueryVUdetail.vudetaildef.SVUResult.VisualUnitData;
                // Reads the first cell of the first table of the already-run single value report
                // result. That result must hold at least one table and one row, otherwise the
                // indexers throw; the cell text is then converted to double.
                result = ConvertToDouble(ds.Tables[0].Rows[0][0].ToString());
            }

            return result;
        }

        /// <summary>
        /// Builds the sql of a visual unit (or of its drill through) from one windowed sub query per fact group
        /// and runs it unless only the query is requested.
        /// </summary>
        /// <param name="invu"></param>
        /// <param name="dtMeasureId"></param>
        /// <param name="isDrillThru"></param>
        /// <param name="drillThruSetId"></param>
        /// <returns></returns>
        public DDTO_RunVisualUnitResult RunVU_Query_WindowingSubQuery(DTO_User userContext, DDTO_VisualUnit invu, int dtMeasureId, bool isDrillThru, int drillThruSetId = -1, string searchText = "", bool disableSort = false, List<SearchColumnValues> InputSearchList = null, bool skipFetchRowCount = false, string sortColumns = "",bool IsElasticMeasure=false, bool isEnabledTimeZone = false,
            int sqlquerytimeout = 60, string callerType="")
        {
            // Holds the SQL as it is built. It is declared outside the try so the catch block can
            // attach the text built so far to the exception.
            string motherCTE = "";
            // Collects per-column search conditions for drill through. They are later combined
            // with OR for free text or with AND for column inputs.
            List<string> listSearchableCols = new List<string>();
            string whereClause = "";
            string sqlFilter = string.Empty;
            string joinstring = string.Empty;
            // Lower-case aliases already used in the fact joins. Drill-through column joins check
            // this list to rename an alias that would otherwise appear twice in the FROM clause.
            List<string> lstrightjointables = new List<string>();
            // Only set when a drill-through query has no sort columns; it holds a full "ORDER BY
            // alias.pk" on the drill fact table.
            string sortcolumn = string.Empty;
            try
            {
                // The NOLOCK table hint is added after the first fact table unless the UseNOLOCK
                // app setting says otherwise; the setting defaults to "yes".
                bool useNoLock = ConvertToBool(AppSettingDAL.AppSettingValue("UseNOLOCK", "yes", false));
                DDTO_VisualUnit_CoreQuery queryEngine = new DDTO_VisualUnit_CoreQuery(invu,userContext);
                DataSet result = null;
                DDTO_RunVisualUnitResult ddtoResult = new DDTO_RunVisualUnitResult ();
                // A visual unit without any filter is refused before any SQL is built: the result
                // carries only the message and DbTimeInMillisecs -1, and SqlString stays unset.
                if (queryEngine.NewQ_FilterableList.Count() == 0)
                {
                    ddtoResult.DimensionValues = null;
                    ddtoResult.VisualUnitData = null;
                    ddtoResult.DbTimeInMillisecs = -1;
                    ddtoResult.VURunMessage = "Please add at least one filter, typically with a date range, such as Date of Service.";
                    return ddtoResult;
                }
                string factgroupname = string.Empty;
                string fromtablesql = string.Empty;
                string drillthrufacttable_pk = string.Empty;
                string drillthrufacttable_alias = string.Empty;
                DDTO_DrillThruSet drillthruset = null;
                string drillthrufacttable_name = string.Empty;
                string drillthrutable_pk = string.Empty;
                string drillthrutable_alias = string.Empty;
                DDTO_MetadataTableRelation_CoreQuery fromTable = null;
                // For drill through the set is loaded by id and measure. A missing set returns the
                // empty result object without a message or SQL.
                if (isDrillThru)
                {
                    drillthruset = VisualUnitDrillThruDAL.GetDrillThruSet(drillThruSetId, dtMeasureId);
                    if (drillthruset == null)
                    {
                        return ddtoResult;
                    }
                    // With disableSort the sort is empty. Otherwise caller columns are used only
                    // when they are non-empty, a real set id is given and every comma part is a
                    // dotted name of words or bracketed names with optional asc/desc, e.g.
                    // "c.[Date Of Service] desc, c.Id". Anything else, such as "Id + 1", falls
                    // back to the set's own SortColumns.
                    ddtoResult.SortColumns = disableSort ? "" : ((!string.IsNullOrEmpty(sortColumns) && drillThruSetId != -1 && sortColumns.Split(',').All(c => Regex.IsMatch(c, @"^\s*((\w+|\[[^\[\]]+\])\.)*(\w+|\[[^\[\]]+\])(\s+(asc|desc))?\s*$", RegexOptions.IgnoreCase))) ? sortColumns : drillthruset.SortColumns);
                    // The set's fact group, FROM table and deepest fact alias and key drive the
                    // single inner sub query built for drill through and its default ordering.
                    factgroupname = drillthruset.FactGroupName;
                    //MDS-9471 OTF Drillthru from Reports dialog box needs to be fixed for Journals
                    fromtablesql = drillthruset.FromTableQuery;
                    drillthrufacttable_pk = drillthruset.FromTableQuery_PK;
                    drillthrufacttable_alias = drillthruset.DeepestFactTable_Alias;
                }

                // Initialize must run before lstOrganizeBy, the axis lists and the measure list
                // are read. The field is set here so the regex callbacks used later see this run's
                // items.
                queryEngine.Initialize(isEnabledTimeZone);
                lstOrganizeBy = queryEngine.lstOrganizeBy;
                // With no X and no Y axis there are no shared dimension columns, so sub queries
                // and fact group CTEs are cross joined instead of joined on dimension fields.
                bool IsNoVerticalOrHorizontalAxis = (queryEngine.NewQ_XAxisList.Count() == 0 && queryEngine.NewQ_YAxisList.Count() == 0) ? true : false;

                try
                {
                    // A missing drill measure id defaults to the first measure's field key. An
                    // empty measure list makes the indexer throw; the handler tags the exception
                    // with a user message under UserType1ErrorMsg, which the outer catch then
                    // keeps instead of overwriting.
                    if (dtMeasureId <= 0)
                    {
                        dtMeasureId = queryEngine.NewQ_MeasureList[0].vudetaildef.MetaData.FieldKey;
                    }
                }
                catch(Exception ex)
                { 
                    string exceptionMsg = string.Format("<br/><b>Message</b>: {0} <br/><b>StackTrace</b>: {1}", "NewQ_measurelist in vuqueryengine is empty.Measure is misconfigure.", ex.StackTrace);
                    ex.Data.Add("UserType1ErrorMsg", exceptionMsg);
                    throw ex;
                }
                // Distinct fact tables of all measures. Tables in this list get depth 0 in the
                // join ordering and start the FROM clause.
                List<string> MeasureFactTable = queryEngine.NewQ_MeasureList
                    .Select(x => x.vudetaildef.MetaData.SqlFactTableName).Distinct().ToList();
                // One CTE is built per fact group of the real measures; computed, variance and
                // business parameter measures have no fact table of their own and are left out.
                IEnumerable<string> lstFactGroups = lstOrganizeBy
                    .Where(item => item.vudetaildef.AxisType == "M"
                    && !string.Equals(item.vudetaildef.MetaData.SqlColumnFunctionText,"Computed",StringComparison.OrdinalIgnoreCase)
                    && item.vudetaildef.MetaData.DataType != HLDataType.Variance
                    && item.vudetaildef.MetaData.DataType != HLDataType.BusinessParameter)
                    .Select(item => item.vudetaildef.MetaData.SqlFactGroupName).Distinct();
                // For drill through, only the measure items whose group matches the drill set's
                // group count, so at most one group name is produced.
                if (isDrillThru)
                    lstFactGroups = lstOrganizeBy
                    .Where(item => item.vudetaildef.AxisType == "M" && string.Equals(item.vudetaildef.MetaData.SqlFactGroupName, drillthruset.FactGroupName, StringComparison.OrdinalIgnoreCase))
                    .Select(item => item.vudetaildef.MetaData.SqlFactGroupName).Distinct();
                // With a single group, every item from other groups is dropped so later
                // final-select and join steps only see that group, while business parameter,
                // single value report and computed items are kept because they sit outside any
                // group.
                if(lstFactGroups.Count() == 1)
                {
                   string singlefactgroup = lstFactGroups.First();
                   lstOrganizeBy=lstOrganizeBy.Where(item => string.Equals(item.vudetaildef.MetaData.SqlFactGroupName, singlefactgroup, StringComparison.OrdinalIgnoreCase) ||
                item.vudetaildef.AxisSubType == AxisSubType.BusinessParameter ||
                item.vudetaildef.AxisSubType == AxisSubType.SingleValueReport || item.vudetaildef.MetaData.SqlColumnFunctionText == "Computed").ToList();
                }
                // Each pass builds the inner sub queries of one fact group and, outside drill
                // through, appends a CTE named "cte" plus the group name to motherCTE.
                foreach (string factgroup in lstFactGroups)
                {
                    // A second guard for drill through: groups other than the set's group are
                    // skipped, so only its joins and filters are built.
                    if (isDrillThru == true && !string.Equals(factgroupname, factgroup, StringComparison.OrdinalIgnoreCase)) //MDS-7765 Performance Improvemnent Changes
                    {
                        continue;
                    }

                    //Create list of items that belong to a fact group.
                    IEnumerable<DDTO_VisualUnitDetail_CoreQuery> lstOfItemsForFactGroup = lstOrganizeBy
                        .Where(item => string.Equals(item.vudetaildef.MetaData.SqlFactGroupName, factgroup, StringComparison.OrdinalIgnoreCase));

                    //------------------
                    //MDS-9589 Grouping by inner sql uniq filter seperator.
                    //------------------
                    IEnumerable<DDTO_VisualUnitDetail_CoreQuery> lstOfItemsForAndOrFactGroup = queryEngine.ANDORlstOrganizeBy.Where(item => string.Equals(item.vudetaildef.MetaData.SqlFactGroupName, factgroup, StringComparison.OrdinalIgnoreCase));

                    //In order for sub queries to be generated for each filters to the overall cte,
                    //we must form intermediate cte queries inside the mother cte where one per factgroup is maintained.
                    IEnumerable<string> lstAllInnerSubQueries = lstOfItemsForFactGroup.Where(x => !string.IsNullOrEmpty(x.QryInnerTmpName) && string.Equals(x.vudetaildef.MetaData.SqlFactGroupName, factgroup, StringComparison.OrdinalIgnoreCase))
                        .Select(item => item.QryInnerTmpName).Distinct();
                    // Collects the items whose inner fields are exposed by the group's CTE select
                    // list.
                    List<DDTO_VisualUnitDetail_CoreQuery> lstOfCoreQueryVUDetailProp = new List<DDTO_VisualUnitDetail_CoreQuery>();
                    // innerSubQueryJoins holds the chained sub queries of the group;
                    // previousSubQueryName is the block the next one is joined to.
                    string innerSubQueryJoins = string.Empty;
                    string previousSubQueryName = string.Empty;
                    foreach (string innersubqueryname in lstAllInnerSubQueries)
                    {
                        // Names starting with "inner" get a group by when axis columns exist. The
                        // name must be at least five characters long, or Substring throws.
                        bool useInnerCteName = string.Equals(innersubqueryname.Substring(0, 5), "inner", StringComparison.OrdinalIgnoreCase);

                        //MDS-8121 Group by fails since sqlfacttables or related columns(aggregates) are not extracted in the query.
                        var listfacttables_wholeobject = lstOfItemsForFactGroup
                            .Where(item => !string.IsNullOrEmpty(item.vudetaildef.MetaData.SqlFactTableName) || 
                            string.Equals(item.vudetaildef.MetaData.SqlFactTableName, item.vudetaildef.MetaData.SqlTableName1, StringComparison.OrdinalIgnoreCase))
                            .Select(item => new
                            {
                                item.vudetaildef.MetaData.SqlFactTableName,
                                item.vudetaildef.MetaData.SqlFactTableAliasName,
                                item.vudetaildef.MetaData.SqlFactTableName_PK
                            }).Distinct();
                        //MDS-8121 Get relation for tables specified in built query.
                        string relatedtabletablenames = string.Empty;
                        // Builds the quoted list for the relation query, e.g. tables A and B give
                        // " 'A','B'" (a leading space before the first name, a comma before the
                        // others).
                        foreach (var relatedtablobjitem in listfacttables_wholeobject)
                        {
                            relatedtabletablenames = relatedtabletablenames + (!string.IsNullOrEmpty(relatedtabletablenames) ? "," : " ") + "'" + relatedtablobjitem.SqlFactTableName + "'";
                        }
                        // Relations are fetched again for every inner sub query, so the used flags
                        // start false for each one.
                        List<DDTO_MetadataTableRelation_CoreQuery> relatedtableslist = GetTableRelations_CoreQuery(relatedtabletablenames);
                        // Every fact table starts at depth 0; the ranking loop below reassigns the
                        // depths.
                        Dictionary<string, int> dicfacttablenamedepth = new Dictionary<string, int>();
                        foreach (var factobjitem in listfacttables_wholeobject)
                        {
                            dicfacttablenamedepth.Add(factobjitem.SqlFactTableName, 0);
                        }
                        // Relations whose related (referenced) table is one of the group's fact
                        // tables. This is a lazy query over shared objects, so used flags set
                        // later are seen whenever it is enumerated again.
                        var relatedtables = relatedtableslist
                            .SelectMany(item => listfacttables_wholeobject, (item, factitem) => new { item, factitem }) //MDS-9677 Missing column in the query for fact
                            .Where(a => string.Equals(a.item.RelatedTable, a.factitem.SqlFactTableName, StringComparison.OrdinalIgnoreCase))
                            .Select(a => a.item); //Measure fact table relation and to get its parent
                        // Tables holding a foreign key to a measure fact table, i.e. the TableName
                        // side of relations whose RelatedTable is a measure fact.
                        var RelatedtoMesaureFactTable = relatedtableslist
                            .Where(item => MeasureFactTable.ConvertAll(x => x.ToLower()).Contains(item.RelatedTable.ToLower())).Select(item => item.TableName); //MDS-9697 fetch parents of MeasureFact Table
                        // Related tables of relations whose related table is itself one of the
                        // tables above, so a table appears here when it is both referenced and
                        // referencing in that chain.
                        var factTablesrelatedToMesaureFactTable = relatedtableslist
                              .Where(item => RelatedtoMesaureFactTable.ToList().ConvertAll(x => x.ToLower()).Contains(item.RelatedTable.ToLower())).Select(item => item.RelatedTable); //MDS-9697 fetch child of MeasureFact Table
                        // Groups the relations by referencing table, so a table with two foreign
                        // keys yields one group of two.
                        List<List<DDTO_MetadataTableRelation_CoreQuery>> relatedtableJoinCondtions = relatedtables
                            .GroupBy(R => R.TableName).Select(grp => grp.ToList()) //MDS:9728
                            .ToList();
                        // When any relation group exists, a table may add up to two join clauses
                        // and already-joined tables are not skipped in the join loop.
                        bool isanyJoinConditionExists = (relatedtableJoinCondtions.Count() > 0 ? true : false);
                        foreach (List<DDTO_MetadataTableRelation_CoreQuery> joincondition in relatedtableJoinCondtions)
                        {
                            // A table that is not yet a key and has exactly two relations, such as
                            // a bridge between two facts, is added with value 2; the ranking loop
                            // below may change that value.
                            string mainTableNameofGroup = joincondition.Select(R => R.TableName).Distinct().First();
                            if (!dicfacttablenamedepth.Keys.ToList().ConvertAll(x => x.ToLower()).Contains(mainTableNameofGroup.ToLower())
                                && joincondition.Count() == 2) dicfacttablenamedepth.Add(mainTableNameofGroup, joincondition.Count());
                        }
                        // Iterates a copy so the original dictionary's values can be reassigned
                        // inside the loop without touching the collection being enumerated.
                        Dictionary<string, int> dicfacttablenamedepthSorted = new Dictionary<string, int>(dicfacttablenamedepth);
                        // Depth rank: 0 for measure fact tables, 1 for a table that references a
                        // measure fact and is itself referenced in that chain, 2 for one that only
                        // references a measure fact, 3 for any other. Example: if M is a measure
                        // fact and T has a foreign key to M, then T gets 2 and is joined after M.
                        foreach (KeyValuePair<string, int> alltableandcount in dicfacttablenamedepthSorted)
                        {
                            if (MeasureFactTable.ConvertAll(x => x.ToLower()).Contains(alltableandcount.Key.ToLower())) dicfacttablenamedepth[alltableandcount.Key] = 0;
                            else if (RelatedtoMesaureFactTable.ToList().ConvertAll(x => x.ToLower()).Contains(alltableandcount.Key.ToLower()) &&
                                factTablesrelatedToMesaureFactTable.ToList().ConvertAll(x => x.ToLower()).Contains(alltableandcount.Key.ToLower())) dicfacttablenamedepth[alltableandcount.Key] = 1;
                            else if (RelatedtoMesaureFactTable.ToList().ConvertAll(x => x.ToLower()).Contains(alltableandcount.Key.ToLower())) dicfacttablenamedepth[alltableandcount.Key] = 2;
                            else dicfacttablenamedepth[alltableandcount.Key] = 3;
                        }
                        // Ascending depth puts measure fact tables first, so the placeholder {F}
                        // is filled with a measure fact and other tables join onto it.
                        var orderedfacttablelist = dicfacttablenamedepth.OrderBy(entry => entry.Value);
                        // {F} marks where the first measure fact table and alias go. The NOLOCK
                        // hint follows it unless the elastic form or the setting leaves it out.
                        joinstring = IsElasticMeasure ? "{F}" : "{F} " + (useNoLock ? " WITH (NOLOCK) " : " ");
                        string factablename = string.Empty;
                        List<string> factName = new List<string>();
                        // Walks tables in depth order, turning each table's unused relations into
                        // join clauses on the growing joinstring.
                        foreach (KeyValuePair<string, int> currentfacttable in orderedfacttablelist)
                        {
                            factablename = currentfacttable.Key;
                            //MDS-9588 VU Measure fact issue
                            var joinRHSitems = new List<DDTO_MetadataTableRelation_CoreQuery>(relatedtables.Where(factableitem => string.Equals(factableitem.TableName, factablename, StringComparison.OrdinalIgnoreCase) && !factableitem.used));
                            // A table already placed in the FROM text with no relations left is
                            // skipped.
                            if (factName.ConvertAll(x => x.ToLower()).Contains(factablename.ToLower())
                                && joinRHSitems.Count() == 0)
                                continue; //if already added skip it.

                            //--------------------
                            //MDS-9539 MDS-9543 Fix fact preceding spare fact VU Issue
                            //--------------------
                            if (MeasureFactTable.ConvertAll(x => x.ToLower()).Contains(factablename.ToLower()))
                            {
                                // For a measure fact table, the alias triple fills {F}; once the
                                // placeholder is gone, later Replace calls do nothing, so only the
                                // first measure fact table is placed by this step.
                                var getfactTableWithAlias = listfacttables_wholeobject
                                        .Where(item => string.Equals(item.SqlFactTableName, factablename, StringComparison.OrdinalIgnoreCase))
                                        .First();
                                joinstring = (IsElasticMeasure ? joinstring.Replace("{F}", string.Format(" {0} ", factablename)) : joinstring.Replace("{F}", string.Format(" {0} {1} ", factablename, getfactTableWithAlias.SqlFactTableAliasName)));

                                if (!lstrightjointables.Contains(getfactTableWithAlias.SqlFactTableAliasName.ToLower()))
                                {
                                    lstrightjointables.Add(getfactTableWithAlias.SqlFactTableAliasName.ToLower()); //track aliases that are already joined
                                }
                                factName.Add(factablename);
                                // A drill-through query without any sort columns is ordered by the
                                // deepest fact key, and SortColumns is set to the same column so
                                // pagination can use it later.
                                if (!IsElasticMeasure && string.IsNullOrEmpty(ddtoResult.SortColumns) && !string.IsNullOrEmpty(drillthrufacttable_pk))
                                {//Added for MDS-16651 Drillthru rows columns customized to avoid expensive sorting
                                    sortcolumn = string.Format("ORDER BY {0}.{1}", drillthrufacttable_alias, drillthrufacttable_pk);
                                    ddtoResult.SortColumns = string.Format("{0}.[{1}] asc", drillthrufacttable_alias, drillthrufacttable_pk);
                                }
                            }
                            // Marks the current table's relations as used on the shared relation
                            // objects, so later tables in the loop do not join them again.
                            relatedtables
                            .SelectMany(factableitem => joinRHSitems, (factableitem, joinitems) => new { factableitem, joinitems })
                            .Where(a => string.Equals(a.factableitem.TableName, a.joinitems.TableName, StringComparison.OrdinalIgnoreCase) && string.Equals(a.factableitem.RelatedTable, a.joinitems.RelatedTable, StringComparison.OrdinalIgnoreCase))
                            .Select(a => a.factableitem).ToList().ForEach(x => x.used = true); //-mark used
                            // i counts the join clauses written for this table. The first
                            // relation, or the first two when relation groups exist, produce join
                            // clauses; any further one only adds an "and" condition to the last
                            // ON.
                            int i = 0;
                            foreach (var joinitem in joinRHSitems) //MDS-9598 Multiple dependency join refinement.
                            {
                                if (factName.ConvertAll(x => x.ToLower()).Contains(joinitem.TableName.ToLower()) && !isanyJoinConditionExists  ) //MDS-12591 - VU - Unable to save changes to FSS group
                                    continue; //if already added skip it.

                                if (i == 0 || (isanyJoinConditionExists && i < 2))
                                {
                                    // A table whose type is 'Map' is left outer joined so rows
                                    // without a bridge entry are kept; every other table is inner
                                    // joined.
                                    string joinType = relatedtableslist.Where(x => string.Equals(x.TableName, joinitem.TableName, StringComparison.OrdinalIgnoreCase)).FirstOrDefault()?.TableType == "Map" ? "left outer" : "inner"; // MDS-13834 Fix - FSS Group with filter on emp.employee now is unable to return any query results
                                    string evalleftjointable = string.Format(" {0} {1} ", joinitem.TableName, joinitem.TableName_Alias);
                                    string evalrightjointable = string.Format(" {0} {1} ", joinitem.RelatedTable, joinitem.RelatedTable_Alias);
                                    string joinstringconditions = string.Empty;
                                    // Whether a table is already joined is found by searching the
                                    // " name alias " text in joinstring, ignoring case.
                                    int sqlfromjointableindexposition = joinstring.IndexOf(evalleftjointable, StringComparison.CurrentCultureIgnoreCase);
                                    int sqlrightHandSidetableindexposition = joinstring.IndexOf(evalrightjointable, StringComparison.CurrentCultureIgnoreCase);
                                    // "{0}" is a marker for a join that must be placed before one
                                    // already written; later clauses are injected at that spot.
                                    // When both sides are found the relation is skipped with
                                    // continue, so i is not advanced.
                                    int sqlinjectposition = joinstring.IndexOf("{0}");
                                    //both tables are already joined
                                    if (sqlfromjointableindexposition >= 0 && sqlrightHandSidetableindexposition >= 0) continue;

                                    // The referencing table is present, so the referenced table is
                                    // joined on its primary key to the referencing table's foreign
                                    // key, e.g. " inner join R r on r.Id = t.R_Id ".
                                    if (sqlfromjointableindexposition >= 0)
                                    {
                                        joinstringconditions = string.Format(" {0} join {1} {2} on {2}.{3} = {4}.{5} ", joinType, joinitem.RelatedTable, joinitem.RelatedTable_Alias, joinitem.RelatedPK, joinitem.TableName_Alias, joinitem.TableName_FK);
                                        // When a marker exists, Replace fills every occurrence of
                                        // it; otherwise the clause is appended at the end.
                                        if (sqlinjectposition >= 0) joinstring = joinstring.Replace("{0}", joinstringconditions); else joinstring += joinstringconditions;
                                        factName.Add(joinitem.RelatedTable);
                                        if (!lstrightjointables.Contains(joinitem.RelatedTable_Alias.ToLower()))
                                        {
                                            lstrightjointables.Add(joinitem.RelatedTable_Alias.ToLower()); //track aliases that are already joined  
                                        }
                                    }
                                    else if (sqlrightHandSidetableindexposition >= 0)
                                    {
                                        // The referenced table is present, so the referencing
                                        // table is joined with its foreign key equal to the
                                        // referenced key.
                                        joinstringconditions = string.Format(" {0} join {1} {2} on {2}.{3} = {4}.{5} ", joinType, joinitem.TableName, joinitem.TableName_Alias, joinitem.TableName_FK, joinitem.RelatedTable_Alias, joinitem.RelatedPK);
                                        if (sqlinjectposition >= 0) joinstring = joinstring.Replace("{0}", joinstringconditions); else joinstring += joinstringconditions;
                                        factName.Add(joinitem.TableName);
                                        if (!lstrightjointables.Contains(joinitem.TableName_Alias.ToLower()))
                                        {
                                            lstrightjointables.Add(joinitem.TableName_Alias.ToLower()); //track aliases that are already joined
                                        }
                                    }
                                    //MDS-9784 Handling redudant because of multiple preference entries.
                                    else if ((sqlinjectposition > 0 && joinstring.IndexOf(joinitem.TableName_Alias + ".", StringComparison.CurrentCultureIgnoreCase) > 0)
                                        || (joinstring.IndexOf("{F}", StringComparison.CurrentCultureIgnoreCase) > -1 && sqlinjectposition == -1))
                                    {
                                        // Reached when neither table text is present but either
                                        // the marker sits after the start and the alias is already
                                        // used as "alias." in the text, or {F} is still unfilled
                                        // and no marker exists. The referencing table is then
                                        // joined, replacing the marker or appending.
                                        joinstringconditions = string.Format(" {0} join {1} {2} on {2}.{3} = {4}.{5} ", joinType, joinitem.TableName, joinitem.TableName_Alias, joinitem.TableName_FK, joinitem.RelatedTable_Alias, joinitem.RelatedPK);
                                        if (sqlinjectposition > 0) joinstring = joinstring.Replace("{0}", joinstringconditions); else joinstring += joinstringconditions;
                                        factName.Add(joinitem.TableName);
                                        if (!lstrightjointables.Contains(joinitem.TableName_Alias.ToLower()))
                                        {
                                            lstrightjointables.Add(joinitem.TableName_Alias.ToLower()); //track aliases that are already joined
                                        }
                                    }
                                    else
                                    {
                                        // Neither side is present yet: a marker is written before
                                        // the join of the referenced table, so a later relation
                                        // can place the referencing table ahead of the condition
                                        // that uses its alias.
                                        joinstring = joinstring + " {0} " + string.Format(" {0} join {1} {2} on {2}.{3} = {4}.{5} ", joinType, joinitem.RelatedTable, joinitem.RelatedTable_Alias, joinitem.RelatedPK, joinitem.TableName_Alias, joinitem.TableName_FK);
                                        factName.Add(joinitem.RelatedTable);
                                        if (!lstrightjointables.Contains(joinitem.RelatedTable_Alias.ToLower()))
                                        {
                                            lstrightjointables.Add(joinitem.RelatedTable_Alias.ToLower()); //track aliases that are already joined  
                                        }
                                    }
                                }
                                else
                                {
                                    // Further relations of the same table add " and t.fk = r.pk "
                                    // to the last ON clause instead of another join.
                                    joinstring = joinstring + string.Format(" {0} {1}.{2} = {3}.{4} ", " and ", joinitem.TableName_Alias, joinitem.TableName_FK, joinitem.RelatedTable_Alias, joinitem.RelatedPK);
                                    if (!lstrightjointables.Contains(joinitem.TableName_Alias.ToLower()))
                                    {
                                        lstrightjointables.Add(joinitem.TableName_Alias.ToLower()); //track aliases that are already joined
                                    }
                                }
                                i++;
                            }
                        }
                        // Removes markers that were never filled, so no placeholder text reaches
                        // the SQL.
                        joinstring = joinstring.Replace("{0}", "");

                        string sqloptionalblock = string.Empty;
                        string innerSelectColumns = string.Empty;
                        if (isDrillThru)
                        {
                            // For drill through the measure being drilled must be in this group,
                            // since its metadata is read without a null check.
                            DDTO_VisualUnitDetail_CoreQuery drillThruMeasure = lstOfItemsForFactGroup
                                .Where(vuDet => vuDet.vudetaildef.AxisType == "M" && vuDet.vudetaildef.MetaData.FieldKey == dtMeasureId).FirstOrDefault();
                            string measureAlias = drillThruMeasure.vudetaildef.MetaData.SqlAliasName1;
                            string measureFactPK = drillThruMeasure.vudetaildef.MetaData.SqlFactTableName_PK;
                            // The drill inner select returns only the fact key, e.g. " c.ClaimId
                            // as ClaimId ".
                            innerSelectColumns = string.Format(" {0}.{1} as {2} ", measureAlias, measureFactPK, measureFactPK);
                            drillthrufacttable_name = drillThruMeasure.vudetaildef.MetaData.SqlTableName1;
                            drillthrutable_alias = drillThruMeasure.vudetaildef.MetaData.SqlAliasName1;
                            drillthrutable_pk = drillThruMeasure.vudetaildef.MetaData.SqlTableName1_PK;
                            // Reads the relation from the set's FROM table to the drill table; its
                            // foreign key name is used later when a column join targets that FROM
                            // table.
                            List<DDTO_MetadataTableRelation_CoreQuery> fromTableRelations = GetTableRelations_CoreQuery("'" + fromtablesql + "'");
                            fromTable = fromTableRelations.Where(item => string.Equals(item.TableName, fromtablesql, StringComparison.OrdinalIgnoreCase)
                                && string.Equals(item.RelatedTable, drillthrufacttable_name, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                        }
                        else
                        {
                            // Filter items stay in the inner select only when they are Enumerable;
                            // all other non-filter items always stay.
                            IEnumerable<DDTO_VisualUnitDetail_CoreQuery> lstOfInnerItems = lstOfItemsForFactGroup
                                .Where(vuDet => vuDet.vudetaildef.AxisType != "F" ||
                                (vuDet.vudetaildef.AxisType == "F" && vuDet.vudetaildef.MetaData.DataType == HLDataType.Enumerable));
                            // Takes this sub query's own measures plus every non-measure,
                            // non-filter item, as " column as field " pairs; Distinct removes
                            // repeats shared between sub queries.
                            IEnumerable<string> lstInnerColumns = lstOfInnerItems
                                .Where(vuDet => (vuDet.vudetaildef.AxisType == "M" && string.Equals(innersubqueryname, vuDet.QryInnerTmpName, StringComparison.OrdinalIgnoreCase))
                                || (vuDet.vudetaildef.AxisType != "M" && vuDet.vudetaildef.AxisType != "F"))
                                .Select(vuDet => string.Format(" {0} as {1} ", vuDet.QryInnerCTEColName, vuDet.QryInnerCTEFieldName)).Distinct();
                            // The elastic form lists bare column expressions with no alias.
                            if (IsElasticMeasure)
                            {
                                lstInnerColumns = lstOfInnerItems
                                    .Where(vuDet => (vuDet.vudetaildef.AxisType == "M" && string.Equals(innersubqueryname, vuDet.QryInnerTmpName, StringComparison.OrdinalIgnoreCase))
                                    || (vuDet.vudetaildef.AxisType != "M" && vuDet.vudetaildef.AxisType != "F"))
                                    .Select(vuDet => string.Format(" {0} ", vuDet.QryInnerCTEColName)).Distinct();
                            }
                            // Pairs are joined with ", "; an empty list leaves the select list
                            // empty.
                            innerSelectColumns = lstInnerColumns.Count() > 0 ? lstInnerColumns.Aggregate((current, next) => current + ", " + next) : "";
                        }
                        // Adds a join for every item whose table differs from its fact table and
                        // whose "table alias" text is not in joinstring yet. Format: " type join T
                        // a on a.pk = factAlias.joinKey ", with left outer for 'Map' tables and
                        // the item's own join type otherwise. Distinct drops identical clauses.
                        IEnumerable<string> lstDimensionJoins = lstOfItemsForFactGroup.Union(lstOfItemsForAndOrFactGroup)
                            .Where(vuDet => !string.Equals(vuDet.vudetaildef.MetaData.SqlTableName1, vuDet.vudetaildef.MetaData.SqlFactTableName, StringComparison.OrdinalIgnoreCase)
                                && !string.IsNullOrEmpty(vuDet.vudetaildef.MetaData.SqlFactTableName)
                                && !string.IsNullOrEmpty(joinstring)
                                && !joinstring.ToLower().Contains(string.Format("{0} {1}", vuDet.vudetaildef.MetaData.SqlTableName1, vuDet.vudetaildef.MetaData.SqlAliasName1).ToLower()))
                            .Select(vuDet => string.Format(" {5} join {0} {1} on {1}.{2} = {3}.{4} ",
                                vuDet.vudetaildef.MetaData.SqlTableName1,
                                vuDet.vudetaildef.MetaData.SqlAliasName1,
                                vuDet.vudetaildef.MetaData.SqlTableName1_PK,
                                vuDet.vudetaildef.MetaData.SqlFactTableAliasName,
                                vuDet.vudetaildef.MetaData.SqlFactTableJoinKey,
                                relatedtableslist.Where(x => string.Equals(x.TableName, vuDet.vudetaildef.MetaData.SqlTableName1, StringComparison.OrdinalIgnoreCase)).FirstOrDefault()?.TableType == "Map" ? "left outer" : vuDet.QryInnerCTEJoinType))
                            .Distinct();
                        joinstring += lstDimensionJoins.Count() > 0 ? lstDimensionJoins.Aggregate((current, next) => current + " " + next) : "";
                        // Every item alias of the group is recorded, joined or not, so
                        // drill-through column joins rename any alias that matches one of them.
                        lstrightjointables.AddRange(lstOfItemsForFactGroup.Select(x => x.vudetaildef.MetaData.SqlAliasName1.ToLower()).ToList());
                        lstrightjointables.AddRange(lstOfItemsForAndOrFactGroup.Select(x => x.vudetaildef.MetaData.SqlAliasName1.ToLower()).ToList());
                        // Filter conditions that are ANDed: filters on non-Enumerable filter items
                        // and on X or Y axis items.
                        IEnumerable<string> queryFilterColsCondition = lstOfItemsForFactGroup
                            .Where(vuDet => !string.IsNullOrEmpty(vuDet.QrySqlFilter)
                                && ((vuDet.vudetaildef.AxisType == "F" && vuDet.vudetaildef.MetaData.DataType != HLDataType.Enumerable)
                                || vuDet.vudetaildef.AxisType == "X" || vuDet.vudetaildef.AxisType == "Y"))
                            .Select(vuDet => string.Format("{0}", vuDet.QrySqlFilter)).Distinct();
                        // Conditions from the AND/OR list that are ORed into one group.
                        IEnumerable<string> queryFactorFilterColsCondition = lstOfItemsForAndOrFactGroup
                            .Where(vuDet => !string.IsNullOrEmpty(vuDet.QrySqlFilter)
                                && ((vuDet.vudetaildef.AxisType == "F" && vuDet.vudetaildef.MetaData.DataType != HLDataType.Enumerable)
                                || vuDet.vudetaildef.AxisType == "X" || vuDet.vudetaildef.AxisType == "Y"))
                            .Select(vuDet => string.Format("{0}", vuDet.QrySqlFilter)).Distinct();
                        // Drill through also applies the drilled measure's own filter.
                        if (isDrillThru)
                        {
                            IEnumerable<string> drillThruMeasureFilters = lstOfItemsForFactGroup
                                .Where(vuDet => vuDet.vudetaildef.AxisType == "M"
                                    && string.Equals(vuDet.vudetaildef.MetaData.SqlFactGroupName, factgroup, StringComparison.OrdinalIgnoreCase)
                                    && !string.IsNullOrEmpty(vuDet.QrySqlFilter)
                                    && vuDet.vudetaildef.MetaData.FieldKey == dtMeasureId)
                                .Select(vuDet => string.Format("{0}", vuDet.QrySqlFilter));
                            queryFilterColsCondition = queryFilterColsCondition.Union(drillThruMeasureFilters).Distinct();
                        }
                        // FilterEmpty tells the caller that no ANDed condition applied to this
                        // group.
                        if (Helper.IsNullOrEmpty(queryFilterColsCondition))
                        {
                            ddtoResult.FilterEmpty = true;
                        }
                        // Example: OR filters "b.z = 3" and "b.z = 4" give "(b.z = 3 OR b.z = 4)";
                        // with none the group is "( (1 = 1))".
                        string vuFactFilterMeasureCondition = "(" + (queryFactorFilterColsCondition.Count() > 0 ? queryFactorFilterColsCondition.Aggregate((current, next) => current + " OR " + next) : " (1 = 1)") + ")";
                        sqlFilter = queryFilterColsCondition.Count() > 0 ? queryFilterColsCondition.Aggregate((current, next) => current + " and " + next) : !IsElasticMeasure ? " (1 = 1)" : "";
                        // Example: ANDed "a.x > 1" and "a.y = 2" give "a.x > 1 and a.y = 2 AND
                        // (b.z = 3 OR b.z = 4)". With no ANDed filter the non-elastic text starts
                        // with " (1 = 1)".
                        sqlFilter = sqlFilter + " AND " + vuFactFilterMeasureCondition;
                        string groupByColumns = string.Empty;
                        // Group by columns are the X and Y inner column expressions; drill through
                        // never groups.
                        if (!isDrillThru)
                        {
                            IEnumerable<string> lstAxisColumns = lstOfItemsForFactGroup
                                .Where(item => item.vudetaildef.AxisType == "X" || item.vudetaildef.AxisType == "Y")
                                .Select(item => item.QryInnerCTEColName).Distinct();
                            // The elastic form groups by the raw column name of items whose group
                            // equals the current one.
                            if (IsElasticMeasure)
                            {
                                lstAxisColumns = lstOfItemsForFactGroup
                                    .Where(item => (item.vudetaildef.AxisType == "X" || item.vudetaildef.AxisType == "Y")
                                        && item.vudetaildef.MetaData.SqlFactGroupName.ToLower().Equals(factgroup.ToLower()))
                                    .Select(item => item.vudetaildef.MetaData.SqlColumnName1).Distinct();
                            }
                            if (lstAxisColumns.Count() > 0) groupByColumns = lstAxisColumns.Aggregate((current, next) => current + " , " + next);
                        }
                        // The elastic, non-drill form returns on the first inner sub query of the
                        // first group, as Select columns from "joins" where filter group by; no
                        // other group or sub query is built and no DATEFIRST prefix is added.
                        if (IsElasticMeasure && !isDrillThru)
                        {
                            motherCTE = string.Format("Select {0} from \"{1}\" where {2} {3}", innerSelectColumns.Trim(), joinstring.Trim(), sqlFilter,
                                !string.IsNullOrEmpty(groupByColumns) ? " group by " + groupByColumns : " ");
                            ddtoResult.SqlString = motherCTE;
                            return ddtoResult;
                        }
                        // A __GROUPBY__ token in an inner column is replaced by the group by list,
                        // or by null when there is none.
                        innerSelectColumns = innerSelectColumns.Replace("__GROUPBY__", string.IsNullOrEmpty(groupByColumns) ? "null" : groupByColumns);
                        // Produces " ( Select distinct cols from joins where filter [group by
                        // cols] ) as name "; the "cte" name passed as the first argument does not
                        // appear in the format string.
                        string innerSubQuery = string.Format(" ( Select distinct {1} from {2} {3} where {4} {5} {6} ) as {7} ",
                            "cte" + factgroup,
                            innerSelectColumns,
                            joinstring,
                            sqloptionalblock,
                            sqlFilter,
                            (useInnerCteName && !string.IsNullOrEmpty(groupByColumns)) ? " group by " + groupByColumns : " ",
                            " ",
                            innersubqueryname);
                        // Same item set as the inner select, kept so the CTE can expose each field
                        // from the sub query that defines it.
                        lstOfCoreQueryVUDetailProp.AddRange(lstOfItemsForFactGroup
                            .Where(vuDet => vuDet.vudetaildef.AxisType != "F" || (vuDet.vudetaildef.AxisType == "F" && vuDet.vudetaildef.MetaData.DataType == HLDataType.Enumerable)));
                        // The first sub query stands alone, with no axes later ones are cross
                        // joined, and otherwise each one is left joined to the previous sub query.
                        if (string.IsNullOrEmpty(innerSubQueryJoins))
                        {
                            innerSubQueryJoins = innerSubQuery;
                        }
                        else if (IsNoVerticalOrHorizontalAxis)
                        {
                            innerSubQueryJoins = innerSubQueryJoins + " cross join " + innerSubQuery;
                        }
                        else
                        {
                            // Join keys are the non-measure, non-filter fields, which every sub
                            // query of the group selects.
                            IEnumerable<DDTO_VisualUnitDetail_CoreQuery> lstJoinerItems = lstOfItemsForFactGroup
                                .Where(joiner => joiner.vudetaildef.AxisType != "M" && joiner.vudetaildef.AxisType != "F");
                            innerSubQueryJoins = innerSubQueryJoins + " left join " + innerSubQuery + " on ";
                            string joinOnCondition = string.Empty;
                            foreach (DDTO_VisualUnitDetail_CoreQuery joinerItem in lstJoinerItems)
                            {
                                joinOnCondition += string.IsNullOrEmpty(joinOnCondition) ? "  " : " and ";
                                // Example: previous inner1 and current inner2 with fields f1 and
                                // f2 give "on inner2.f1 = inner1.f1 and inner2.f2 = inner1.f2".
                                // Each sub query joins only to the one just before it.
                                joinOnCondition = joinOnCondition + " " + innersubqueryname + "." + joinerItem.QryInnerCTEFieldName + "  = " + previousSubQueryName + "." + joinerItem.QryInnerCTEFieldName + " ";
                            }
                            innerSubQueryJoins = innerSubQueryJoins + " " + joinOnCondition + " ";
                        }
                        previousSubQueryName = innersubqueryname;
                    }
                    // Drill through builds no CTE; its single group's joins and filter are used
                    // directly in the final select.
                    if (!isDrillThru)
                    {
                        var lstSubQueryFields = lstOfCoreQueryVUDetailProp
                            .Select(vuDet => new { vuDet.QryInnerTmpName, vuDet.QryInnerCTEFieldName }).Distinct();
                        IEnumerable<string> lstFieldNames = lstOfCoreQueryVUDetailProp.Select(vuDet => vuDet.QryInnerCTEFieldName).Distinct();
                        string cteSelectColumns = string.Empty;
                        foreach (string vudet in lstFieldNames)
                        {
                            // Each field is taken from the first sub query recorded for it, so a
                            // dimension selected by several sub queries appears once in the CTE.
                            string subQueryName = lstSubQueryFields
                                .Where(item => string.Equals(item.QryInnerCTEFieldName, vudet, StringComparison.OrdinalIgnoreCase))
                                .Select(item => item.QryInnerTmpName).FirstOrDefault();
                            cteSelectColumns = cteSelectColumns + HelperDAL.SuffixComma(cteSelectColumns) + subQueryName + "." + vudet;
                        }
                        // The first CTE opens with "with", later ones are separated by commas,
                        // e.g. " with cteA as (...) , cteB as (...)".
                        motherCTE += motherCTE == "" ? " with " : " , ";
                        motherCTE = motherCTE + string.Format(" {0} as ( select {1} from  {2} ) {3} {4}  ", "cte" + factgroup, cteSelectColumns, innerSubQueryJoins, "", "");
                    }
                }

                string groupByClause = "";
                string finalSelectColumns = "";
                // Computed measures run after all CTEs exist, so <m> tags can be replaced by the
                // inner field names of other measures through the callbacks, which read
                // lstOrganizeBy.
                foreach (DDTO_VisualUnitDetail_CoreQuery item in lstOrganizeBy)
                {
                    if (item.vudetaildef.AxisType == "M" && IsComputed(item.vudetaildef.MetaData.SqlColumnFunctionText))
                    {
                        string columnFunction = item.vudetaildef.MetaData.SqlColumnFunction;
                        string a = columnFunction;
                        string b = item.vudetaildef.MetaData.SqlColumnFunction;
                        Regex metadataFieldKeyRegEx = new Regex(@"<m>[0-9]+</m>", RegexOptions.None);
                        if (metadataFieldKeyRegEx.IsMatch(columnFunction))
                        {
                            // Example: "<m>10</m> / <bp>3</bp>", where measure 10's field is F and
                            // parameter 3 is Time "0d:1h:0m:0s", becomes "F / 3600". Both a and b
                            // are rewritten, but only b is stored on the item.
                            a = metadataFieldKeyRegEx.Replace(a, new MatchEvaluator(ReplaceMetadataIdWithQryRawValue));
                            b = metadataFieldKeyRegEx.Replace(b, new MatchEvaluator(ReplaceMetadataIdWithQryValue));
                        }
                        Regex businessParameterIdRegEx = new Regex(@"<bp>[0-9]+</bp>", RegexOptions.None);
                        // The business parameter check runs on a, the text after measure tags were
                        // replaced.
                        if (businessParameterIdRegEx.IsMatch(a))
                        {
                            a = businessParameterIdRegEx.Replace(a, new MatchEvaluator(GetBusinessParameterValue));
                            b = businessParameterIdRegEx.Replace(b, new MatchEvaluator(GetBusinessParameterValue));
                        }
                        // The computed formula replaces the field name, so the final select emits
                        // the expression itself under the measure's display text.
                        item.QryInnerCTEFieldName = b;
                    }
                }
                string sqlfromselectcollections = string.Empty;
                string orderByColumns = string.Empty;
                List<DTO_MetadataDrillThruColumn> drillThruSetColumns = null;
                List<HLDataType> metaDataDataTypes = new List<HLDataType>();
                List<string> drillThruColumns_EmptyColor = new List<string>();
                List<string> drillThruColumns_JavascriptTarget = new List<string>();
                List<int> drillThruColumns_DisplayOrder = new List<int>();
                List<int> drillThruColumns_FieldKey = new List<int>();
                // Builds the drill-through select list, the parallel column metadata lists and the
                // search conditions.
                if (isDrillThru)
                {
                    // Matches strings made only of digit runs separated by dots, commas or spaces,
                    // and also the empty string. Example "12, 34.5" splits on non-digits into 12,
                    // 34 and 5, giving "12,34,5" for an IN list. A digit run beyond Int64 range
                    // makes Convert.ToInt64 throw.
                    Regex rgx = new Regex(@"^(?:\d*(?:[., ]\d*)*|\d+)$");
                    string likeCond = string.Empty;
                    searchText = searchText == null ? string.Empty : searchText;
                    bool IsNumber = rgx.IsMatch(searchText);
                    if (IsNumber)
                    {
                        List<long> idValues = new List<long>();
                        string separator = @"[^\d]";

                        string[] ids = Regex.Split(searchText, separator);

                        foreach (string id in ids)
                        {
                            if (!string.IsNullOrWhiteSpace(id))
                            {
                                long tmpId = Convert.ToInt64(id);
                                idValues.Add(tmpId);
                            }
                        }
                        likeCond = string.Join(",", idValues);
                    }

                    // Drill ordering comes from SortColumns, which the set, the caller or the fact
                    // key default supplied earlier.
                    orderByColumns = ddtoResult.SortColumns;
                    if (drillthruset != null)
                    {
                        drillThruSetColumns = MetaDataDAL.GetMetaDataDrillThruColumns(drillthruset.Id);
                        // An "autonext" caller only selects columns it needs: those named in its
                        // sort columns or referenced as $header$ tokens in a column's javascript
                        // target parameters.
                        bool isautonextcond = !string.IsNullOrEmpty(callerType) && callerType.ToLower().Equals("autonext");
                        List<string> sortquerycols = new List<string>();
                        if (isautonextcond && !string.IsNullOrEmpty(sortColumns))
                        {
                            // Strips a trailing direction, e.g. "c.[Amount] desc" becomes
                            // "c.[Amount]", so the name can be matched inside column expressions.
                            sortquerycols = sortColumns.Split(',').Select(x => Regex.Replace(x.Trim(), @"\s+(asc|desc)\s*$", "", RegexOptions.IgnoreCase)).ToList();
                        }

                        HashSet<string> headers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        // Collects the text between $ pairs, e.g. "id=$Claim Id$&d=$Date$" gives
                        // "Claim Id" and "Date"; the set ignores case.
                        Regex trimheaderBrackets = new Regex(@"\$(.*?)\$", RegexOptions.Compiled | RegexOptions.Singleline);

                        foreach (DTO_MetadataDrillThruColumn mdsDrillThru in drillThruSetColumns)
                        {
                            if (isautonextcond && mdsDrillThru != null && !string.IsNullOrEmpty(mdsDrillThru.javascriptTargetParams))
                            {
                                MatchCollection matches = trimheaderBrackets.Matches(mdsDrillThru.javascriptTargetParams);
                                if (matches != null && matches.Count > 0)
                                {
                                    foreach (Match match in matches)
                                    {
                                        string headerName = match.Groups[1].Value.Trim();
                                        if (!string.IsNullOrEmpty(headerName))
                                        {
                                            headers.Add(headerName);
                                        }
                                    }
                                }
                            }
                        }

                        // The data type, empty color, javascript target and display order lists
                        // are filled in column order, so their positions line up with the set's
                        // columns.
                        foreach (DTO_MetadataDrillThruColumn drillThruSetColumn in drillThruSetColumns)
                        {
                            metaDataDataTypes.Add(EnumParse<HLDataType>(drillThruSetColumn.DataType, false));
                            drillThruColumns_EmptyColor.Add(drillThruSetColumn.EmptyColor);
                            drillThruColumns_JavascriptTarget.Add(drillThruSetColumn.JavascriptTarget);
                            drillThruColumns_DisplayOrder.Add(drillThruSetColumn.DisplayOrder);
                            // The elastic form selects every column as SqlColumnName1 as
                            // "FieldName".
                            if(IsElasticMeasure)
                                sqlfromselectcollections = sqlfromselectcollections +
                                 HelperDAL.SuffixComma(sqlfromselectcollections)
                                 + string.Format("{0} as \"{1}\"", drillThruSetColumn.SqlColumnName1
                                 , drillThruSetColumn.FieldName);
                            else
                            {
                                string drillThruSelectColsTempSql = string.Empty;
                                
                                // A column expression with a quote or a bracket is used verbatim;
                                // a plain column name is qualified, e.g. c.[Amount] as [Amount].
                                if (drillThruSetColumn.SqlColumnName1.Contains("'") ||
                                    drillThruSetColumn.SqlColumnName1.Contains("["))
                                {
                                    drillThruSelectColsTempSql = string.Format("{0} as [{1}]",
                                                                                     drillThruSetColumn.SqlColumnName1, drillThruSetColumn.FieldName);
                                }
                                else
                                {
                                    drillThruSelectColsTempSql = string.Format("{0}.[{1}] as [{2}]",
                                                                             drillThruSetColumn.SqlAliasName1, drillThruSetColumn.SqlColumnName1, drillThruSetColumn.FieldName);
                                }

                                // Under autonext a column is kept when a sort name appears in its
                                // expression or its field name is a referenced header; callers
                                // that are not autonext keep every column.
                                if (isautonextcond && ((sortquerycols != null && sortquerycols.Count > 0 && sortquerycols.Where(x => drillThruSelectColsTempSql.ToLower().Contains(x.ToLower())).Count() > 0)
                                    || (headers!= null && headers.Count>0 && headers.Where(x => x.Equals(drillThruSetColumn.FieldName,StringComparison.OrdinalIgnoreCase)).Count() > 0))
                                    )
                                {
                                    sqlfromselectcollections += HelperDAL.SuffixComma(sqlfromselectcollections);
                                    sqlfromselectcollections += drillThruSelectColsTempSql;
                                }
                                else if (string.IsNullOrEmpty(callerType) || !isautonextcond)
                                {
                                    sqlfromselectcollections += HelperDAL.SuffixComma(sqlfromselectcollections);
                                    sqlfromselectcollections += drillThruSelectColsTempSql;
                                }

                                // Free-text search adds conditions only to text, RTF and
                                // alphanumeric columns and, for numeric input, to integer and
                                // enumerable columns.
                                if (!string.IsNullOrEmpty(searchText))
                                {
                                    if (drillThruSetColumn.DataType == HLDataType.Text.ToString()
                                        || drillThruSetColumn.DataType == HLDataType.RTF.ToString()
                                        //MDS-15074 add additional context for Alphanumeric to have search text matching results.
                                        || drillThruSetColumn.DataType == HLDataType.AlphaNumeric.ToString())
                                    {
                                        string evalulatedStr = string.Empty;
                                        if (drillThruSetColumn.SqlColumnName1.Contains("'") ||
                                            drillThruSetColumn.SqlColumnName1.Contains("["))
                                        {
                                            // The literal @holderSearchString is substituted just
                                            // before execution, with quotes doubled. Search text
                                            // that contains % is used as its own pattern;
                                            // otherwise it is wrapped in %...%.
                                            evalulatedStr = string.Format("({0} LIKE " + (searchText.Contains('%') ? "'@holderSearchString')" : "'%@holderSearchString%')"),
                                                                    drillThruSetColumn.SqlColumnName1);
                                        }
                                        else
                                        {
                                            evalulatedStr = string.Format("({0}.{1} LIKE " + (searchText.Contains('%') ? "'@holderSearchString')" : "'%@holderSearchString%')"),
                                                                    drillThruSetColumn.SqlAliasName1, drillThruSetColumn.SqlColumnName1);
                                        }

                                        if (!string.IsNullOrEmpty(evalulatedStr))
                                        {
                                            listSearchableCols.Add(evalulatedStr);
                                        }
                                    }

                                    if (IsNumber)
                                    {
                                        string evalulatedStr = string.Empty;
                                        if (drillThruSetColumn.DataType == HLDataType.Integer.ToString()
                                        || drillThruSetColumn.DataType == HLDataType.Enumerable.ToString())
                                        {
                                            if (drillThruSetColumn.SqlColumnName1.Contains("'") ||
                                            drillThruSetColumn.SqlColumnName1.Contains("["))
                                            {
                                                // Numeric input becomes an IN list, e.g. "(c.Id in
                                                // (12,34,5))".
                                                evalulatedStr = string.Format("({0} in ({1}))",
                                                                    drillThruSetColumn.SqlColumnName1, likeCond);
                                            }
                                            else
                                            {
                                                evalulatedStr = string.Format("({0}.{1} in ({2}))",
                                                                    drillThruSetColumn.SqlAliasName1, drillThruSetColumn.SqlColumnName1, likeCond);
                                            }
                                            listSearchableCols.Add(evalulatedStr);
                                        }
                                    }
                                }
                            }
                        }

                        //MDS-9826 .Fix for context sensitive column level filter
                        if (InputSearchList != null && InputSearchList.Count > 0)
                        {
                            foreach (var input in InputSearchList)
                            {
                                // Each column input is tested on its own: its own numeric check,
                                // its own IN list and its own column lookup.
                                rgx = new Regex(@"^(?:\d*(?:[., ]\d*)*|\d+)$");
                                likeCond = string.Empty;
                                string InputColumnValue = input.InputValue == null ? string.Empty : input.InputValue.ToString();
                                IsNumber = rgx.IsMatch(InputColumnValue);
                                if (IsNumber)
                                {
                                    List<long> idValues = new List<long>();
                                    string separator = @"[^\d]";

                                    string[] ids = Regex.Split(InputColumnValue, separator);

                                    foreach (string id in ids)
                                    {
                                        if (!string.IsNullOrWhiteSpace(id))
                                        {
                                            long tmpId = Convert.ToInt64(id);
                                            idValues.Add(tmpId);
                                        }
                                    }
                                    likeCond = string.Join(",", idValues);
                                }
                                // The input's MetadataId must match a drill column's MDSColumnId,
                                // since the found column is used without a null check.
                                DTO_MetadataDrillThruColumn drillThruSetColumn = drillThruSetColumns.Where(x => x.MDSColumnId == input.MetadataId).FirstOrDefault();
                                string SingleValue = string.Empty;
                                string Op = string.Empty;
                                if (drillThruSetColumn.DataType == HLDataType.Text.ToString()
                                        || drillThruSetColumn.DataType == HLDataType.RTF.ToString()
                                        || drillThruSetColumn.DataType == HLDataType.AlphaNumeric.ToString())
                                {
                                    string separator = @",";
                                    // Comma-separated input values each become a condition. Values
                                    // containing a quote pass through Helper.Replace before being
                                    // trimmed.
                                    string[] ids = Regex.Split(InputColumnValue, separator);
                                    List<string> listInput = new List<string>();
                                    string listInputCollection = string.Empty;
                                    string evalulatedStr = string.Empty;
                                    string InputOneValue = string.Empty;
                                    //MDS-15074 Supporting elasticsearch for from txt column's.
                                    if (IsElasticMeasure)
                                    {
                                        foreach (string id in ids)
                                        {
                                            // Elastic text input: values over 50 characters become
                                            // section MATCH clauses, shorter ones a fuzzy query
                                            // string; every clause of the input is ANDed.
                                            InputOneValue = id.Contains("'") ? Helper.Replace(id, ReplaceType.EnableSqlInject).Trim() : id.Trim();
                                            string vCondition = string.Empty;
                                            if (InputOneValue.Length > 50)
                                            {
                                                vCondition = BuildElasticMatchQuery(InputOneValue);
                                                // BuildElasticMatchQuery separates sections with
                                                // "|", so each section yields its own MATCH clause.
                                                string[] sectionQueries = vCondition.Split('|');
                                                foreach (string sectionQuery in sectionQueries)
                                                {
                                                    if (!string.IsNullOrWhiteSpace(sectionQuery))
                                                    {
                                                        // Single quotes are doubled because the clause text
                                                        // is embedded inside QUERY('...').
                                                        string escapedQuery = sectionQuery.Trim().Replace("'", "''");
                                                        string[] queryTerms = escapedQuery.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                                                        int termCount = queryTerms.Length;
                                                        string matchClause;
                                                        // Up to five terms must all match, with AUTO
                                                        // fuzziness.
                                                        if (termCount <= 5)
                                                        {
                                                            matchClause = string.Format("QUERY('MATCH({0}, ''{1}'', ''operator=and;fuzziness=AUTO'')')", drillThruSetColumn.SqlColumnName1, escapedQuery);
                                                        }
                                                        else
                                                        {
                                                            // More terms need 60% of them, rounded up, to match:
                                                            // 8 terms give Ceiling(4.8) = 5. That OR match is
                                                            // joined with a fuzzy match on up to five terms of
                                                            // four or more letters.
                                                            int minimumShouldMatch = (int)Math.Ceiling(termCount * 0.6);
                                                            string orMatch = string.Format("MATCH({0}, ''{1}'', ''operator=or;minimum_should_match={2}'')", drillThruSetColumn.SqlColumnName1, escapedQuery, minimumShouldMatch);
                                                            List<string> fuzzyTerms = escapedQuery.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Where(t => t.Length >= 4).Take(5).ToList();
                                                            if (fuzzyTerms.Any())
                                                            {
                                                                string fuzzyText = string.Join(" ", fuzzyTerms);
                                                                string fuzzyMatch = string.Format("MATCH({0}, ''{1}'', ''fuzziness=AUTO;operator=or;minimum_should_match=2'')", drillThruSetColumn.SqlColumnName1, fuzzyText);
                                                                matchClause = string.Format("QUERY('({0}) OR ({1})')", orMatch, fuzzyMatch);
                                                            }
                                                            else
                                                            {
                                                                matchClause = string.Format("QUERY('{0}')", orMatch);
                                                            }
                                                        }
                                                        listInput.Add(matchClause);
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // Short values become "field:token~AUTO" terms,
                                                // which are wrapped in QUERY after their quotes are
                                                // doubled.
                                                vCondition = ConvertToElasticFuzzyQuery(InputOneValue, drillThruSetColumn.SqlColumnName1);
                                                if (!string.IsNullOrWhiteSpace(vCondition))
                                                {
                                                    string escapedQuery = vCondition.Replace("'", "''");
                                                    string fuzzyMatch = string.Format("QUERY('{0}')", escapedQuery);
                                                    listInput.Add(fuzzyMatch);
                                                }
                                            }
                                        }
                                        listInputCollection = string.Join(" AND ", listInput);
                                        SingleValue = string.Format("({0})", listInputCollection);
                                    }
                                    else if (drillThruSetColumn.SqlColumnName1.Contains("'") ||
                                            drillThruSetColumn.SqlColumnName1.Contains("["))
                                    {
                                        foreach (string id in ids)
                                        {
                                            InputOneValue = id.Contains("'") ? Helper.Replace(id, ReplaceType.EnableSqlInject).Trim() : id.Trim();
                                            // Each value becomes a LIKE condition on the verbatim
                                            // expression, and the conditions are ORed.
                                            evalulatedStr = string.Format("{1} like '%{0}%'", InputOneValue, drillThruSetColumn.SqlColumnName1);
                                            listInput.Add(evalulatedStr);
                                        }
                                        listInputCollection = string.Join(" or ", listInput);
                                        // Every condition already holds %, so Op is "({1})" and
                                        // the ORed list is wrapped in parentheses.
                                        Op = listInputCollection.Contains('%') ? "({1})" : "'%{1}%')";
                                        SingleValue = string.Format(Op, drillThruSetColumn.SqlColumnName1, listInputCollection);
                                    }
                                    else
                                    {
                                        foreach (string id in ids)
                                        {
                                            InputOneValue = id.Contains("'") ? Helper.Replace(id, ReplaceType.EnableSqlInject).Trim() : id.Trim();
                                            // Example: input "abc, de" on c.Name gives "c.Name
                                            // like '%abc%'" and "c.Name like '%de%'".
                                            evalulatedStr = string.Format("{1}.{2} like '%{0}%'", InputOneValue, drillThruSetColumn.SqlAliasName1, drillThruSetColumn.SqlColumnName1);
                                            listInput.Add(evalulatedStr);
                                        }
                                        listInputCollection = string.Join(" or  ", listInput);
                                        // The wrapped result is "(c.Name like '%abc%' or  c.Name
                                        // like '%de%')".
                                        Op = listInputCollection.Contains('%') ? "({2})" : "'%{2}%')";
                                        SingleValue = string.Format(Op, drillThruSetColumn.SqlAliasName1, drillThruSetColumn.SqlColumnName1, listInputCollection);
                                    }
                                    if (!string.IsNullOrEmpty(SingleValue))
                                    {
                                        listSearchableCols.Add(SingleValue);
                                    }
                                }
                                // Numeric input: the elastic form always uses an IN list, while
                                // the SQL form only does so for integer and enumerable columns.
                                if (IsNumber)
                                {
                                    string inCondition = string.Empty;
                                    if (IsElasticMeasure)
                                    {
                                        inCondition = string.Format("{0} in ({1})", drillThruSetColumn.SqlColumnName1, likeCond);
                                        listSearchableCols.Add(inCondition);
                                    }
                                    else if (drillThruSetColumn.DataType == HLDataType.Integer.ToString()
                                        || drillThruSetColumn.DataType == HLDataType.Enumerable.ToString())
                                    {
                                        if (drillThruSetColumn.SqlColumnName1.Contains("'") ||
                                        drillThruSetColumn.SqlColumnName1.Contains("["))
                                        {
                                            inCondition = string.Format("({0} in ({1}))",
                                                                drillThruSetColumn.SqlColumnName1, likeCond);
                                        }
                                        else
                                        {
                                            inCondition = string.Format("({0}.{1} in ({2}))",
                                                                drillThruSetColumn.SqlAliasName1, drillThruSetColumn.SqlColumnName1, likeCond);
                                        }
                                        listSearchableCols.Add(inCondition);
                                    }
                                }
                            }
                        }
                    }
                    // Column inputs are ANDed, so every column condition must hold. When column
                    // inputs exist this branch wins, and free-text conditions collected with them
                    // are ANDed as well.
                    if (listSearchableCols.Count > 0 && InputSearchList != null && InputSearchList.Count > 0)
                    {
                        whereClause = string.Join(" and ", listSearchableCols.ToArray());
                        whereClause = "where (" + whereClause + ")";
                    }
                    else if (listSearchableCols.Count > 0 && !string.IsNullOrEmpty(searchText))
                    {
                        // Free text alone ORs the conditions, so a match in any searchable column
                        // keeps the row.
                        whereClause = string.Join(" or ", listSearchableCols.ToArray());
                        whereClause = "where (" + whereClause + ")";
                    }
                }
                if (isDrillThru)
                {
                    // Drill filter and search are merged, e.g. " where a.x > 1 AND (...) AND
                    // ((c.Name like ...))"; the search clause loses its where keyword first.
                    sqlFilter = string.IsNullOrEmpty(whereClause) ? string.Format(" where {0}", sqlFilter) : string.Format(" where {0} AND {1}", sqlFilter, whereClause.Replace("where", ""));
                }
                if (isDrillThru && !IsElasticMeasure)
                {
                    finalSelectColumns = "distinct " + sqlfromselectcollections;
                    // COUNT(1) OVER() puts the total row count, taken before OFFSET paging, on
                    // every row, so the caller can page without a second query.
                    if (!skipFetchRowCount) finalSelectColumns += ",COUNT(1) OVER() as TotalRows";
                }
                else if (isDrillThru && IsElasticMeasure)
                {
                    finalSelectColumns = sqlfromselectcollections;
                }
                else
                {
                    // Non-drill select list: every non-filter item of the current groups, plus
                    // items whose fact table name contains "computed".
                    var lstSelectFields = lstOrganizeBy
                        .Where(vuDet => vuDet.vudetaildef.AxisType != "F"
                            && (vuDet.vudetaildef.MetaData.SqlFactTableName.ToLower().Contains("computed")
                            || lstFactGroups.ToList().ConvertAll(x => x.ToLower()).Contains(vuDet.vudetaildef.MetaData.SqlFactGroupName.ToLower())))
                        .Select(vuDet => new
                        {
                            mdtype = vuDet.vudetaildef.MetaData.DataType,
                            mdaggrtype = vuDet.vudetaildef.MetaDataAggregate?.DataType,
                            vuDet.QryInnerCTEFieldName,
                            vuDet.QryDisplayText,
                            vuDet.vudetaildef.AxisType,
                            vuDet.vudetaildef.AxisSubType,
                            vuDet.vudetaildef.BusinessParameterId,
                            vuDet.vudetaildef.SingleValueReportId,
                            vuDet.vudetaildef.MetaDataBin
                        }).Distinct();
                    foreach (var selectField in lstSelectFields)
                    {
                        // metaDataDataTypes gets one type per select column, in select order.
                        metaDataDataTypes.Add(selectField.mdtype);
                        switch (selectField.AxisSubType)
                        {
                            case AxisSubType.BusinessParameter:
                                // Business parameters and single value reports are emitted as
                                // literal values under their display text, not as CTE fields.
                                string businessParameterValue = GetBusinessParameterValue(selectField.BusinessParameterId);
                                finalSelectColumns = finalSelectColumns + HelperDAL.SuffixComma(finalSelectColumns) + string.Format("{0} as [{1}]", businessParameterValue, selectField.QryDisplayText);
                                break;
                            case AxisSubType.SingleValueReport:
                                double singleValueReportValue = GetSingleValueReportValue(lstOrganizeBy, selectField.SingleValueReportId);
                                finalSelectColumns = finalSelectColumns + HelperDAL.SuffixComma(finalSelectColumns) + string.Format("{0} as [{1}]", singleValueReportValue, selectField.QryDisplayText);
                                break;
                            default:
                                finalSelectColumns = finalSelectColumns + HelperDAL.SuffixComma(finalSelectColumns) + string.Format("{0} as [{1}]", selectField.QryInnerCTEFieldName, selectField.QryDisplayText);
                                break;
                        }
                        // Only non-measure, non-"C" items with a bin of the default BinType are
                        // grouped; items without a bin are not added to the group by.
                        if (selectField.AxisType != "M" && selectField.AxisType != "C"
                            && selectField.MetaDataBin != null && selectField.MetaDataBin.BinType == default(BinType))
                        {
                            groupByClause = groupByClause + HelperDAL.SuffixComma(groupByClause) + selectField.QryInnerCTEFieldName;
                        }
                    }
                }
                string fromClause = "";
                // Pairs each item with its group and keeps the field name after the first dot,
                // e.g. "cteA.f5" becomes "f5", so fields can be compared across CTEs.
                var lstFinalCTE = lstOrganizeBy
                    .SelectMany(vuDet => lstFactGroups, (vuDet, matchfactgroupitem) => new { vuDet, matchfactgroupitem })
                    .Where(a => string.Equals(a.vuDet.vudetaildef.MetaData.SqlFactGroupName, a.matchfactgroupitem, StringComparison.OrdinalIgnoreCase))
                    .Select(a => new
                    {
                        a.vuDet.vudetaildef.MetaData.SqlFactGroupName,
                        QryFieldName = RightOf(a.vuDet.QryInnerCTEFieldName, "."),
                        a.vuDet.vudetaildef.AxisType,
                        QryFieldKey = a.vuDet.vudetaildef.MetaData.FieldKey,
                        QryBinId = a.vuDet.vudetaildef.MetaDataBin != null ? a.vuDet.vudetaildef.MetaDataBin.Id : 0
                    }).Distinct();
                // With several fact groups the CTEs must be combined; one group is selected from
                // directly.
                if (lstFactGroups.Count() > 1)
                {
                    // Without axes each CTE yields summary rows only, so CTEs are cross joined,
                    // e.g. "cteA cross join cteB".
                    if (IsNoVerticalOrHorizontalAxis)
                    {
                        foreach (string cteFactGroup in lstFactGroups)
                        {
                            if (!string.IsNullOrEmpty(fromClause))
                            {
                                fromClause += string.Format(" cross join {0}  ", "cte" + cteFactGroup);
                            }
                            else
                            {
                                fromClause += string.Format("{0} ", "cte" + cteFactGroup);
                            }
                        }
                    }
                    else
                    {
                        // Pairs fields of different groups with the same axis type, field key and
                        // bin; each pair becomes " f = g ", ordered by group names.
                        var lstJoinFields = lstFinalCTE
                            .Where(allField => allField.AxisType != "F")
                            .SelectMany(allField => lstFinalCTE, (allField, joinField) => new { allField, joinField })
                            .Where(a => a.joinField.AxisType == a.allField.AxisType && a.allField.QryFieldKey == a.joinField.QryFieldKey
                                && a.allField.QryBinId == a.joinField.QryBinId
                                && !string.Equals(a.allField.SqlFactGroupName, a.joinField.SqlFactGroupName, StringComparison.OrdinalIgnoreCase))
                            .OrderBy(a => a.allField.SqlFactGroupName)
                            .ThenBy(a => a.joinField.SqlFactGroupName)
                            .Select(a => new
                            {
                                a.allField.SqlFactGroupName,
                                a.allField.QryFieldName,
                                JoinQryCTEName = a.joinField.SqlFactGroupName,
                                JoinQryFieldName = a.joinField.QryFieldName,
                                JoinFields = string.Format(" {0} = {1} ", a.allField.QryFieldName, a.joinField.QryFieldName)
                            });
                        // Join conditions are grouped per ordered pair of groups and ANDed, giving
                        // one ON clause per pair.
                        var lstCteJoins = lstJoinFields
                            .GroupBy(allField => new { allField.SqlFactGroupName, allField.JoinQryCTEName })
                            .OrderBy(grp => grp.Key.SqlFactGroupName)
                            .Select(grp => new
                            {
                                grp.Key.SqlFactGroupName,
                                grp.Key.JoinQryCTEName,
                                QryJoinFields = grp.Select(x => x.JoinFields).Aggregate((current, next) => current + " and " + next)
                            });
                        List<string> joinedCtes = new List<string>();
                        foreach (var cteJoin in lstCteJoins)
                        {
                            // Pairs come in both directions, so (B, A) is skipped when A and B are
                            // already joined.
                            if (joinedCtes.ConvertAll(x => x.ToLower()).Contains(cteJoin.SqlFactGroupName.ToLower())
                                && joinedCtes.ConvertAll(x => x.ToLower()).Contains(cteJoin.JoinQryCTEName.ToLower()))
                                continue;
                            if (string.IsNullOrEmpty(fromClause))
                            {
                                fromClause += string.Format("{0}  ", "cte" + cteJoin.SqlFactGroupName);
                                joinedCtes.Add(cteJoin.SqlFactGroupName);
                            }
                            // Full outer joins keep dimension values that appear in only one fact
                            // group, e.g. "cteA full outer join cteB on f = g".
                            fromClause += string.Format("full outer join {0} on {1}", "cte" + cteJoin.JoinQryCTEName, cteJoin.QryJoinFields);
                            joinedCtes.Add(cteJoin.JoinQryCTEName);
                        }
                        // Dimension columns of all groups with their types and fact tables, used
                        // to merge one dimension across groups.
                        var lstFinalCTEDimCols = lstOrganizeBy
                            .Where(vuDet => vuDet.vudetaildef.AxisType != "F" && vuDet.vudetaildef.AxisType != "M"
                                && lstFactGroups.ToList().ConvertAll(x => x.ToLower()).Contains(vuDet.vudetaildef.MetaData.SqlFactGroupName.ToLower()))
                            .Select(vuDet => new
                            {
                                vuDet.vudetaildef.MetaData.FieldKey,
                                mdType = vuDet.vudetaildef.MetaDataAggregate?.DataType ?? vuDet.vudetaildef.MetaData.DataType,
                                mdaggrType = vuDet.vudetaildef.MetaDataAggregate?.DataType,
                                QryBinId = vuDet.vudetaildef.MetaDataBin != null ? vuDet.vudetaildef.MetaDataBin.Id : 0,
                                vuDet.vudetaildef.MetaData.SqlFactTableName,
                                vuDet.QryInnerCTEFieldName,
                                vuDet.QryDisplayText
                            }).Distinct();
                        // The same field key and bin from two different fact tables give
                        // COALESCE(a, b), so a row filled by only one CTE still shows the value.
                        var lstDimensionSelects = lstFinalCTEDimCols
                            .SelectMany(allField => lstFinalCTEDimCols, (allField, joinField) => new { allField, joinField })
                            .Where(a => a.allField.FieldKey == a.joinField.FieldKey
                                && !string.Equals(a.allField.SqlFactTableName, a.joinField.SqlFactTableName, StringComparison.OrdinalIgnoreCase)
                                && a.allField.QryBinId == a.joinField.QryBinId)
                            .OrderBy(a => a.allField.FieldKey)
                            .Select(a => new
                            {
                                a.allField.QryDisplayText,
                                a.allField.mdType,
                                a.allField.mdaggrType,
                                SelectCol = string.Format("COALESCE({0},{1})", a.allField.QryInnerCTEFieldName, a.joinField.QryInnerCTEFieldName)
                            });
                        string dimensionSelectColumns = "";
                        foreach (var dimensionSelect in lstDimensionSelects)
                        {
                            // A display text already present in the list is not added again, since
                            // every pair appears in both orders.
                            if (!dimensionSelectColumns.ToLower().Contains(dimensionSelect.QryDisplayText.ToLower()))
                            {
                                metaDataDataTypes.Add(dimensionSelect.mdType);
                                dimensionSelectColumns = dimensionSelectColumns + HelperDAL.SuffixComma(dimensionSelectColumns) + string.Format("{0} as [{1}]", dimensionSelect.SelectCol, dimensionSelect.QryDisplayText);
                            }
                        }
                        // Removes the per-group dimension columns whose text contains a merged
                        // display text, leaving only the COALESCE version.
                        if (!string.IsNullOrEmpty(finalSelectColumns))
                        {
                            List<string> selectColumnList = finalSelectColumns.Split(',').ToList();
                            List<string> dimensionTexts = lstDimensionSelects.Select(x => x.QryDisplayText).ToList();
                            foreach (string dimText in dimensionTexts)
                            {
                                selectColumnList = selectColumnList.Where(x => !x.ToLower().Contains(dimText.ToLower())).ToList();
                            }
                            finalSelectColumns = string.Join(",", selectColumnList);
                        }
                        if (!string.IsNullOrEmpty(dimensionSelectColumns))
                        {
                            finalSelectColumns = finalSelectColumns + HelperDAL.SuffixComma(finalSelectColumns) + dimensionSelectColumns;
                        }
                        // Merged results are not grouped; each CTE row already holds its totals.
                        groupByClause = "";
                    }
                }
                else
                {
                    // A single group selects from its CTE, e.g. " cteSales ". At least one group
                    // must exist, as First throws on an empty sequence.
                    fromClause += string.Format(" {0} ", "cte" + lstFactGroups.First());
                }
                // Ranking is only read when the query groups. X and Y items count toward the axis
                // limit for ranking.
                int axisCount = queryEngine.NewQ_XAxisList.Count() + queryEngine.NewQ_YAxisList.Count();
                int rankCount = 0;
                int rankDirection = -1;
                string rankSize = string.Empty;
                string rankText = string.Empty;
                if (!string.IsNullOrEmpty(groupByClause))
                {
                    foreach (DDTO_VisualUnitDetail_CoreQuery axisItem in queryEngine.NewQ_XAxisList.Concat(queryEngine.NewQ_YAxisList))
                    {
                        // "Top 10 Providers" gives rankText "10 Providers" and size "10". A Top or
                        // Bottom text needs a space after the number, otherwise the length -1
                        // makes Substring throw.
                        if (axisItem.QryDisplayText.IndexOf("Top ", StringComparison.CurrentCultureIgnoreCase) == 0)
                        {
                            rankDirection = 1;
                            rankCount++;
                            rankText = axisItem.QryDisplayText.Substring(4);
                            rankSize = axisItem.QryDisplayText.Substring(4, rankText.IndexOf(' '));
                        }
                        // "Bottom 5 Items" gives rankText "5 Items" and size "5", with direction 0
                        // (ascending).
                        if (axisItem.QryDisplayText.IndexOf("Bottom ", StringComparison.CurrentCultureIgnoreCase) == 0)
                        {
                            rankDirection = 0;
                            rankCount++;
                            rankText = axisItem.QryDisplayText.Substring(7);
                            rankSize = axisItem.QryDisplayText.Substring(7, rankText.IndexOf(' '));
                        }
                    }
                }
                string drillThruJoinString = string.Empty;
                if (isDrillThru)
                {
                    // Join descriptors for the drill columns' tables, deduplicated, so each column
                    // table is joined once.
                    List<DTO_leftjoins> lstleftjoins = drillThruSetColumns
                        .Select(ddto_leftjoin => new DTO_leftjoins()
                        {
                            leftjointablename = ddto_leftjoin.SqlTableName1,
                            leftjoinaliasname = ddto_leftjoin.SqlAliasName1,
                            leftjoin_pk = ddto_leftjoin.SqlTableName1_PK,
                            fk_tablename = ddto_leftjoin.SqlFactTableName,
                            fk_aliasname = ddto_leftjoin.SqlFactTableAliasName,
                            fk_name = ddto_leftjoin.SqlFactTableJoinKey,
                            IsFactColNonNullable = ddto_leftjoin.IsFactColNonNullable
                        }).Distinct().ToList();
                    // Drill joins start from the fact joins built for the group.
                    drillThruJoinString += joinstring;
                    // The graph orders tables so that each one is joined after the table its
                    // foreign key refers to. A null graph means building it failed, and the plain
                    // list order is used instead.
                    LinkedList<Node> dependencyGraph = GenerateDependencyGraph(lstleftjoins, drillthrutable_alias, drillThruSetId);
                    if (dependencyGraph != null)
                    {
                        int aliasCounter = 0;
                        foreach (Node node in dependencyGraph)
                        {
                            DTO_leftjoins leftjoin = lstleftjoins.Where(x => x.leftjoinaliasname.ToLower().Equals(node.val.ToLower())).FirstOrDefault();
                            // The drill fact table is already in the FROM text and is skipped.
                            if (leftjoin != null && !string.IsNullOrEmpty(leftjoin.leftjointablename) && !string.Equals(leftjoin.leftjointablename, drillthrufacttable_name, StringComparison.OrdinalIgnoreCase))
                            {
                                string joinAlias = leftjoin.leftjoinaliasname;
                                string joinTable = leftjoin.leftjointablename + " " + joinAlias;
                                // Join key: the set's FROM table joins on the relation's foreign
                                // key name and any other table on its primary key; the other side
                                // is the descriptor's fk alias.fk, or the drill alias.pk when none
                                // is given.
                                string joinClause = joinTable + " on " + joinAlias + "." + (leftjoin.leftjointablename.ToUpper().Equals(fromtablesql.ToUpper()) ? fromTable.TableName_FK : leftjoin.leftjoin_pk)
                                    + " = " + (string.IsNullOrEmpty(leftjoin.fk_aliasname) ? drillthrutable_alias + "." + drillthrutable_pk : leftjoin.fk_aliasname + "." + leftjoin.fk_name) + " ";
                                // An alias used by the fact joins whose clause is not already
                                // present (compared with whitespace collapsed, ignoring case) gets
                                // a suffix, e.g. "p" becomes "p_____0", so aliases in the FROM
                                // clause stay distinct.
                                if (lstrightjointables.Contains(joinAlias.ToLower())
                                    && !Regex.Replace(joinstring, "\\s+", " ", RegexOptions.Multiline).ToLower().Contains(Regex.Replace(joinClause, "\\s+", " ", RegexOptions.Multiline).ToLower()))
                                {
                                    joinAlias = leftjoin.leftjoinaliasname + "_____" + (aliasCounter++).ToString();
                                    joinTable = leftjoin.leftjointablename + " " + joinAlias;
                                    joinClause = joinTable + " on " + joinAlias + "." + (leftjoin.leftjointablename.ToUpper().Equals(fromtablesql.ToUpper()) ? fromTable.TableName_FK : leftjoin.leftjoin_pk)
                                        + " = " + (string.IsNullOrEmpty(leftjoin.fk_aliasname) ? drillthrutable_alias + "." + drillthrutable_pk : leftjoin.fk_aliasname + "." + leftjoin.fk_name) + " ";
                                }
                                lstrightjointables.Add(joinAlias);
                                if (!Regex.Replace(joinstring, "\\s+", " ", RegexOptions.Multiline).ToLower().Contains(Regex.Replace(joinClause, "\\s+", " ", RegexOptions.Multiline).ToLower()))
                                {
                                    // Non-nullable fact columns use an inner join; others use a
                                    // left join, so fact rows without a match are kept.
                                    if (leftjoin.IsFactColNonNullable)
                                    {
                                        drillThruJoinString = drillThruJoinString + " inner join " + joinClause;
                                    }
                                    else
                                    {
                                        drillThruJoinString = drillThruJoinString + " left join " + joinClause;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Fallback used when the graph is null: same clauses in descriptor order,
                        // without alias renaming.
                        foreach (DTO_leftjoins leftjoin in lstleftjoins)
                        {
                            if (!string.IsNullOrEmpty(leftjoin.leftjointablename) && !string.Equals(leftjoin.leftjointablename, drillthrufacttable_name, StringComparison.OrdinalIgnoreCase))
                            {
                                string joinClause = leftjoin.leftjointablename + " " + leftjoin.leftjoinaliasname + " on " + leftjoin.leftjoinaliasname + "."
                                    + (leftjoin.leftjointablename.ToUpper().Equals(fromtablesql.ToUpper()) ? fromTable.TableName_FK : leftjoin.leftjoin_pk)
                                    + " = " + (string.IsNullOrEmpty(leftjoin.fk_aliasname) ? drillthrutable_alias + "." + drillthrutable_pk : leftjoin.fk_aliasname + "." + leftjoin.fk_name) + " ";
                                if (!Regex.Replace(joinstring, "\\s+", " ", RegexOptions.Multiline).ToLower().Contains(Regex.Replace(joinClause, "\\s+", " ", RegexOptions.Multiline).ToLower()))
                                {
                                    if (leftjoin.IsFactColNonNullable)
                                    {
                                        drillThruJoinString = drillThruJoinString + " inner join " + joinClause;
                                    }
                                    else
                                    {
                                        drillThruJoinString = drillThruJoinString + " left join " + joinClause;
                                    }
                                }
                            }
                        }
                    }
                }
                // Ranking with more than one axis is refused: the result carries a message, and no
                // SQL is stored or run.
                if (rankCount >= 1 && axisCount > 1)
                {
                    ddtoResult.DimensionValues = null;
                    ddtoResult.VisualUnitData = null;
                    ddtoResult.DbTimeInMillisecs = -1;
                    ddtoResult.VURunMessage = "Ambiguous Organization, multiple row column organization with ranking requests may yield information that does not answer the intended question.";
                }
                else
                {
                    string topClause = "";
                    string rankOrderBy = "";
                    // Ranking orders by the first measure's display column.
                    string measureColumn = "[" + queryEngine.NewQ_MeasureList[0].QryDisplayText + "]";
                    HLDataType measureDataType = queryEngine.NewQ_MeasureList[0].vudetaildef.MetaData.DataType;
                    string descending = " desc ";
                    string ascending = " ";
                    // For Time measures the direction is flipped, so Top picks the smallest times.
                    if (measureDataType == HLDataType.Time && rankDirection > -1)
                    {
                        rankDirection = rankDirection == 1 ? 0 : 1;
                    }
                    // Example: "Top 10" on a non-time measure gives " top 10" and "order by
                    // [Measure] desc"; SortColumns is set to the same column.
                    if (rankDirection > -1)
                    {
                        topClause = " top " + rankSize;
                        rankOrderBy = rankOrderBy + "order by " + measureColumn + (rankDirection == 0 ? ascending : descending);
                        ddtoResult.SortColumns = string.Format("{0}.[{1}] {2}", queryEngine.NewQ_MeasureList[0].vudetaildef.MetaData.SqlAliasName1,
                            queryEngine.NewQ_MeasureList[0].vudetaildef.MetaData.SqlColumnName1, rankDirection == 0 ? "asc" : descending);
                    }
                    else
                    {
                        // Without ranking, the drill sort columns are used; they are empty for
                        // non-drill queries.
                        rankOrderBy = orderByColumns;
                    }
                    string pagination = string.Empty;
                    if (queryEngine.PageSize != 0 && queryEngine.PageNumber != 0)
                    {
                        // OFFSET needs an ORDER BY in SQL Server, so paging only applies to drill
                        // through with sort columns. Page 3 of size 50 gives OFFSET 100 ROWS FETCH
                        // NEXT 50 ROWS ONLY.
                        pagination = (isDrillThru && !string.IsNullOrEmpty(ddtoResult.SortColumns))
                            ? " OFFSET " + ((queryEngine.PageNumber - 1) * queryEngine.PageSize).ToString() + " ROWS FETCH NEXT " + queryEngine.PageSize.ToString() + " ROWS ONLY"
                            : "";
                    }
                    // A single-threaded plan option is added only for drill-through searches when
                    // the EnableMaxdopOption setting allows it.
                    string maxdopOption = (isDrillThru && !string.IsNullOrEmpty(whereClause) && ConvertToBool(AppSettingDAL.AppSettingValue("EnableMaxdopOption", "No", false))) ? "\n option (maxdop 1)" : "";
                    if (isDrillThru && !IsElasticMeasure)
                    {
                        // Drill SQL form: Select [top] cols from joins where filter order by ...
                        // paging option.
                        motherCTE = string.Format("Select {0} {1} {2} from {3} {4} {5} {6} {7} {8}",
                            "",
                            topClause,
                            finalSelectColumns,
                            drillThruJoinString,
                            "",
                            sqlFilter,
                            string.IsNullOrEmpty(rankOrderBy) && string.IsNullOrEmpty(sortcolumn) ? "" : " order by " + (string.IsNullOrEmpty(rankOrderBy) ? sortcolumn : rankOrderBy),
                            pagination,
                            maxdopOption);
                    }
                    else
                    {
                        if (isDrillThru && IsElasticMeasure)
                        {
                            // When the search holds a MATCH clause, rows are ranked by relevance:
                            // score() is selected if missing and sorted descending.
                            bool hasMatchQuery = !string.IsNullOrEmpty(whereClause) && whereClause.Contains("MATCH");
                            string elasticOrderBy = string.Empty;
                            if (hasMatchQuery)
                            {
                                if (!finalSelectColumns.ToLower().Contains("score()"))
                                {
                                    finalSelectColumns += ", score() as \"score\"";
                                }
                                elasticOrderBy = " order by score() desc";
                            }
                            else
                            {
                                elasticOrderBy = !(string.IsNullOrEmpty(rankOrderBy) && string.IsNullOrEmpty(sortcolumn)) ? " order by " + (string.IsNullOrEmpty(rankOrderBy) ? sortcolumn : rankOrderBy) : "";
                            }
                            // The elastic drill query goes back as SqlString only and is not
                            // executed here.
                            motherCTE = string.Format("Select {0} from \"{1}\" {2} {3}", finalSelectColumns, joinstring.Trim(), sqlFilter, elasticOrderBy);
                            ddtoResult.SqlString = motherCTE;
                            return ddtoResult;
                        }
                        // Non-drill SQL form: the CTEs, then Select [top] cols from the CTE
                        // combination, ordered by rank when set.
                        motherCTE = motherCTE + string.Format("Select {0} {1} {2} from {3} {10} {4} {5} {6} {7} {8} {9}",
                            "",
                            topClause,
                            finalSelectColumns,
                            fromClause,
                            isDrillThru ? drillThruJoinString : "",
                            "",
                            whereClause,
                            string.IsNullOrEmpty(rankOrderBy) ? sortcolumn : rankOrderBy,
                            pagination,
                            maxdopOption,
                            isDrillThru ? "WITH (NOLOCK)" : "");
                    }
                    // A custom SQL text on the engine replaces everything generated.
                    if (!string.IsNullOrEmpty(queryEngine.CustomSQL)) motherCTE = queryEngine.CustomSQL;
                    // SET DATEFIRST comes first, so weekday functions in the query use the
                    // configured first day (7 by default).
                    int dateFirstValue = ConvertToInt32(AppSettingDAL.AppSettingValue("DATEFIRSTVALUE", "7", false));
                    string dateFirstStatement = "SET DATEFIRST " + dateFirstValue.ToString();
                    motherCTE = string.Format("{0}; {1}", dateFirstStatement, motherCTE);
                    ddtoResult.SqlString = motherCTE;
                    ddtoResult.SearchString = searchText;
                    // With BuildQuery set, only SqlString and SearchString are returned and
                    // nothing runs.
                    if (!invu.BuildQuery)
                    {
                        if (isDrillThru)
                        {
                            // Fills the search placeholder with quotes doubled, e.g. O'Neil
                            // becomes O''Neil.
                            motherCTE = motherCTE.Replace("@holderSearchString", searchText.Replace("'", "''"));
                        }
                        // The user and report are appended after a line break as a trailing --
                        // comment, which puts them in traces without changing the statement.
                        string userDrillDownInfo = string.Format(" --username : {0} reportname : {1} vuId : {2} DrillthruId : {3}",
                            userContext != null ? userContext.FullName : "User context not found", invu.Name, invu.Id, drillThruSetId);
                        motherCTE = string.Format("{0} \n {1} ", motherCTE, userDrillDownInfo);
                        TracerHelper.Info("In VuQueryEngine query execution:" + motherCTE, "Platform", "RunVU_Query_WindowingSubQuery");
                        Stopwatch timeProfile = new Stopwatch();
                        ddtoResult.Ts_startime = DateTime.Now;
                        timeProfile.Start();
                        // A timeout of zero or less becomes 60 seconds.
                        int plainsqlquerytimeout = sqlquerytimeout <= 0 ? 60 : sqlquerytimeout;
                        // Turned on only around this query, so SQL errors reach the catch below.
                        ThrowSqlExceptions = true;
                        result = Query(motherCTE, null, plainsqlquerytimeout);
                        ThrowSqlExceptions = false;
                        timeProfile.Stop();
                        ddtoResult.Ts_endtime = DateTime.Now;
                        ddtoResult.DimensionValues = null;
                        ddtoResult.VisualUnitData = result;
                        // DbTimeInMillisecs is the time of the query call alone, measured by the
                        // stopwatch.
                        ddtoResult.DbTimeInMillisecs = timeProfile.ElapsedMilliseconds;
                        // Drill metadata lists go with the data so the caller can format columns
                        // by position.
                        ddtoResult.DrillThruColumns_DataTypes = metaDataDataTypes;
                        ddtoResult.DrillThruColumns_EmptyColor = drillThruColumns_EmptyColor;
                        ddtoResult.DrillThruColumns_JavascriptTarget = drillThruColumns_JavascriptTarget;
                        ddtoResult.DrillThruColumns_DisplayOrder = drillThruColumns_DisplayOrder;
                        ddtoResult.DrillThruColumns_FieldKey = drillThruColumns_FieldKey;
                    }
                }
                return ddtoResult;
            }
            catch (Exception ex)
            {
                string errorHeader = string.Format("[Error] [username-{2}] RunVU Id: ({0})-{1}; SQL: ", invu.Id, invu.Name, userContext != null ? userContext.FullName : "User context not found");
                string errorDetail = "<b>Message</b>: " + ex.Message;
                if (motherCTE != null)
                {
                    // The SQL built so far is attached to the exception for whoever handles it.
                    ex.Data.Add("querystring", motherCTE);
                    errorDetail = errorDetail + "<br/><b>CteSQL</b>: " + motherCTE;
                }
                errorDetail = errorDetail + "<br/><b>StackTrace</b>: " + ex.StackTrace;
                // A message set earlier, such as the empty measure case, is kept.
                if (ex.Data["UserType1ErrorMsg"] == null)
                {
                    ex.Data.Add("UserType1ErrorMsg", errorDetail);
                }
                TracerHelper.Error(errorHeader, "Platform", "RunVU_Query_WindowingSubQuery");
                // Bare throw keeps the original stack trace.
                throw;
            }
        }
        /// <summary>
        /// Returns the join aliases in dependency order, or null on failure so the caller uses the
        /// plain list order.
        /// </summary>
        private LinkedList<Node> GenerateDependencyGraph(IEnumerable<DTO_leftjoins> lstleftjoins, string drillthrufacttable_alias, int drillthruSetId)
        {
            var outcomeLinkedList = new LinkedList<Node>();
            try
            {
                Dictionary<string, List<string>> dictTables_rel = new Dictionary<string, List<string>>();
                //Run thorugh the table and go recursive to populate the tree join preference
                foreach (var tojoin in lstleftjoins)
                {
                    // Edge: a table with no fk alias hangs off the drill table, e.g. descriptors p
                    // to drill d and q to p give d: [p], p: [q], q: [].
                    string left = tojoin.leftjoinaliasname;
                    string right = string.IsNullOrEmpty(tojoin.fk_aliasname) ? drillthrufacttable_alias : tojoin.fk_aliasname;
                    // The drill alias is never a child, so it can only be a root.
                    if (!left.ToLower().Equals(drillthrufacttable_alias.ToLower()))
                    {
                        if (!string.IsNullOrEmpty(right) && !dictTables_rel.ContainsKey(right)) dictTables_rel.Add(right, new List<string>());
                        if (!string.IsNullOrEmpty(right)) dictTables_rel[right].Add(left);
                        if (!dictTables_rel.ContainsKey(left)) dictTables_rel.Add(left, new List<string>());
                    }
                }
                // One node per dictionary key; neighbors are looked up by exact alias text.
                List<Node> verticesNode = new List<Node>();
                List<Node> depVertices = new List<Node>();
                foreach (var item in dictTables_rel)
                {
                    Node newItem = new Node(item.Key);
                    verticesNode.Add(newItem);
                }
                foreach (Node singlevertice in verticesNode)
                {
                    singlevertice.neighbors = new List<Node>();
                    List<string> list = dictTables_rel[singlevertice.val];
                    foreach (string child in list)
                    {
                        Node childNode = verticesNode.Find(item => item.val == child);
                        if (childNode != null) singlevertice.neighbors.Add(childNode);
                    }
                    depVertices.Add(singlevertice);
                }
                // With the example above, the search from d reaches p and then q; each node goes
                // to the front after its children, giving d, p, q.
                Dfs(depVertices, outcomeLinkedList);
            }
            catch (Exception)
            {
                // Any error is logged and yields null.
                TracerHelper.Error("Dependency graph generation for drillthru set id :" + drillthruSetId + " failed", "Platform", "GenerateDependencyGraph");
                outcomeLinkedList = null; // This is required to fall back to old join procedure if something goes wrong
            }
            return outcomeLinkedList;
        }
        /// <summary>
        /// Turns long free text into space-separated search terms, with a "|" between sections.
        /// </summary>
        protected string BuildElasticMatchQuery(string searchText)
        {
            if (string.IsNullOrWhiteSpace(searchText)) return string.Empty;

            // Parse sections - look for "SECTION: content" pattern
            var sectionPattern = @"([A-Z\s]+):\s*([^\r\n]+(?:\r?\n(?![A-Z\s]+:)[^\r\n]*)*)";
            // A header is uppercase letters and spaces followed by a colon; its content runs until
            // the next line that starts with another header, e.g. "HISTORY: a b\nPLAN: c".
            var sectionMatches = Regex.Matches(searchText, sectionPattern, RegexOptions.Multiline);

            List<string> queryParts = new List<string>();
            Dictionary<string, List<string>> sectionTokens = new Dictionary<string, List<string>>();

            // Extract tokens for each section
            foreach (Match match in sectionMatches)
            {
                if (match.Groups.Count > 2)
                {
                    string sectionName = match.Groups[1].Value.Trim();
                    string sectionContent = match.Groups[2].Value.Trim();

                    // Only headers that are keys of ElasticSearchDAL.medicalSections are kept, and
                    // tokens of repeated headers are added together.
                    if (!string.IsNullOrWhiteSpace(sectionContent) &&
                        ElasticSearchDAL.medicalSections.ContainsKey(sectionName))
                    {
                        var tokens = ExtractSignificantTokens(sectionContent, ElasticSearchDAL.medicalStopWords);
                        if (tokens.Any())
                        {
                            if (!sectionTokens.ContainsKey(sectionName))
                                sectionTokens[sectionName] = new List<string>();
                            sectionTokens[sectionName].AddRange(tokens);
                        }
                    }
                }
            }

            // Build section queries in priority order
            if (sectionTokens.Any())
            {
                // Sections are ordered by their value in medicalSections; lower values come first.
                var sortedSections = sectionTokens
                    .OrderBy(kvp => ElasticSearchDAL.medicalSections.ContainsKey(kvp.Key) ?
                                   ElasticSearchDAL.medicalSections[kvp.Key] : 99);

                foreach (var sectionKvp in sortedSections)
                {
                    var sectionName = sectionKvp.Key;
                    var tokens = sectionKvp.Value;

                    // Both branches join tokens with spaces; the caller decides between AND and OR
                    // by term count.
                    if (tokens.Count <= 5)
                    {
                        var sidebystringterms = string.Join(" ", tokens);
                        queryParts.Add(sidebystringterms);
                    }
                    else
                    {
                        var boolquerystring = string.Join(" ", tokens);
                        queryParts.Add(boolquerystring);
                    }
                }

                // The sections joined by "|", which the caller splits apart again.
                return string.Join("|", queryParts);
            }

            // Fallback: No sections found - extract tokens from entire text
            var fallbackTokens = ExtractSignificantTokens(searchText, ElasticSearchDAL.medicalStopWords);
            // With no tokens at all, string.Empty is returned.
            if (!fallbackTokens.Any()) return string.Empty;

            // Long token lists keep only the longer tokens
            if (fallbackTokens.Count > 10)
            {
                // More than ten tokens keep only those of four or more letters, at most 15.
                var limitedTokens = fallbackTokens.Where(t => t.Length >= 4).Take(15).ToList();
                return string.Join(" ", limitedTokens);
            }

            return string.Join(" ", fallbackTokens);
        }
        /// <summary>
        /// Lower-cases, replaces every character that is not a word character, space or hyphen with
        /// a space, then keeps distinct tokens of three or more characters that are not stop words
        /// and not pure digits.
        /// </summary>
        private List<string> ExtractSignificantTokens(string text, HashSet<string> stopWords)
        {
            if (string.IsNullOrWhiteSpace(text)) return new List<string>();

            // Clean and tokenize
            string cleanText = text.ToLower();
            // Example: "Chest-pain, 2 days!" gives "chest-pain" and "days" before stop words are
            // removed; "2" is dropped.
            cleanText = Regex.Replace(cleanText, @"[^\w\s-]", " ");

            // Split and filter tokens
            var allTokens = cleanText.Split(new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                                   .Where(token => token.Length >= 3 &&
                                                  !stopWords.Contains(token) &&
                                                  !Regex.IsMatch(token, @"^\d+$")) // Remove pure numbers
                                   .Distinct()
                                   .ToList();

            return allTokens;
        }
        /// <summary>
        /// Each significant token becomes "field:token~AUTO"; empty or token-less text returns
        /// string.Empty.
        /// </summary>
        protected string ConvertToElasticFuzzyQuery(string searchText, string fieldName = "Report")
        {
            if (string.IsNullOrWhiteSpace(searchText)) return string.Empty;
            var tokens = ExtractSignificantTokens(searchText, ElasticSearchDAL.medicalStopWords);

            if (!tokens.Any()) return string.Empty;

            // Add ~ for fuzzy matching on each significant token
            var fuzzyTokens = tokens.Select(token => $"{fieldName}:{token}~AUTO");
            // Example: "sharp pain" on field Report gives "Report:sharp~AUTO Report:pain~AUTO"
            // when neither word is a stop word.
            return string.Join(" ", fuzzyTokens);
        }
        /// <summary>
        /// Returns the text after the first occurrence, assuming a one-character findString.
        /// Example: ("cteA.f1", ".") gives "f1". Text that starts or ends with it, or lacks it,
        /// comes back unchanged.
        /// </summary>
        public static string RightOf(string original, string findString)
        {
            int n = original.IndexOf(findString);
            if (n > 0 && n + 1 < original.Length)
            {
                return original.Substring(n + 1);
            }
            else
            {
                return original;
            }
        }
        /// <summary>
        /// A vertex of the drill-through join graph: val is a table alias, and neighbors are the
        /// aliases that join onto it.
        /// </summary>
        public class Node
        {
            public string val;
            /// <summary>
            /// start and end hold whole seconds since 1970 when the visit began and ended; nothing
            /// in the ordering depends on them.
            /// </summary>
            public int start;
            public int end;
            public List<Node> neighbors;
            /// <summary>
            /// visited stops repeated visits, so a cycle does not recurse forever.
            /// </summary>
            public bool visited = false;

            public Node(string val)
            {
                this.val = val;
            }
        }
        /// <summary>
        /// Starts a visit from every unvisited node in list order, so unconnected parts of the
        /// graph are covered too.
        /// </summary>
        public static void Dfs(List<Node> nodes, LinkedList<Node> depList)
        {
            foreach (Node u in nodes)
            {
                if (!u.visited)
                {
                    DfsVisit(u, depList);
                }
            }
        }
        /// <summary>
        /// Visits children first, then puts u at the front of the list, so every parent comes
        /// before all the nodes reachable from it.
        /// </summary>
        public static void DfsVisit(Node u, LinkedList<Node> depList)
        {
            u.start = getUnixTimeStamp();
            u.visited = true;
            foreach (var v in u.neighbors)
            {
                if (!v.visited)
                {
                    DfsVisit(v, depList);
                }
            }
            u.end = getUnixTimeStamp();
            depList.AddFirst(u);
        }
        public static int getUnixTimeStamp()
        {
            // Whole seconds since 1970-01-01 UTC, truncated to int.
            return (int)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;
        }
    }
}
