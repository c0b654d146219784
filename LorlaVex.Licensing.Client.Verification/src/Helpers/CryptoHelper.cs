/*
 * Loads two certificates embedded in the assembly and keys them by LicenseKey. Every public method
 * then fetches the matching RSA public key through GetRSA, and uses it to encrypt, decrypt or
 * check a signature. The dictionary is filled once, in the static constructor, so all later calls
 * share it and only read it. If either resource is absent, the static constructor throws and the
 * class cannot be used.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using LorlaVex.Interfaces.Developer;

namespace LorlaVex.Licensing.Client.Verification.Helpers
{
	[ComVisible(false)]
	public static class CryptoHelper
	{
		/// <summary>
		/// Written only during type initialisation; GetRSA is its only reader.
		/// </summary>
		private static Dictionary<LicenseKey, X509Certificate2> certificates;

		static CryptoHelper()
		{
			certificates = new Dictionary<LicenseKey, X509Certificate2>();

			// Each LicenseKey may be loaded only once, because Dictionary.Add throws on a
			// duplicate key.
			LoadCertificate(LicenseKey.Moto, @"motoCertificate.crt");
			LoadCertificate(LicenseKey.Mercury, @"MercuryLicensing.crt");
		}

		private static void LoadCertificate(LicenseKey licenseKey, string resourceName)
		{
            // Manifest resource names join the assembly's default namespace, the folder path with
            // dots, and the file name.
            string resource = @"LorlaVex.Licensing.Client.Verification.Resources." + resourceName;

            byte[] resBytes;

            using (var stream = typeof(CryptoHelper).Assembly.GetManifestResourceStream(resource))
            {
                resBytes = new byte[stream.Length];

			    stream.Read(resBytes, 0, resBytes.Length);
            }

			// Parses the certificate from the raw bytes read out of the resource.
			var cert = new X509Certificate2(resBytes);

			certificates.Add(licenseKey, cert);
        }

		/// <summary>
		/// Throws KeyNotFoundException for a key other than Moto or Mercury. Throws
		/// InvalidCastException if the certificate's key object is not an RSACryptoServiceProvider.
		/// </summary>
		public static RSACryptoServiceProvider GetRSA(LicenseKey key)
		{
			// public key
			RSACryptoServiceProvider rsaKey = (RSACryptoServiceProvider)certificates[key].PublicKey.Key;
			return rsaKey;
		}

		/// <summary>
		/// Encrypting Data
		/// </summary>
		/// <param name="key"></param>
		/// <param name="input"></param>
		/// <returns></returns>
		public static byte[] EncryptData(LicenseKey key, byte[] input)
		{
			RSACryptoServiceProvider rsaKey = GetRSA(key);

			// The true argument selects OAEP padding over SHA-1, which caps the input at the key
			// size in bytes minus 42. For a 2048-bit key that is 214 bytes.
			byte[] encBuffer = rsaKey.Encrypt(input, true);
			return encBuffer;
		}

		/// <summary>
		/// Decrypting Data
		/// </summary>
		/// <param name="key"></param>
		/// <param name="input"></param>
		/// <returns></returns>
		public static byte[] DecryptData(LicenseKey key, byte[] input)
		{
			RSACryptoServiceProvider rsaKey = GetRSA(key);

			// Also uses OAEP padding, the same padding EncryptData applies.
			byte[] decBuffer = rsaKey.Decrypt(input, true);
			return decBuffer;
		}

		/// <summary>
		/// Verify the signature of the data against the public key.
		/// </summary>
		/// <param name="filebuf"></param>
		/// <param name="signature"></param>
		/// <param name="key"></param>
		/// <returns></returns>
		public static bool VerifyData(byte[] filebuf, byte[] signature, LicenseKey key)
		{
			RSACryptoServiceProvider rsaKey = GetRSA(key);

			// Hashes filebuf with SHA-1 and checks signature against that hash under PKCS#1 v1.5
			// padding. Returns false rather than throwing when they do not match.
			return rsaKey.VerifyData(filebuf, new SHA1CryptoServiceProvider(), signature);
		}
	}
}
