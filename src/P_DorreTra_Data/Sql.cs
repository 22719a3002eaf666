/*
 * Process-wide connection settings. Program fills them from its arguments, and Sqlf.Connect builds
 * its connection string from them.
 */
namespace ProjectInvXML
{
    public static class Sql
    {
        public static string gServerName { set; get; }
        public static string gDBaseName { set; get; }
        public static string gServerUserID { get; set; }
        public static string gServerUserPWD { get; set; }
        public static string gSyncDBName { get; set; }
    }
}
