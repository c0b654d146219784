// Stand-in for the hardware licence token's COM object (TokenSecurity), a device this machine
// doesn't have. It answers as that object does when no token is attached, always.
using System;
using System.Runtime.InteropServices;

namespace TokenSecurity
{
    /// <summary>
    /// The features stored on a hardware licence token.
    /// </summary>
    public class MNFeaturesClass
    {
        /// <summary>
        /// Reads a feature's value from the token; with no token attached, fails as the COM
        /// object does.
        /// </summary>
        public void GetFeatureValue(ref Guid featureCode, out object featureValue)
        {
            featureValue = null;
            throw new COMException("No licence token is attached.");
        }
    }
}
