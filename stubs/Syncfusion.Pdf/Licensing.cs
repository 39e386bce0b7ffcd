// Stand-in for Syncfusion.Licensing. The real library is not available here: this one holds no key,
// treats no key as valid and nothing reads what is registered.
namespace Syncfusion.Licensing;

public static class SyncfusionLicenseProvider
{
    public static void RegisterLicense(string licenseKey)
    {
    }
}
