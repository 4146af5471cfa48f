using System;

namespace ValtaTo.DataTransferObjects
{
    public class DTO_BusinessParameter
    {
        // filled by the row mapper from the column aliases _dataTypeString and _validUntilDate
        private string _dataTypeString;
        private DateTime? _validUntilDate;

        public int Id { get; set; }
        public string Guid { get; set; }
        public string Name { get; set; }
        public string BPValue { get; set; }
        public string DataType { get { return _dataTypeString; } set { _dataTypeString = value; } }
        public DateTime? ValidUntil { get { return _validUntilDate; } set { _validUntilDate = value; } }
    }
}
