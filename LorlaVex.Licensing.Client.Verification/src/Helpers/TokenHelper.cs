/*
 * Reads license data from a hardware lock through the TokenSecurity COM component. Every public
 * member goes through GetFeature, which asks the component for a value by feature GUID. The
 * component is created on the first request and reused for all later requests on the same
 * instance. When the component is missing, errors or returns a value of another type, each member
 * gets the default value for its type: null for byte arrays and false for flags.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace LorlaVex.Licensing.Client.Verification.Helpers
{
    /// <summary>
    /// Helper class for accessing a hardware lock
    /// </summary>
    [ComVisible(false)]
    public class TokenHelper
    {
        // Unique ativCode for the feature that stores the license files
        private static readonly Guid licenseGuid = new Guid("C09BA082-2756-4f28-BCD2-B93EB43CC92D");

        // A GUID indicating that attached licenses are maintenence free
        // 0 = false
        // 1 = true
        private static readonly Guid maintFreeGuid = new Guid("BC89EFA7-4B39-4567-B7B8-5DB80A5B4B27");

        // A GUID indicating the token serial number
        private static readonly Guid serialNumberGuid = new Guid("1422e96a-c9f2-487b-93a0-57b3834e9ee0");

        // The TokenSecurity class
        private TokenSecurity.MNFeaturesClass token;

        /// <summary>
        /// Creates a TokenHelper object
        /// </summary>
        public TokenHelper()
        {
            this.token = null;
        }

        /// <summary>
        /// Retrieves the license files from the Feature
        /// </summary>
        /// <returns>A process license file</returns>
        public Stream GetLicense()
        {
            // A null result means the token gave no license, because GetFeature turned a COM
            // failure or a wrong type into null.
            byte[] contents = this.GetFeature<byte[]>(licenseGuid);

            if (contents != null)
            {
                return new MemoryStream(contents);
            }

            return null;
        }

        /// <summary>
        /// Retrieves a flag indicating if the token licenses are maintenence free
        /// </summary>
        public bool IsLicenseMaintenenceFree
        {
            get
            {
                // A missing flag reads as false, since GetFeature falls back to default(bool).
                return this.GetFeature<bool>(maintFreeGuid);
            }
        }

        /// <summary>
        /// Retrieves the token serial number
        /// </summary>
        public string GetTokenSerialNumber()
        {
            byte[] serialNumberBytes = this.GetFeature<byte[]>(serialNumberGuid);

            // The Guid byte-array constructor needs exactly 16 bytes, so the token feature must
            // hold 16 bytes for this to produce a serial number.
            Guid serialNumber = new Guid(serialNumberBytes);
            return serialNumber.ToString();
        }

        /// <summary>
        /// Retrieves a value from the TokenSecurity object
        /// </summary>
        /// <typeparam name="TFeature">The type of feature requeseted (string, byte[], or bool only)</typeparam>
        /// <param name="guid">The unique feature code</param>
        /// <returns>The feature value</returns>
        private TFeature GetFeature<TFeature>(Guid guid)
        {
            TFeature feature = default(TFeature);

            try
            {
                // The COM object is created lazily, and the half-second pause runs only once,
                // after that first creation.
                if (this.token == null)
                {
                    this.token = new TokenSecurity.MNFeaturesClass();
                    Thread.Sleep(500);
                }

                object featureValue;
                this.token.GetFeatureValue(ref guid, out featureValue);

                // An unboxing mismatch (for example a string asked for as byte[]) lands in the
                // InvalidCastException handler and leaves the default value.
                feature = (TFeature)featureValue;
            }
            catch (InvalidCastException)
            {
            }
            catch (COMException)
            {
            }
            return feature;
        }
    }
}
