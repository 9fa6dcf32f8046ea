namespace MboxToPDF.Services
{
    /// <summary>
    /// The licence check is always in force: no setting, switch or build turns it off.
    /// </summary>
    public static class LicenseEnforcement
    {
        public static bool IsEnabled => true;
    }
}
