/*
 * Turns an incoming visual unit and its user context into a core-query form, then prepares its
 * details in a fixed order. The constructor copies the scalar settings and wraps every X-axis,
 * Y-axis, filterable, AND/OR filterable and measure detail one by one. All of these except the
 * AND/OR filterable details are merged into lstOrganizeBy, and the AND/OR ones go into
 * ANDORlstOrganizeBy. Initialize must be called after construction. It requires a fact-table
 * filter, initializes the "M" details before all others, and handles computed details last.
 */
using ValtaTo.Utilities;
using System;
using System.Collections.Generic;

namespace Foundations.CoreQuery
{
    public class DDTO_VisualUnit_CoreQuery
    {
        public int Id { get; set; }
        public ValtaTo.DataTransferObjects.DTO_User user { get; set; }
        public string Name { get; set; }
        public string CustomSQL { get; set; }
        public string CustomDTSQL { get; set; }
        public int PageSize { get; set; }
        public int PageNumber { get; set; }

        public List<DDTO_VisualUnitDetail_CoreQuery> NewQ_MeasureList { get; set; }
        public List<DDTO_VisualUnitDetail_CoreQuery> NewQ_FilterableList { get; set; }
        public List<DDTO_VisualUnitDetail_CoreQuery> NewQ_ANDORFilterableList { get; set; }
        public List<DDTO_VisualUnitDetail_CoreQuery> NewQ_XAxisList { get; set; }
        public List<DDTO_VisualUnitDetail_CoreQuery> NewQ_YAxisList { get; set; }
        /// <summary>
        /// Holds references to the same detail objects as the X-axis, Y-axis, filterable and
        /// measure lists, in that order, so state set on a detail through this list is visible
        /// through its own list too.
        /// </summary>
        public List<DDTO_VisualUnitDetail_CoreQuery> lstOrganizeBy;
        /// <summary>
        /// Holds only the AND/OR filterable details, which are kept out of lstOrganizeBy and
        /// initialized against this list alone.
        /// </summary>
        public List<DDTO_VisualUnitDetail_CoreQuery> ANDORlstOrganizeBy;


        /// <summary>
        /// Each of the five source lists on invu is enumerated without a null check, so a null list
        /// throws here.
        /// </summary>
        public DDTO_VisualUnit_CoreQuery(ValtaTo.DataTransferObjects.DDTO_VisualUnit invu, ValtaTo.DataTransferObjects.DTO_User userContext)
        {
            Id = invu.Id;
            Name = invu.Name;
            CustomSQL = invu.CustomSQL;
            CustomDTSQL = invu.CustomDTSQL;
            PageSize = invu.PageSize;
            PageNumber = invu.PageNumber;
            user = userContext;
            
            NewQ_XAxisList = new List<DDTO_VisualUnitDetail_CoreQuery>();
            foreach (ValtaTo.DataTransferObjects.DDTO_VisualUnitDetail vudetail in invu.XAxisList)
            {
                DDTO_VisualUnitDetail_CoreQuery ddvudetail = new DDTO_VisualUnitDetail_CoreQuery(vudetail);
                NewQ_XAxisList.Add(ddvudetail);
            }
            NewQ_YAxisList = new List<DDTO_VisualUnitDetail_CoreQuery>();
            foreach (ValtaTo.DataTransferObjects.DDTO_VisualUnitDetail vudetail in invu.YAxisList)
            {
                DDTO_VisualUnitDetail_CoreQuery ddvudetail = new DDTO_VisualUnitDetail_CoreQuery(vudetail);
                NewQ_YAxisList.Add(ddvudetail);
            }
            NewQ_FilterableList = new List<DDTO_VisualUnitDetail_CoreQuery>();
            foreach (ValtaTo.DataTransferObjects.DDTO_VisualUnitDetail vudetail in invu.FilterableList)
            {
                DDTO_VisualUnitDetail_CoreQuery ddvudetail = new DDTO_VisualUnitDetail_CoreQuery(vudetail);
                NewQ_FilterableList.Add(ddvudetail);
            }
            NewQ_ANDORFilterableList = new List<DDTO_VisualUnitDetail_CoreQuery>();
            foreach (ValtaTo.DataTransferObjects.DDTO_VisualUnitDetail vudetail in invu.__ANDORFilterableList)
            {
                DDTO_VisualUnitDetail_CoreQuery ddvudetail = new DDTO_VisualUnitDetail_CoreQuery(vudetail);
                NewQ_ANDORFilterableList.Add(ddvudetail);
            }
            NewQ_MeasureList = new List<DDTO_VisualUnitDetail_CoreQuery>();
            foreach (ValtaTo.DataTransferObjects.DDTO_VisualUnitDetail vudetail in invu.MeasureList)
            {
                DDTO_VisualUnitDetail_CoreQuery ddvudetail = new DDTO_VisualUnitDetail_CoreQuery(vudetail);
                NewQ_MeasureList.Add(ddvudetail);
            }
            
            // Built only after every wrapped list exists, because AddRange on an unassigned list
            // would throw.
            lstOrganizeBy = new List<DDTO_VisualUnitDetail_CoreQuery>();
            lstOrganizeBy.AddRange(NewQ_XAxisList);
            lstOrganizeBy.AddRange(NewQ_YAxisList);
            lstOrganizeBy.AddRange(NewQ_FilterableList);
            lstOrganizeBy.AddRange(NewQ_MeasureList);
            ANDORlstOrganizeBy = new List<DDTO_VisualUnitDetail_CoreQuery>();
            ANDORlstOrganizeBy.AddRange(NewQ_ANDORFilterableList);            

        }

