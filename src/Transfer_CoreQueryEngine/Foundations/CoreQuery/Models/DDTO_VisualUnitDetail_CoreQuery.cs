/*
 * Builds the SQL pieces that one axis entry of a visual unit adds to a generated query: the inner
 * CTE column expression, its field alias, display text, join type, temp table name and filter
 * strings. Initialize reads the wrapped definition, branches on the axis type (X, Y and F
 * dimensions, M measures, anything else left empty) and stores results in the public Qry*
 * properties. For filter axes it calls GetFilter, which first normalizes the value (business
 * parameter ids, per-user values, quote doubling). GetFilter then picks one of four filter shapes:
 * include/exclude lists, unknown as IS NULL, templates with [valN] slots, or a plain comparison.
 * Include-all filters nest key subqueries through ie_all_innerprepare, one level per value, and
 * Initialize writes fact table defaults back into the shared metadata before any filter is built.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using ValtaTo.DataTransferObjects;
using ValtaTo.Utilities;
using System.Linq;
using Foundations.CommonPlatform.DataLayer;
using static ValtaTo.Utilities.Helper;

namespace Foundations.CoreQuery
{
    /// <summary>
    /// Holds one axis entry of a visual unit together with the SQL text computed for it; the
    /// database access used by the lookups comes from BaseDAL.
    /// </summary>
    public class DDTO_VisualUnitDetail_CoreQuery :BaseDAL
    {
        /// <summary>
        /// Every method reads this definition, and Initialize also writes SqlFactTableName, its key
        /// and its alias into its MetaData, so anyone holding the same object sees those defaults
        /// afterwards.
        /// </summary>
        public ValtaTo.DataTransferObjects.DDTO_VisualUnitDetail vudetaildef;

        /// <summary>
        /// Only keeps the definition; every Qry* property stays null until Initialize runs.
        /// </summary>
        public DDTO_VisualUnitDetail_CoreQuery(DDTO_VisualUnitDetail invudef)
        {
            vudetaildef = invudef;
        }

        /// <summary>
        /// Bin case template exactly as stored on the bin, with no placeholders filled; empty
        /// unless the entry has a bin with a positive Id.
        /// </summary>
        public string QrySqlCaseStmt { get; set; }
        /// <summary>
        /// Set only for non-measure axes whose metadata carries a SqlFilter, and otherwise left
        /// null.
        /// </summary>
        public string QrySqlFilterCaseStmt { get; set; }
        /// <summary>
        /// Name of the inner temp table, for example "window_tmp_sales" when AggregationType is
        /// "window" and the fact group is "sales", else "inner__tmp_sales".
        /// </summary>
        public string QryInnerTmpName { get; set; }
        /// <summary>
        /// Select expression for the inner CTE with alias, column and per-user placeholders already
        /// substituted.
        /// </summary>
        public string QryInnerCTEColName { get; set; }
        public string QryInnerCTEFieldName { get; set; }
        /// <summary>
        /// Either "inner" or "left", taken from whether the fact column is non-nullable.
        /// </summary>
        public string QryInnerCTEJoinType { get; set; }
        public string QryDisplayText { get; set; }
        /// <summary>
        /// WHERE text built up by concatenation; it starts as null, which string concatenation
        /// treats as empty, so the first append yields just the appended text.
        /// </summary>
        public string QrySqlFilter { get; set; }
        /// <summary>
        /// Set only for numeric filter axes: the column expression followed by the value text
        /// GetFilter returns through its rhs parameter.
        /// </summary>
        public string QrySqlFilter_havingclause { get; set; }
        /// <summary>
        /// Read by GetFilter; the value 1 makes brace-wrapped digits in a filter value count as
        /// business parameter ids, so it must be set before GetFilter runs.
        /// </summary>
        public int InputFilterType { get; set; }

        #region public void InitializeComputedMeasures(List<DDTO_VisualUnitDetail_CoreQuery> lstOrganizeBy)
        public void InitializeComputedMeasures(List<DDTO_VisualUnitDetail_CoreQuery> lstOrganizeBy)
        {

        }
        #endregion public void InitializeComputedMeasures(List<DDTO_VisualUnitDetail_CoreQuery> lstOrganizeBy)

        #region public void Initialize()
        /// <summary>
        /// Fills the Qry* properties from the definition; lstOrganizeBy is only read, to find the
        /// first measure for the __WTMEASURENAME__ token, and vu_def_forcontext plus
        /// isEnabledTimeZone are passed on to GetFilter.
        /// </summary>
        public void Initialize(ref List<DDTO_VisualUnitDetail_CoreQuery> lstOrganizeBy, DDTO_VisualUnit_CoreQuery vu_def_forcontext, bool isEnabledTimeZone)
        {
            // These stay empty for axis types not handled below ("C" or unknown), so such entries
            // end with an empty column and display text.
            string qryInnerCTEColName = "";
            string axisDetail_SqlCaseStmt = "";
            string axisDetail_OuterDisplayText = "";
            // Suffix shared by every branch: FieldKey 42 on a measure gives "_42_m", on any other
            // axis "_42_d"; the branches then prefix it.
            string axisDetail_InnerFieldName = "_" + vudetaildef.MetaData.FieldKey.ToString() + (vudetaildef.AxisType == "M" ? "_m" : "_d");
            switch (vudetaildef.AxisType)
            {
                case "X":
                case "Y":
                case "F":
                    // A bin with a positive Id supplies its own CASE expression, so the column
                    // expression comes from the bin template instead of the raw column.
                    if (vudetaildef.MetaDataBin != null && vudetaildef.MetaDataBin.Id > 0)
                    {
                        axisDetail_SqlCaseStmt = vudetaildef.MetaDataBin.BinCaseFilter;
                        // Only the local copy gets the column name; QrySqlCaseStmt later receives
                        // the unfilled template.
                        qryInnerCTEColName = axisDetail_SqlCaseStmt.Replace("[ColumnName1]", vudetaildef.MetaData.SqlColumnName1);

                        // With SqlFieldName "Order Date", bin Id 3 and suffix "_42_d" this gives
                        // "Order Datebin3_42_d", and the next line turns it into
                        // "OrderDatebin3_42_d".
                        axisDetail_InnerFieldName = vudetaildef.MetaData.SqlFieldName + "bin" + vudetaildef.MetaDataBin.Id.ToString() + axisDetail_InnerFieldName;
                        // Spaces are removed and each hyphen becomes a double underscore so the
                        // alias is a single identifier, e.g. "a-b" becomes "a__b".
                        axisDetail_InnerFieldName = axisDetail_InnerFieldName.Replace("[FieldName]", vudetaildef.MetaData.SqlFieldName).Replace(" ", "").Replace("-", "__");

                        // Display text is the field name plus the bin's own label, with
                        // [FieldName] inside that label replaced by the field name.
                        axisDetail_OuterDisplayText = vudetaildef.MetaData.FieldName + " " + (vudetaildef.MetaDataBin == null ? "" : vudetaildef.MetaDataBin.BinFieldName.Replace("[FieldName]", vudetaildef.MetaData.FieldName));
                    }
                    else
                    {
                        // Unbinned columns (or bins with Id zero or below) stay qualified with the
                        // [AliasName1] placeholder, which is filled at the end of Initialize.
                        qryInnerCTEColName = "[AliasName1]." + vudetaildef.MetaData.SqlColumnName1;

                        // A non-positive bin Id still enters the alias: Id -2 gives "bin-2", which
                        // the next line turns into "bin__2".
                        axisDetail_InnerFieldName = vudetaildef.MetaData.SqlFieldName + (vudetaildef.MetaDataBin != null ? "bin" + vudetaildef.MetaDataBin.Id.ToString() : "") + axisDetail_InnerFieldName;
                        axisDetail_InnerFieldName = axisDetail_InnerFieldName.Replace(" ", "").Replace("-", "__");

                        // A negative bin Id puts the bin's name in front of the field name in the
                        // display text.
                        if (vudetaildef.MetaDataBin != null && vudetaildef.MetaDataBin.Id < 0)
                        {
                            axisDetail_OuterDisplayText = vudetaildef.MetaDataBin.Name + " " + vudetaildef.MetaData.FieldName;
                        }
                        else
                        {
                            // DrillThruDefault "X" shows the raw SQL column name instead of the
                            // field's display name.
                            if (vudetaildef.MetaData.DrillThruDefault == "X")
                            {
                                axisDetail_OuterDisplayText = vudetaildef.MetaData.SqlColumnName1;
                            }
                            else
                                axisDetail_OuterDisplayText = vudetaildef.MetaData.FieldName;
                        }
                        // Entries whose fact group is named elastic select the bare column with
                        // the display text as a quoted alias, e.g. amt as  "Amount", replacing the
                        // alias-qualified form set above.
                        if (IsElasticMetadata(vudetaildef))
                        {
                            string key = string.Format("{0} as  \"{1}\"", vudetaildef.MetaData.SqlColumnName1, axisDetail_OuterDisplayText);
                            qryInnerCTEColName = vudetaildef.MetaData.SqlColumnName1;
                            if (!string.IsNullOrEmpty(key)) qryInnerCTEColName = key;
                        }
                    }
                    break;
                case "M":
                    // "Amount" plus "_42_m" gives "Amount_42_m"; when an aggregate exists it is
                    // prefixed again below.
                    axisDetail_InnerFieldName = vudetaildef.MetaData.SqlFieldName + axisDetail_InnerFieldName;
                    axisDetail_InnerFieldName = axisDetail_InnerFieldName.Replace(" ", "").Replace("-", "__");
                    // A measure-level SqlFilter turns the aggregate into a conditional one, so
                    // rows outside the filter contribute NULL rather than being dropped from the
                    // whole query.
                    var filter_sql = vudetaildef.MetaData.SqlFilter;

                    if (IsElasticMetadata(vudetaildef))
                    { 
                        // The aggregate name is parsed into the enum and mapped to a function text
                        // for the elastic query, which then gets the display text as its quoted
                        // alias.
                        var agg_function = ElasticSearchDAL.ComputeElasticFunction(ValtaTo.Utilities.Helper.EnumParse<Helper.HLAggregateFunction>(vudetaildef.MetaDataAggregate.AggregateFunction));
                        // AggregateFunction "Sum" on field "Amount" gives "Sum Amount"; a null
                        // function leaves only the field name.
                        axisDetail_OuterDisplayText = (vudetaildef.MetaDataAggregate.AggregateFunction == null ? "" : vudetaildef.MetaDataAggregate.AggregateFunction + " ") + vudetaildef.MetaData.FieldName;
                        string key = string.Format("{0} as  \"{1}\"", agg_function, axisDetail_OuterDisplayText);
                        if (!string.IsNullOrEmpty(key)) qryInnerCTEColName = key;
                    }
                    else
                    if (vudetaildef.MetaDataAggregate != null)
                    {
                        // With function "SUM", alias "f", column "amt", no distinct text and
                        // filter "f.x=1" this yields "SUM( case when (f.x=1) then f.amt else NULL
                        // end )"; a distinct text is inserted right after the opening parenthesis.
                        if (!String.IsNullOrEmpty(filter_sql))
                            qryInnerCTEColName = string.Format("{0}({4} case when ({3}) then {1}.{2} else NULL end )", vudetaildef.MetaDataAggregate.SqlAggregateFunction, vudetaildef.MetaData.SqlAliasName1, vudetaildef.MetaData.SqlColumnName1, filter_sql, vudetaildef.MetaData.SqlColumnName1_distinct);
                        else
                        {
                            // Window aggregates and templates that carry __MEASURENAME__ are full
                            // expressions, so the column is spliced into the template rather than
                            // wrapped by a function call.
                            if (String.Equals(vudetaildef.MetaDataAggregate.AggregationType, "window", StringComparison.OrdinalIgnoreCase) || (vudetaildef.MetaDataAggregate.SqlAggregateFunction != null && vudetaildef.MetaDataAggregate.SqlAggregateFunction.IndexOf("__MEASURENAME__") > 0))
                            {
                                // if its a window function, replace measure name with metadata expression
                                qryInnerCTEColName = vudetaildef.MetaDataAggregate.SqlAggregateFunction.Replace("__MEASURENAME__", vudetaildef.MetaData.SqlColumnName1);
                                // __WTMEASURENAME__ takes the column of the first measure in
                                // lstOrganizeBy, which can be this same entry if it comes first;
                                // with no measure in the list the token stays in place.
                                if (qryInnerCTEColName.IndexOf("__WTMEASURENAME__") > 0)
                                {
                                    foreach (var nextMeasures in lstOrganizeBy)
                                        if (nextMeasures.vudetaildef.AxisType == "M")
                                        {
                                            qryInnerCTEColName = qryInnerCTEColName.Replace("__WTMEASURENAME__", nextMeasures.vudetaildef.MetaData.SqlColumnName1);
                                            break;
                                        }
                                }
                            }
                            else
                            {
                                // A plain column name is qualified with the alias, e.g. "SUM(
                                // f.amt )"; a column that already contains a parenthesis is
                                // treated as an expression and only its [AliasName1] placeholder
                                // is filled, e.g. "ISNULL([AliasName1].amt,0)" becomes "SUM(
                                // ISNULL(f.amt,0) )".
                                if (!vudetaildef.MetaData.SqlColumnName1.ToLowerInvariant().Contains("("))
                                    qryInnerCTEColName = string.Format("{0}( {3} {1}.{2} )", vudetaildef.MetaDataAggregate.SqlAggregateFunction, vudetaildef.MetaData.SqlAliasName1, vudetaildef.MetaData.SqlColumnName1, vudetaildef.MetaData.SqlColumnName1_distinct);
                                else
                                    qryInnerCTEColName = string.Format("{0}( {3} {1}{2} )", vudetaildef.MetaDataAggregate.SqlAggregateFunction, "", vudetaildef.MetaData.SqlColumnName1, vudetaildef.MetaData.SqlColumnName1_distinct).Replace("[AliasName1]", vudetaildef.MetaData.SqlAliasName1);
                            }
                        }
                        // Continuing the example, "Sum" with "Amount" and "Amount_42_m" gives
                        // "Sum_AmountAmount_42_m" before spaces and hyphens are cleaned.
                        axisDetail_InnerFieldName = string.Format("{0}_{1}", vudetaildef.MetaDataAggregate.AggregateFunction, vudetaildef.MetaData.SqlFieldName + axisDetail_InnerFieldName);
                        axisDetail_InnerFieldName = axisDetail_InnerFieldName.Replace(" ", "").Replace("-", "__");
                        // Measures that stand for a business parameter or a single value report
                        // get a display text suffixed with that id, e.g. field "Rate" with
                        // parameter 7 gives "Rate_7".
                        switch (vudetaildef.AxisSubType )
                        {
                            case AxisSubType.BusinessParameter:
                                axisDetail_OuterDisplayText = string.Format("{0}_{1}", vudetaildef.MetaData.FieldName, vudetaildef.BusinessParameterId);
                                break;
                            case AxisSubType.SingleValueReport:
                                axisDetail_OuterDisplayText = string.Format("{0}_{1}", vudetaildef.SVUName.Name, vudetaildef.SingleValueReportId);
                                break;
                            default:
                                axisDetail_OuterDisplayText = (vudetaildef.MetaDataAggregate.AggregateFunction == null ? "" : vudetaildef.MetaDataAggregate.AggregateFunction + " ") + vudetaildef.MetaData.FieldName;
                                break;
                        }
                    }
                    break;
                case "C":
                default:
                    break;
            }
            // Metadata with no explicit fact table falls back to its first table, key and alias;
            // GetFilter later reads the fact table name and alias from here, so this has to happen
            // before the filter calls below.
            if (String.IsNullOrEmpty(vudetaildef.MetaData.SqlFactTableName))
            {
                vudetaildef.MetaData.SqlFactTableName = vudetaildef.MetaData.SqlTableName1;
                vudetaildef.MetaData.SqlFactTableName_PK = vudetaildef.MetaData.SqlTableName1_PK;
                vudetaildef.MetaData.SqlFactTableAliasName = vudetaildef.MetaData.SqlAliasName1;
            }
            if (!String.IsNullOrEmpty(vudetaildef.MetaDataAggregate?.AggregationType)) QryInnerTmpName = vudetaildef.MetaDataAggregate.AggregationType + "_tmp_" + vudetaildef.MetaData.SqlFactGroupName;
            else QryInnerTmpName = "inner__tmp_" + vudetaildef.MetaData.SqlFactGroupName;
            // A left join keeps rows whose fact column can be missing; non-nullable columns can
            // use an inner join.
            QryInnerCTEJoinType = vudetaildef.MetaData.IsFactColNonNullable ? "inner" : "left";

            QrySqlCaseStmt = axisDetail_SqlCaseStmt;
            // Both [AliasName] and [AliasName1] map to the same alias, and likewise both column
            // tokens below map to the same column.
            QryInnerCTEColName = qryInnerCTEColName.Replace("[AliasName]", vudetaildef.MetaData.SqlAliasName1).Replace("[AliasName1]", vudetaildef.MetaData.SqlAliasName1);
            QryInnerCTEColName = QryInnerCTEColName.Replace("[ColumnName]", vudetaildef.MetaData.SqlColumnName1).Replace("[ColumnName1]", vudetaildef.MetaData.SqlColumnName1);
            // replace personalized filter based on user settings
            if (QryInnerCTEColName.Contains("[asPerUserSetting]"))
            {
                // A per-user placeholder cannot be filled without at least one mapped attribute,
                // so the query stops here with a message for the user.
                if (this.vudetaildef.MetaDataUserAttribute == null || this.vudetaildef.MetaDataUserAttribute.Count == 0)
                {
                    throw new InvalidOperationException("Your user account needs a mapping for '" + this.vudetaildef.MetaData.FieldName + "' that is missing, please contact your administrator or informatics support team.");
                }
                // Attribute values A and B become 'A','B', ready for an IN list.
                var personalizedFilter = string.Join(",", this.vudetaildef.MetaDataUserAttribute.Select(x => "'" + x.FilterValue + "'"));
                QryInnerCTEColName = QryInnerCTEColName.Replace("[asPerUserSetting]", personalizedFilter);
            }
            QryInnerCTEFieldName = axisDetail_InnerFieldName;
            QryDisplayText = axisDetail_OuterDisplayText;
            // A non-measure column with a metadata filter is wrapped so out-of-filter rows give
            // NULL: column f.c with filter f.x=1 becomes "(case when f.x=1 then f.c else NULL
            // end)", the empty first format slot leaving only the parenthesis.
            if (vudetaildef.AxisType != "M" && !String.IsNullOrEmpty(vudetaildef.MetaData.SqlFilter))
            {
                QrySqlFilterCaseStmt = vudetaildef.MetaData.SqlFilter;
                QryInnerCTEColName = string.Format("{0}(case when {1} then {2} else NULL end)", "", QrySqlFilterCaseStmt, QryInnerCTEColName);
            }
            // X, Y and M axes carry their field filter into the WHERE text; F axes build theirs
            // below and overwrite this value.
            if ((vudetaildef.AxisType == "X" || vudetaildef.AxisType == "Y") || vudetaildef.AxisType == "M")
            {
                //// for X & Y fieldfilter is needed hence the condition,
                QrySqlFilter += (!String.IsNullOrEmpty(vudetaildef.MetaData.SqlFilter) ? vudetaildef.MetaData.SqlFilter : "");
            }

            // For numeric filter axes only the value text from GetFilter is used here, appended
            // after the column expression to form a HAVING condition; the returned statement is
            // discarded and GetFilter runs again below for the WHERE text.
            if (vudetaildef.AxisType == "F" && vudetaildef.MetaData.DataType == HLDataType.Numeric)
            {
                string havingClause = "";
                string filter_lhs = string.Empty;
                string sqlIntersectStmt = string.Empty;
                // Copied before the call because GetFilter reads InputFilterType to decide whether
                // braces hold business parameter ids.
                InputFilterType = vudetaildef.InputFilterType;
                GetFilter(vudetaildef.FilterValue, ref filter_lhs, ref havingClause, vu_def_forcontext, ref sqlIntersectStmt, isEnabledTimeZone);
                QrySqlFilter_havingclause = QryInnerCTEColName + " " + filter_lhs;


            }

            if (vudetaildef.AxisType == "F")
            {
                string havingClause = "";
                string sqlIntersectStmt = string.Empty;
                string filter_rhs = string.Empty;
                InputFilterType = vudetaildef.InputFilterType;
                // Replaces anything gathered earlier with the filter built from the entry's value;
                // the metadata filter is then ANDed onto it.
                QrySqlFilter = GetFilter(vudetaildef.FilterValue, ref filter_rhs, ref havingClause, vu_def_forcontext, ref sqlIntersectStmt, isEnabledTimeZone);
                QrySqlFilter += (!String.IsNullOrEmpty(vudetaildef.MetaData.SqlFilter) ? " AND " + vudetaildef.MetaData.SqlFilter : "");
                // Only filled when an attribute list exists; an empty list turns the placeholder
                // into an empty string.
                if (QrySqlFilter.Contains("[asPerUserSetting]") && this.vudetaildef.MetaDataUserAttribute != null)
                {
                    var personalizedFilter = string.Join(",", this.vudetaildef.MetaDataUserAttribute.Select(x => "'" + x.FilterValue + "'"));
                    QrySqlFilter = QrySqlFilter.Replace("[asPerUserSetting]", personalizedFilter);
                }
            }
            // The fact filter joins with " AND " when a filter already exists and with a leading
            // space otherwise; it applies to every axis type.
            QrySqlFilter += (!String.IsNullOrEmpty(vudetaildef.MetaData.FactFilter) ? (String.IsNullOrEmpty(QrySqlFilter) ? " " + vudetaildef.MetaData.FactFilter : " AND " + vudetaildef.MetaData.FactFilter) : "");

        }
        #endregion public void Initialize()

        #region public static bool IsElasticMetadata(DDTO_VisualUnitDetail metadata)
        public static bool IsElasticMetadata(DDTO_VisualUnitDetail metadata)
        {
            // Compares the fact group name in lower case to "elastic", so "Elastic" also matches;
            // a null definition counts as not elastic.
            if (metadata == null || !metadata.MetaData.SqlFactGroupName.ToLower().Equals("elastic")) return false;
            return true;
        }
        #endregion public static bool IsElasticMetadata(DDTO_VisualUnitDetail metadata)

        #region public string GetFilter(string filterValue, ref string filter_rhs, ref string sqlIntersectStmt, ref string cte2ndhavinglause, DDTO_VisualUnitDetail ddtVUDetail = null)
        // function returns sql filter string, and modifies filter_rhs
        public string GetFilter(string filterValue, ref string filter_rhs, ref string sqlIntersectStmt, DDTO_VisualUnit_CoreQuery vu_def_forcontext, ref string cte2ndhavingclause, bool isEnabledTimeZone)
        {
            // Null or empty values return unchanged; otherwise the call forwards as a
            // non-drill-through filter with an empty alias, so the metadata alias is used, and the
            // key-based newfilter result is dropped.
            if (string.IsNullOrEmpty(filterValue)) return filterValue;
            string newfilter = string.Empty;
            return GetFilter(filterValue, ref filter_rhs, false, "", ref sqlIntersectStmt,ref newfilter, vu_def_forcontext, ref cte2ndhavingclause, null, isEnabledTimeZone);
        }
        #endregion

        #region public string GetFilter(string filterValue, ref string filter_rhs, bool isDrillThru, string drillThruAliasName, ref string sqlIntersectStmt, ref string cte2ndhavingclause, DDTO_VisualUnitDetail ddtVUDetail = null)
        // function returns sql filter string, and modifies filter_rhs
        public string GetFilter(string filterValue, ref string filter_rhs, bool isDrillThru, string drillThruAliasName, ref string sqlIntersectStmt,ref string newfilter, DDTO_VisualUnit_CoreQuery vu_def_forcontext, ref string cte2ndhavinglause, DDTO_VisualUnitDetail ddtVUDetail = null, bool isEnabledTimeZone = false)
        {
            // Returns the filter with placeholders filled; filter_rhs receives the final value
            // text, sqlIntersectStmt and cte2ndhavinglause receive the statement with the column
            // reference rewritten to CTEColName, and newfilter a key-based filter for include-all
            // or drill-through cases. filterValue must not be null here, since Trim runs first.
            filterValue = filterValue.Trim();
            string filter_format;
            string aliasName;

            // Each brace-wrapped number such as {12} names a business parameter; its value is
            // loaded and written over the token before any other parsing.
            if (InputFilterType == 1)
            {
                Regex r = new Regex("{\\d+}");
                MatchCollection m = r.Matches(filterValue);
                if (m.Count > 0)
                {
                    foreach (var s in m)
                    {
                        // removing braces...
                        string bpid = s.ToString().Replace("{", "").Replace("}", "");
                        var bparam = GetBusinessParamaterFilterValue(bpid);
                        if (bparam != null)
                        {
                            // A parameter whose ValidUntil date is before today's local date stops
                            // the query; the message and the visual unit id travel in the
                            // exception's Data entries.
                            if (bparam.ValidUntil.HasValue && (bparam.ValidUntil.HasValue && bparam.ValidUntil.Value.Date < DateTime.Now.Date))
                            {
                                var ex = new Exception();
                                ex.Data.Add("FilterError", string.Format("Sorry, displaying data failed.Business parameter({0} : [{1}]) has expired.", bparam.Name, bparam.Guid));
                                ex.Data.Add("VUId", vu_def_forcontext.Id);
                                throw ex;
                            }
                            // Matches were collected from the value before this call, so every
                            // token is still visited even as earlier ones are replaced.
                            GetBPComptedValue(ref filterValue, bparam);
                        }
                        else
                        {
                            // throw error
                            var ex = new Exception();
                            ex.Data.Add("FilterError", string.Format("Sorry, report failed.Business parameter Id: {0} not found.", bpid));
                            ex.Data.Add("VUId", vu_def_forcontext.Id);
                            throw ex;
                        }
                    }
                }
            }

            // Comparison operator used for the plain comparison case.
            string matchOperator = "=";
            HLDataType dataType = HLDataType.String;

            // Personalized markers become the user's attribute values joined by "__", the same
            // separator the include/exclude parsing below splits on; values A and B give "A__B".
            if (filterValue.Contains("- personalized via user setting -") || filterValue.Contains("-k36a963-"))
            {
                if (this.vudetaildef.MetaDataUserAttribute == null || this.vudetaildef.MetaDataUserAttribute.Count == 0)
                {
                    throw new InvalidOperationException("Your user account needs a mapping for '" + this.vudetaildef.MetaData.FieldName + "' that is missing, please contact your administrator or informatics support team.");
                }
                string personalizedFilter = string.Join("__", this.vudetaildef.MetaDataUserAttribute.Select(x => x.FilterValue));
                filterValue = filterValue.Replace("- personalized via user setting -", personalizedFilter);
                filterValue = filterValue.Replace("-k36a963-", personalizedFilter);
            }
            // Single quotes are doubled so the value can sit inside a SQL string literal, e.g.
            // it's becomes it''s.
            if (filterValue.Contains("'"))
            {
                filterValue = filterValue.Replace("'", "''");
            }

            // Optional function text wrapped around the column in template filters, e.g. a date
            // function applied before comparing.
            string filter_lhs = vudetaildef.MetaData.SqlColumnFunctionText;
            if (isDrillThru)
            {
                aliasName = drillThruAliasName;
            }
            else
            {
                // Outside drill-through an empty alias argument falls back to the metadata's first
                // alias, which is what the short overload relies on.
                aliasName = drillThruAliasName == "" ? vudetaildef.MetaData.SqlAliasName1 : drillThruAliasName;
            }

            dataType = vudetaildef.MetaData.DataType;
            // Template for the filter, possibly with [valN] slots and brace-wrapped optional
            // segments; empty when the metadata has none.
            filter_format = vudetaildef.MetaDataValue == null || vudetaildef.MetaDataValue.SqlFilter == null ? "" : vudetaildef.MetaDataValue.SqlFilter;
            if (IsElasticMetadata(vudetaildef)) 
            {
                // Elastic text columns get a QUERY template, negated when the value mentions "not
                // contain"; other elastic columns just drop the alias qualifier from their
                // template.
                filter_format = vudetaildef.MetaData.DataType == HLDataType.Text ? filterValue.Contains("not contain") ? " QUERY('NOT [ColumnName1]:\"[val1]\"') " : " QUERY('[ColumnName1]:\"[val1]\"') " : filter_format.Replace("[AliasName1].[[ColumnName1]]", "[ColumnName1]");
            }
            bool isBinDataType = false;
            // Any non-zero bin Id switches to the bin's data type and to a filter built from the
            // bin instead of the column template.
            if (vudetaildef.MetaDataBin != null && vudetaildef.MetaDataBin.Id != 0)
            {
                dataType = vudetaildef.MetaDataBin.DataType;
                isBinDataType = true;
            }
            bool isStringDataType;
            // Text-like data types, or a bin stored as varchar, are compared as quoted strings;
            // everything else as numbers.
            if (dataType == HLDataType.Text || dataType == HLDataType.UserDefined || dataType == HLDataType.Meta || dataType == HLDataType.TableName
                || vudetaildef.MetaDataBin?.SqlDataType == SqlDataType.Varchar)
            {
                isStringDataType = true;
            }
            else
            {
                isStringDataType = false;
            }
            if (isBinDataType)
            {
                // When the bin gives no filter but has its own column, an equality template is
                // built, with an N prefix for the Unicode literal when the bin's type is decimal
                // but compared as a string.
                filter_format = vudetaildef.MetaDataBin.GetSqlFilterForBin(filterValue);

                if (string.IsNullOrEmpty(filter_format) && !string.IsNullOrEmpty(vudetaildef.MetaDataBin.SqlColumnName))
                {
                    if (isStringDataType)
                    {
                        if (vudetaildef.MetaDataBin.DataType == HLDataType.Decimal)
                        {
                            filter_format = string.Format("{0} = N'[val1]'", vudetaildef.MetaDataBin.SqlColumnName);
                        }
                        else
                        {
                            filter_format = string.Format("{0} = '[val1]'", vudetaildef.MetaDataBin.SqlColumnName);
                        } 
                    }
                    else
                    {
                        filter_format = string.Format("{0} = [val1]", vudetaildef.MetaDataBin.SqlColumnName);
                    }

                    // Wrapping the value in brackets lets the template branch pick it up as
                    // [val1]: "5" becomes "[5]", and "col = [val1]" then becomes "col = 5".
                    filterValue = "[" + filterValue + "]";
                }
            }

            string sqlFilterStatement = "";
            string sqlDisplayPairs = "";
            string sqlIncludesPairs = filterValue.ToUpper();


            // An [INCLUDE] or [EXCLUDE] marker, or any "__" separator, selects the list form of
            // filter.
            bool isIncludeOrExclude = sqlIncludesPairs.Contains("[INCLUDE]") || sqlIncludesPairs.Contains("[EXCLUDE]") || filterValue.ToLower().Contains("__".ToLower());
            bool exclude = false;
            bool includeAll = false;
            List<string> _balanceFilterList = new List<string>();
            string[] filList = null;

            if (isIncludeOrExclude)
            {
                if (filterValue.Contains('['))
                {
                    // "[INCLUDE] [ALL] [a__b]" splits into the marker, the mode and the bracketed
                    // list; a value with no bracket, such as "a__b", keeps an empty list and is
                    // read as an individual include list.
                    _balanceFilterList = BuildIncludeExclude(filterValue);
                }
                if (_balanceFilterList.Count() > 2)
                {
                    string inOrNot = _balanceFilterList[0].ToUpper();
                    string allorindividual = _balanceFilterList[1].ToUpper();

                    filList = _balanceFilterList[2].Split(new string[] { "__" }, StringSplitOptions.None);

                    if (string.Equals(inOrNot.Replace("[", "").Replace("]", ""), "EXCLUDE", StringComparison.OrdinalIgnoreCase))
                    {
                        exclude = true;
                    }
                    if (string.Equals(allorindividual.Replace("[", "").Replace("]", ""), "ALL", StringComparison.OrdinalIgnoreCase))
                    {
                        includeAll = true;
                    }
                    // The outer brackets of the list part are stripped, so "[a__b]" becomes
                    // "a__b".
                    filterValue = _balanceFilterList[2].Substring(1, _balanceFilterList[2].Length - 2);
                }

                if (isDrillThru && string.Equals(matchOperator,"like",StringComparison.OrdinalIgnoreCase) && filList != null && includeAll)
                {
                    foreach (var fil in filList)
                    {
                        var tSqlfilter = sqlFilterStatement;
                        var sqlFilterOperator = string.IsNullOrEmpty(sqlFilterStatement) ? "" : " OR ";
                        string filterOperator = "{2}[{0}] {3} like '%{1}%'";
                        sqlFilterStatement = tSqlfilter + sqlFilterOperator + string.Format(filterOperator, 
                            vudetaildef.MetaData.SqlColumnName1, fil, (aliasName != "" ? aliasName + "." : ""),
                            (exclude ? "NOT" : ""));
                    }
                    sqlFilterStatement = "(" + sqlFilterStatement + ")";
                }
                else
                {
                    // String lists become quoted IN items, so "a__b" gives 'a','b'; other lists
                    // keep numbers bare and quote the rest, so "1__x" gives 1,'x'.
                    if (isStringDataType)
                    {
                        filterValue = "'" + filterValue + "'";
                        filterValue = filterValue.Replace("__", "','");
                    }
                    else
                    {
                        filterValue = string.Join(",", filterValue.Split(new string[] { "__" }, StringSplitOptions.None).Select(NumberOrQuoted));
                    }
                    // Individual mode produces one IN test, e.g. f.[col]  IN ('a','b'), or NOT IN
                    // when excluding.
                    if (!includeAll)
                    {
                        string filterOperator = "{2}[{0}] {3} IN ({1})";
                        sqlFilterStatement = string.Format(filterOperator, vudetaildef.MetaData.SqlColumnName1, filterValue, (aliasName != "" ? aliasName + "." : ""), (exclude ? "NOT" : "")) + (sqlDisplayPairs != "" ? " OR " + sqlDisplayPairs : "");
                    }
                    else
                    {
                        // In ALL mode each item not shaped like '%...%' becomes its own LIKE test,
                        // ANDed together and removed from the list, and the rest stay in an IN
                        // test: 'a','%b%' gives f.[col]  IN ('%b%') AND f.[col]  like ('a').
                        filList = filterValue.Split(',');
                        foreach (string fil in filList)
                        {
                            Match match = Regex.Match(fil, @"(\'%.*?%\')");

                            if (!match.Success)
                            {
                                if (sqlDisplayPairs != "")
                                    sqlDisplayPairs += " AND ";

                                string filterOperator = "{2}[{0}] {3} like ({1})";
                                sqlDisplayPairs += string.Format(filterOperator, vudetaildef.MetaData.SqlColumnName1, fil, (aliasName != "" ? aliasName + "." : ""), (exclude ? "NOT" : ""));
                                filterValue = filterValue.Replace(fil + ",", "");
                                filterValue = filterValue.Replace(fil, "");
                            }
                        }
                        if (filterValue != "")
                        {
                            string filterOperator = "{2}[{0}] {3} IN ({1})";
                            sqlFilterStatement = string.Format(filterOperator, vudetaildef.MetaData.SqlColumnName1, filterValue, (aliasName != "" ? aliasName + "." : ""), (exclude ? "NOT" : "")) + (sqlDisplayPairs != "" ? " AND " + sqlDisplayPairs : "");
                        }
                        else
                            sqlFilterStatement = sqlDisplayPairs;
                    }
                }
            }
            else if (filterValue.ToLower().Contains("(unknown)"))
            {
                // A value containing "(unknown)" anywhere matches rows whose column is NULL, e.g.
                // f.[col] is NULL.
                sqlFilterStatement = String.Format("{1}[{0}] is NULL", vudetaildef.MetaData.SqlColumnName1, (aliasName != "" ? aliasName + "." : ""));
            }
            else if (!string.IsNullOrEmpty(filter_format) && (filterValue.Contains('[') || filter_format.Contains('[')))
            {
                // Brace-wrapped parts of a template are optional segments; a segment whose value
                // comes out empty is removed from the statement below.
                string pattern = @"\{(.*?)\}";
                var valsToReplace = new List<string> { };
                if (IsElasticMetadata(vudetaildef))
                {
                    sqlFilterStatement = filter_format;
                    // An elastic "contain" filter with several comma-separated values strips the
                    // keyword and the outer characters, then ORs one copy of the template per
                    // value, numbering the slots val2, val3 and so on so each value lands in its
                    // own slot.
                    if (filterValue.Contains("contain") && filterValue.Contains(",") && !filterValue.Contains("not contain"))
                    {
                        int i = 1;
                        filterValue = filterValue.Replace("contain", "");
                        filterValue = filterValue.Trim();
                        filterValue = filterValue.Substring(1, filterValue.Length - 2);
                        var strings = filterValue.Split(',');
                        if (strings != null && strings.Count() > 0)
                        {
                            foreach (var s in strings)
                            {
                                if (i != 1) sqlFilterStatement = sqlFilterStatement + " OR " + filter_format.Replace("val1", "val" + i.ToString());
                                _balanceFilterList.Add(s);
                                i++;
                            }
                        }

                    }
                }
                else
                    sqlFilterStatement = filter_lhs == "" ? filter_format : filter_format.Replace("[AliasName1].[[ColumnName1]]", string.Format("{0}([AliasName1].[[ColumnName1]])", filter_lhs));
                // Segments are collected in order, so the n-th brace segment is taken to hold the
                // [valn] slot when its value is empty.
                Match _validator = Regex.Match(sqlFilterStatement, pattern);

                for (; _validator.Success; _validator = _validator.NextMatch())
                {
                    string valToReplace = _validator.Value;
                    valToReplace = valToReplace.Replace("{", "").Replace("}", "");
                    valsToReplace.Add(valToReplace);
                }
                // Values come from the bracket groups of the filter value, e.g. "[10][20]"
                // supplies 10 for [val1] and 20 for [val2].
                if (_balanceFilterList.Count <= 0)
                {
                    Match m = Regex.Match(filterValue, @"\[(.*?)\]");
                    for (; m.Success; m = m.NextMatch())
                    {
                        string s = m.Value;
                        s = s.Replace("[", "").Replace("]", "");
                        _balanceFilterList.Add(s);
                    }
                }
                int j = 0;
                int valNumber = 1;
                string phraseToReplace = string.Format("[val{0}]", valNumber.ToString());
                j = sqlFilterStatement.IndexOf(phraseToReplace);
                // Slots are filled in order, [val1], [val2] and so on, until the next number is
                // absent from the statement; there must be a value for each such slot, since the
                // list is read by slot number.
                while (j != -1)
                {
                    var replacedwithvalue = _balanceFilterList[valNumber - 1];
                    if (string.IsNullOrEmpty(replacedwithvalue))
                    {
                        // An empty value drops its whole optional segment, so that condition
                        // disappears instead of comparing with nothing.
                        sqlFilterStatement = sqlFilterStatement.Replace(valsToReplace[valNumber - 1], "");
                        if (j >= sqlFilterStatement.Length)
                        {
                            break;
                        }
                    }
                    sqlFilterStatement = sqlFilterStatement.Replace(phraseToReplace, replacedwithvalue);
                    valNumber++;
                    phraseToReplace = string.Format("[val{0}]", valNumber.ToString());
                    j = sqlFilterStatement.IndexOf(phraseToReplace);
                }
                // Statements that call a dbo function with the word now get the current time as
                // text in the format yyyy-MM-dd HH:mm:ss; only the whole lower-case word now is
                // replaced.
                if (!string.IsNullOrEmpty(sqlFilterStatement) && sqlFilterStatement.ToLower().Contains("dbo.") && sqlFilterStatement.ToLower().Contains("now"))
                {
                    if (isEnabledTimeZone && !string.IsNullOrEmpty(vu_def_forcontext.user.TimeZone))
                    {
                        DateTime nowValue = DateTime.UtcNow;
                        // The user's zone name gets " Standard Time" appended to form the system
                        // zone id, e.g. "Eastern" becomes "Eastern Standard Time".
                        var timeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(vu_def_forcontext.user.TimeZone + " Standard Time");
                        var localValue = TimeZoneInfo.ConvertTimeFromUtc(nowValue, timeZoneInfo);
                        sqlFilterStatement = Regex.Replace(sqlFilterStatement, @"\bnow\b", localValue.ToString("yyyy-MM-dd HH:mm:ss"));
                    }
                    else
                    {
                        TimeZoneInfo localZone = TimeZoneInfo.Local;
                        var timeNow = DateTime.UtcNow;
                        // Without a user zone the UTC time is converted to the server's local
                        // standard zone.
                        var timenow = Helper.ConvertToTimezone(timeNow, "UTC", localZone.StandardName);
                        sqlFilterStatement = Regex.Replace(sqlFilterStatement, @"\bnow\b", timenow.ToString("yyyy-MM-dd HH:mm:ss"));
                    }
                }
                string temp_res = sqlFilterStatement;
                // The processed form is kept unless it contains "result_", in which case the text
                // from before processing is restored.
                sqlFilterStatement = SQLScalarToCSharpProcessor.GetProcessedFilter(sqlFilterStatement);
                if (sqlFilterStatement.ToLower().Contains("result_"))
                {
                    sqlFilterStatement = temp_res;
                }

                // Leftover segment braces are removed, then a lower-case "and" left at the start
                // or end by removed segments is cut off.
                sqlFilterStatement = sqlFilterStatement.Replace("{", "").Replace("}", "").Trim();
                if (sqlFilterStatement.Trim().StartsWith("and")) sqlFilterStatement = sqlFilterStatement.Substring(3);
                if (sqlFilterStatement.Trim().EndsWith("and")) sqlFilterStatement = sqlFilterStatement.Substring(0, sqlFilterStatement.Length - 3);
            }
            else
            {
                // Plain comparison: a text value is quoted, so abc becomes 'abc'.
                if (isStringDataType)
                {
                    if (isDrillThru)
                    {
                        if (string.Equals(matchOperator, "like", StringComparison.OrdinalIgnoreCase))
                        {
                            filterValue = "'%" + filterValue + "%'";
                            filterValue = filterValue.Replace("[", "[[]");
                        }
                        else if (string.Equals(matchOperator, "in", StringComparison.OrdinalIgnoreCase))
                        {
                            filterValue = "('" + filterValue + "')";
                        }
                        else
                        {
                            filterValue = "'" + filterValue + "'";
                        }
                    }
                    else
                    {
                        filterValue = "'" + filterValue + "'";
                    }
                }
                
                // Decimals are tried in invariant form first, then in the configured culture with
                // currency style; either way the result is written back invariantly, so "1,234.50"
                // becomes "1234.50".
                if (dataType == HLDataType.Decimal && !isBinDataType && matchOperator == "=")
                {
                    decimal decVal;
                    if (decimal.TryParse(filterValue, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out decVal))
                    {
                        filterValue = decVal.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    }
                    else if (decimal.TryParse(filterValue, System.Globalization.NumberStyles.Currency, AppSettingDAL.SafeConfiguredCulture, out decVal))
                    {
                        filterValue = decVal.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    }
                }
                // Non-text values stay bare when they parse as numbers and are quoted otherwise.
                if (!isStringDataType)
                {
                    filterValue = NumberOrQuoted(filterValue);
                }
               
                string fClause = "{0}[{1}] {2} {3}";
                // A decimal column amt with alias f and value 12.5 gives f.[amt] = 12.5.
                sqlFilterStatement = string.Format(fClause, (aliasName != "" ? aliasName + "." : ""), vudetaildef.MetaData.SqlColumnName1, matchOperator, filterValue);
            }
            // filter_rhs receives the value text as it stands after the branch above, which
            // Initialize uses for the HAVING condition.
            filter_rhs = filterValue;
            // Captured before placeholder substitution so that the template's column reference can
            // be rewritten to CTEColName for use against the CTE.
            sqlIntersectStmt = sqlFilterStatement;

            sqlFilterStatement = sqlFilterStatement.Replace("[ColumnName1]", vudetaildef.MetaData.SqlColumnName1);
            sqlFilterStatement = sqlFilterStatement.Replace("[AliasName1]", aliasName);
            sqlIntersectStmt = sqlIntersectStmt.Replace("[AliasName1].[[ColumnName1]]", "CTEColName");
            sqlIntersectStmt = sqlIntersectStmt.Replace("[AliasName1].[ColumnName1]", "CTEColName");

            var aliasKeyname = vudetaildef.MetaData.SqlFactTableJoinKey;

            var facttablename = vudetaildef.MetaData.SqlFactTableName;
            var facttablename_alias = vudetaildef.MetaData.SqlFactTableAliasName;
            if (!string.IsNullOrEmpty(sqlFilterStatement))
            {
                // Include-all needs rows whose fact key matches every listed value, so a nested
                // key subquery replaces the column comparison.
                if (includeAll)
                {
                    if (!string.IsNullOrEmpty(filterValue) && !filterValue.ToLower().Contains("(unknown)"))
                    {
                        var loopcount = 0;
                        string[] fils;
                        fils = filterValue.Split(',');

                        // The fact table must be related to the table of the first measure in the
                        // visual unit; the relation's foreign key is the key whose values are
                        // intersected, and a missing relation stops the query.
                        var tableRelation = MetaDataDAL.GetMetadataTableRelation(vudetaildef.MetaData.SqlFactTableName, vu_def_forcontext.NewQ_MeasureList[0].vudetaildef.MetaData.SqlTableName1);
                        var foreignKeyName = tableRelation == null ? "" : tableRelation.FK_Name;
                        if (string.IsNullOrEmpty(foreignKeyName)) throw new Exception("Internal configuration error, tables unrelated " + vudetaildef.MetaData.SqlFactTableName + " " + vu_def_forcontext.NewQ_MeasureList[0].vudetaildef.MetaData.SqlFactTableName);
                        var aggregationkeyname = foreignKeyName;
                        // With alias f and key cust_id this reads f.cust_id in ( select distinct
                        // loop0.cust_id from facts loop0 where ... ) with one nested level per
                        // value.
                        sqlFilterStatement = facttablename_alias + "." + aggregationkeyname + " in (" + ie_all_innerprepare(aggregationkeyname, loopcount, facttablename, aliasKeyname, fils[loopcount], fils.Count(), exclude, matchOperator, filter_format, ref fils) + " ) ";
                        newfilter = sqlFilterStatement;
                    }
                    else
                        newfilter = "(" + aliasName + "." + vudetaildef.MetaData.SqlFactTableJoinKey + " is " + (exclude ? " NOT " : "") + " null )";
                }
            }

            if (isDrillThru)
            {
                var columnDataType = vudetaildef.MetaData.DataType;
                // Drill-through on Meta or UserDefined columns filters the fact join key by the
                // dimension keys whose values match, rather than by the dimension column itself.
                if (columnDataType == HLDataType.Meta || columnDataType == HLDataType.UserDefined)
                {
                    if (includeAll)
                    {
                        newfilter = sqlFilterStatement;
                    }
                    else
                    {
                        if (filter_format != "")
                        {
                            // Replacing AliasName1 without brackets turns [AliasName1] into the
                            // table name in brackets, so the template can run directly against the
                            // dimension table.
                            filter_format = filter_format.Replace("AliasName1", vudetaildef.MetaData.SqlTableName1).Replace("[ColumnName1]", vudetaildef.MetaData.SqlColumnName1);
                        }
                        if (!filterValue.ToLower().Contains("(unknown)"))
                        {
                            var columnValues = MetaDataDAL.GetDimension_KeySet(vudetaildef.MetaData.DataType, vudetaildef.MetaData.SqlTableName1, vudetaildef.MetaData.SqlTableName1_PK, vudetaildef.MetaData.SqlColumnName1, matchOperator, filterValue, filter_format);
                            // With no matching key the list becomes a subquery that returns no
                            // rows, so the IN test matches nothing.
                            var strIds = columnValues.Count == 0 ? "select null where 1=0" : string.Join(",", columnValues.Select(x => x.ToString()).ToArray());
                            newfilter = "(" + aliasName + "." + vudetaildef.MetaData.SqlFactTableJoinKey + (exclude ? " NOT " : "") + " in (" + strIds + ") )";
                        }
                        else
                            newfilter = "(" + aliasName + "." + vudetaildef.MetaData.SqlFactTableJoinKey + " is " + (exclude ? " NOT " : "") + " null  )";
                    }
                }
                else
                    newfilter = sqlFilterStatement;
            }
            // Receives the same CTEColName form already stored in sqlIntersectStmt.
            cte2ndhavinglause = sqlIntersectStmt;

            // for drilldown reference
            return sqlFilterStatement;
        }
        #endregion

        // a value of a column that is not text: a number as it is, anything else as a quoted sql literal (its quotes are already doubled)
        private static string NumberOrQuoted(string value)
        {
            decimal number;
            // "12.5" and "1e3" stay as they are since the style allows an exponent; "abc" becomes
            // 'abc'.
            return decimal.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out number) ? value : "'" + value + "'";
        }

        /// <summary>
        /// Returns an empty list unless the input holds at least two bracket groups; otherwise the
        /// marker, the mode and the text after them.
        /// </summary>
        private static List<string> BuildIncludeExclude(string input)
        {
            var lst = new List<string>();

            Regex r = new Regex("\\[(.*?)\\]");
            MatchCollection m = r.Matches(input);

            if (m.Count > 1)
            {
                string strFilter = m[0].Value + " " + m[1].Value;
                lst.Add(m[0].Value.Trim());
                lst.Add(m[1].Value.Trim());
                // The remainder is taken from the length of the first two groups plus one
                // separator, so they must start the input and be one space apart: "[INCLUDE] [ALL]
                // [a__b]" leaves "[a__b]".
                strFilter = input.Substring(strFilter.Length + 1, input.Length - (strFilter.Length + 1));
                lst.Add(strFilter.Trim());
            }
            return lst;
        }

        private static DTO_BusinessParameter GetBusinessParamaterFilterValue(string businessParameterId)
        {
            // Only parameters marked Available = 'Y' are found; columns are aliased to the
            // property names the DTO binds to.
            string queryStr = @"SELECT
                            [Id] AS [Id], [Guid] AS [Guid],
                            [Scope] AS [_Scope], 
                            [Name] AS [Name], 
                            [CreatedBy] AS [_CreatedBy], 
                            [CreatedOn] AS [_createdOnDate], 
                            [LastUpdatedOn] AS [_lastUpdatedOnDate], 
                            [Available] AS [Available], 
                            [DataType] AS [_dataTypeString], 
                            [DataTypeLength] AS [DataTypeLength], 
                            [Description] AS [Description], 
                            [ForDepartmentId] AS [ForDepartmentId], 
                            [ForUserId] AS [ForUserId], 
                            [BPValue] AS [BPValue], 
                            [ValidUntil] AS [_validUntilDate], 
                            [IsSecured] AS [IsSecured]
                            FROM BusinessParameters 

							WHERE Available = 'Y'  
							AND Id = @Id ";

            Dictionary<string, object> filterArgs = new Dictionary<string, object>
            {
                { "Id", (ValtaTo.Utilities.Helper.ConvertToInt32(businessParameterId)) }
            };

            // Returns null when no available parameter has the id, which GetFilter reports as not
            // found; the id text is digits only since it came from the brace pattern.
            DTO_BusinessParameter businessParameter = BaseDAL.Query<DTO_BusinessParameter>(queryStr, filterArgs).FirstOrDefault();
            return businessParameter;
           
        }

        private static void GetBPComptedValue(ref string filterValue, DTO_BusinessParameter businessParameter)
        {
            // Stays "0" for date parameters whose value lacks an h:m:s-like pattern.
            string businessParamterValue = "0";

            var hldType = Helper.EnumParse<HLDataType>(businessParameter.DataType);
            switch (hldType)
            {
                case HLDataType.Date: //downcast to numeric temprarily
                    // The three numbers are weighted 86400, 3600 and 60, so "1:2:3" gives 86400 +
                    // 7200 + 180 = 93780.
                    var regEx = System.Text.RegularExpressions.Regex.Match(businessParameter.BPValue, @"(\d{1,2})\:(\d{1,2})\:(\d{1,2})", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    if (regEx.Success)
                    {
                        businessParamterValue = (
                            (Helper.ConvertToInt32(regEx.Groups[1].Value)) * 60 * 60 * 24
                            + (Helper.ConvertToInt32(regEx.Groups[2].Value)) * 60 * 60
                            + (Helper.ConvertToInt32(regEx.Groups[3].Value)) * 60
                            ).ToString();
                    }
                    break;
                default:
                    businessParamterValue = businessParameter.BPValue;
                    break;

            }
            // Replaces every occurrence of this parameter's token, e.g. each {12}, in the filter
            // value.
            filterValue = filterValue.Replace("{" + businessParameter.Id.ToString() + "}", businessParamterValue);
        }

        #region private string ie_all_innerprepare(string aggregationkeyname, int loopcount, string facttablename, string facttablejoinkey, string keyvalue, int numberofitems, bool exclude, string matchOperator, string filterCondition, ref string[] filList)
        /// <summary>
        /// Builds nested SELECT DISTINCT subqueries over the fact table, one alias per level
        /// (loop0, loop1, ...); level 0 keeps every row and applies NOT when excluding, each deeper
        /// level keeps keys of rows whose join key is in the dimension ids for one value. For
        /// values a and b: loop0 where (1=1) and key in ( loop1 where joinkey in ids(a) and key in
        /// ( loop2 where joinkey in ids(b) ) ), so only keys present for every value remain.
        /// </summary>
        private string ie_all_innerprepare(string aggregationkeyname, int loopcount, string facttablename, string facttablejoinkey, string keyvalue, int numberofitems, bool exclude, string matchOperator, string filterCondition, ref string[] filList)
        {
            var loopname = "loop" + loopcount.ToString();
            string str = "";
            List<int> keyValueInt = MetaDataDAL.GetDimension_KeySet(vudetaildef.MetaData.DataType, vudetaildef.MetaData.SqlTableName1, vudetaildef.MetaData.SqlTableName1_PK, vudetaildef.MetaData.SqlColumnName1, matchOperator, keyvalue, filterCondition);
            // No matching dimension id gives a subquery returning no rows, so that level and every
            // level above it match nothing.
            var strIds = keyValueInt.Count == 0 ? "select null where 1=0" : string.Join(",", keyValueInt.ToArray().Select(x => x.ToString()).ToArray());
            if (loopcount < numberofitems)
            {
                str = " select distinct " + loopname + "." + aggregationkeyname
                        + " from " + facttablename + " " + loopname
                        + " where "
                        + ( loopcount == 0 ? " (1=1) " : loopname + "." + facttablejoinkey + " in (" + strIds + ") ")
                        + "  and " + loopname + "." + aggregationkeyname 
                        + (loopcount == 0 && exclude ? " NOT " : "")
                        + " in ( " + ie_all_innerprepare(aggregationkeyname, loopcount + 1, facttablename, facttablejoinkey, filList[loopcount], numberofitems, exclude,  
                        matchOperator, filterCondition, ref filList) + " ) ";
            }
            else
                str = " select distinct " + loopname + "." + aggregationkeyname
                        + " from " + facttablename + " " + loopname
                        + " where " + loopname + "." + facttablejoinkey + " in (" + strIds + ") "; 
            return str;
        }
        #endregion private string ie_all_innerprepare(string aggregationkeyname, int loopcount, string facttablename, string facttablejoinkey, string keyvalue, int numberofitems, bool exclude, string matchOperator, string filterCondition, ref string[] filList)
    }
}
