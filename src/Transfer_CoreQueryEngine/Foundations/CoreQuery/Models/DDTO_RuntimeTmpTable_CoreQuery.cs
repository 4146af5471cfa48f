/*
 * Carries a single settable table name and has no other state or behavior.
 */
namespace Foundations.CoreQuery
{
    public class DDTO_RuntimeTmpTablePackage_CoreQuery
    {
        public string TableName { get; set; }
    }
}
