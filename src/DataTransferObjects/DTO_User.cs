/*
 * Holds two settable strings, FullName and TimeZone, with no logic.
 */
namespace ValtaTo.DataTransferObjects
{
    public class DTO_User
    {
        public string FullName { get; set; }
        public string TimeZone { get; set; }
    }
}
