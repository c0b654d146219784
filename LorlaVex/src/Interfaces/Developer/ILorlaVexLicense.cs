using System;
using System.Collections.ObjectModel;

namespace LorlaVex.Interfaces.Developer
{
    /// <summary>
    /// A product licence read from a verified licence file.
    /// </summary>
    public interface ILorlaVexLicense
    {
        string Name { get; }

        Guid Guid { get; }

        Version Version { get; }

        string VersionName { get; }

        LicenseType LicenseType { get; }

        /// <summary>
        /// The key whose certificate verified the licence file.
        /// </summary>
        LicenseKey Key { get; }

        bool IsMaintenenceFree { get; }

        string TokenSerialNumber { get; }

        DateTime ExpirationDate { get; }

        ReadOnlyCollection<string> EnabledFeatures { get; }

        string[] GetEnabledFeatures();

        bool IsFeatureEnabled(string featureName);

        string GetFeatureKey(string featureName);
    }
}
