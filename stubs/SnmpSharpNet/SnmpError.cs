// A small stand-in for the outside SnmpSharpNet library, doing real SNMP: the texts of PDU error statuses.
namespace SnmpSharpNet
{
    public static class SnmpError
    {
        private static readonly string[] messages =
        {
            "No error", "Response too big", "No such name", "Bad value", "Read only", "General error",
            "No access", "Wrong type", "Wrong length", "Wrong encoding", "Wrong value", "No creation",
            "Inconsistent value", "Resource unavailable", "Commit failed", "Undo failed",
            "Authorization error", "Not writable", "Inconsistent name"
        };

        public static string ErrorMessage(int status)
        {
            return status >= 0 && status < messages.Length ? messages[status] : "Unknown error " + status;
        }
    }
}
