namespace LicenseValidator
{
    // The status of a serial number, as the licensing server's one-digit STATUS gives it
    public enum IsActiveStatCodes
    {
        statAllGood = 0,
        statNotFound = 1,
        /// <summary>
        /// Also what CheckIsActiveSN gives when no page comes back.
        /// </summary>
        statCommFailed = 2
    }
}
