namespace KKMAgent.KKM
{
    public static class KKMHelper
    {
        /// <summary>
        /// Prepares a scanned marking code for the register: the spaces and line breaks a scanner
        /// adds around the code are dropped.
        /// </summary>
        public static string MarkCode(string markingCode)
        {
            return (markingCode ?? "").Trim();
        }
    }
}
