namespace Mobile4.PlatformWrappers
{
    /// <summary>
    /// Values of OrganizationWrapper.BookedLicense. The self-registered user's licence (2) gets
    /// no document trays and no index editing, so it cannot upload either.
    /// </summary>
    public static class LicenseLevels
    {
        public const int Disabled = 2;
    }
}
