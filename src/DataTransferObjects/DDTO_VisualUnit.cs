/*
 * Carries a visual unit's id, name, custom SQL strings, paging numbers and a BuildQuery flag, plus
 * five lists of DDTO_VisualUnitDetail entries grouped by role. Every list starts empty rather than
 * null, so callers can add to it or enumerate it without a null check.
 */
using System.Collections.Generic;

namespace ValtaTo.DataTransferObjects
{
    public class DDTO_VisualUnit
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string CustomSQL { get; set; }
        public string CustomDTSQL { get; set; }
        public int PageSize { get; set; }
        public int PageNumber { get; set; }
        public bool BuildQuery { get; set; }
        public List<DDTO_VisualUnitDetail> XAxisList { get; set; } = new List<DDTO_VisualUnitDetail>();
        public List<DDTO_VisualUnitDetail> YAxisList { get; set; } = new List<DDTO_VisualUnitDetail>();
        public List<DDTO_VisualUnitDetail> FilterableList { get; set; } = new List<DDTO_VisualUnitDetail>();
        public List<DDTO_VisualUnitDetail> __ANDORFilterableList { get; set; } = new List<DDTO_VisualUnitDetail>();
        public List<DDTO_VisualUnitDetail> MeasureList { get; set; } = new List<DDTO_VisualUnitDetail>();
    }
}
