namespace DiskDigger
{
    // What the helper installer answered.
    public enum HelperInstallStatus
    {
        Enabled,
        RequiresApproval,
        NotRegistered,
        NotFound,
        Error,
        InstallerUnavailable,
    }
}
