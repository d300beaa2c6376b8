// Stand-in for the licence manager, a licensing and sign-in service that is not rebuilt here. It
// always refuses: the status is Invalid (no licence) and there is no licence email, so App goes
// through its own 7-day trial check and, once the trial has ended, its purchase-only path.
public static class LicenseManagerWrapper
{
    public enum Status
    {
        Undefined,
        Defined,
        Invalid
    }

    public static void StartLicenseManagement(bool value)
    {
    }

    public static void StopLicenseManagement()
    {
    }

    public static Status GetLicenseStatus()
    {
        return Status.Invalid;
    }

    public static string GetLicenseEmail()
    {
        return null;
    }

    public static void Logout()
    {
    }
}
