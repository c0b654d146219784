using System;

using LorlaVex.Interfaces.Developer;
using LorlaVex.Licensing.Client.Verification;

namespace VerifyLicense
{
    /// <summary>
    /// Prints what the licence files in a folder say about a product.
    /// </summary>
    public static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.WriteLine("usage: VerifyLicense.exe <licence folder> <product> <version>");
                return 2;
            }

            // null keeps the default extension, .elic; compressed .zlic files are read as well.
            LicenseVerification verification = new LicenseVerification(null, args[0]);
            Console.WriteLine("IsProductLicensed: {0}", verification.IsProductLicensed(args[1], args[2], LicenseKey.ProductKey, false));
            Console.WriteLine("GetLicenseType:    {0}", verification.GetLicenseType(args[1], args[2], LicenseKey.ProductKey));
            Console.WriteLine("GetAllFeatures:    {0}", string.Join(", ", verification.GetAllFeatures(args[1], args[2], LicenseKey.ProductKey)));
            Console.WriteLine("Status:            {0}", verification.Status);
            return 0;
        }
    }
}
