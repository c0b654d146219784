using System;

namespace LorlaVex.Interfaces.Developer
{
    /// <summary>
    /// Finds, checks and queries the licences of a licensed product.
    /// The members whose types belong to the verification library (its logging level, nag
    /// screen helper and error status) stay on that library's class.
    /// </summary>
    public interface ILicenseVerification
    {
        bool ShowNagScreen { get; set; }

        bool IsTokenMaintenanceFree { get; }

        bool IsProductLicensed(string productName, string version, LicenseKey key, bool honorMaintFreeFlag);

        bool IsProductLicensed(string productName, Version version, LicenseKey key, bool honorMaintFreeFlag);

        LicenseType GetLicenseType(string productName, string version, LicenseKey key);

        ILorlaVexLicense GetLicense(string productName, string version, LicenseKey key);

        ILorlaVexLicense[] GetAllLicenses();

        string[] GetAllFeatures(string productName, string version, LicenseKey key);

        string[] GetAllFeatures(string productName, Version version, LicenseKey key);

        bool IsFeatureEnabled(string featureName, string productName, string version, LicenseKey key, bool honorMaintFreeFlag);

        bool IsFeatureEnabled(string featureName, string productName, Version version, LicenseKey key, bool honorMaintFreeFlag);

        string GetFeatureKey(string featureName, string productName, string version, LicenseKey key);

        string GetFeatureKey(string featureName, string productName, Version version, LicenseKey key);
    }
}