        public void Initialize(bool isEnabledTimeZone)
        {
            // Stops at the first detail with axis type "F" whose metadata names a fact table. For
            // example, a unit with only X-axis and measure details has none, so Initialize throws
            // before any detail is touched.
            bool noFactFilter = true;
            foreach (DDTO_VisualUnitDetail_CoreQuery fl in lstOrganizeBy)
            {
                if (fl.vudetaildef.AxisType == "F")
                    if (!string.IsNullOrEmpty(fl.vudetaildef.MetaData.SqlFactTableName))
                    {
                        noFactFilter = false;
                        break;
                    }
            }
            if (noFactFilter)
                throw new Exception("Must have at least one filter with a date range as an example");

            // This pass initializes only the "M" details, so each of them has run Initialize
            // before any other detail in the next pass does.
            foreach (DDTO_VisualUnitDetail_CoreQuery ddvu in lstOrganizeBy)
            {
                if (ddvu.vudetaildef.AxisType == "M")
                    ddvu.Initialize(ref lstOrganizeBy, this, isEnabledTimeZone);
            }


            foreach (DDTO_VisualUnitDetail_CoreQuery ddvu in lstOrganizeBy)
            {
                if (ddvu.vudetaildef.AxisType != "M")
                    ddvu.Initialize(ref lstOrganizeBy, this, isEnabledTimeZone);
            }
            // AND/OR details get only the non-"M" pass, so an "M" detail placed in
            // ANDORlstOrganizeBy is never initialized here.
            foreach (DDTO_VisualUnitDetail_CoreQuery ddvu in ANDORlstOrganizeBy)
            {
                if (ddvu.vudetaildef.AxisType != "M")
                    ddvu.Initialize(ref ANDORlstOrganizeBy, this, isEnabledTimeZone);
            }


            // Runs after both passes, so every detail in lstOrganizeBy has been initialized before
            // Helper.IsComputed selects the ones whose column function text marks them as
            // computed.
            foreach (DDTO_VisualUnitDetail_CoreQuery vuDetail in lstOrganizeBy)
            {
                if (Helper.IsComputed(vuDetail.vudetaildef.MetaData.SqlColumnFunctionText))
                {
                    vuDetail.InitializeComputedMeasures(lstOrganizeBy);
                }

            }
          

        }   
    }
}
