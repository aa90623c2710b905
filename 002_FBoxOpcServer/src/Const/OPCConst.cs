namespace FBoxOpcServer.Const
{
    public static class OPCConst
    {
        /// <summary>
        /// RegisterHelper.ReadRegistry's answer for a missing key or value. It is empty, so callers
        /// that check for null and "" treat it as not set.
        /// </summary>
        public const string RegistryErr = "";
    }
}
