/*
 * Exercises LicenseVerification end to end on licence files written into a fresh temporary folder
 * per test. Most tests use a licence whose signature is random, so every lookup must fail and
 * Status must record why. Others cover unreadable files, missing folders, gzip-compressed
 * licences, what the log holds at each level, and decryption of feature keys. Status is a flags
 * value, so problems met in one search combine.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

using LorlaVex.Developer.XML;
using LorlaVex.Interfaces.Developer;
using LorlaVex.Licensing.Client.Verification;
using Xunit;

// Tests change the current folder and the environment, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LorlaVex.Tests
{
    /// <summary>
    /// LicenseVerification as a licensed product calls it, on licence files written into a
    /// temporary folder.
    /// </summary>
    public class LicenseVerificationTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own folder, which Dispose removes.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public LicenseVerificationTests()
        {
            Directory.CreateDirectory(this.folder);
        }

        public void Dispose()
        {
            Directory.Delete(this.folder, true);
        }

        /// <summary>
        /// A node-locked licence for Tool 3.0 with a key-sized signature that no vendor key made.
        /// </summary>
        internal static string TamperedLicense()
        {
            // Fresh random bytes on each call mean the check must fail on the signature's content,
            // not its length. That is why the result is Tampered rather than a read error.
            byte[] signature = new byte[256];
            new Random().NextBytes(signature);
            // The product name and version match what the tests ask for, so the licence is found
            // and then refused on its signature.
            return "<License><license_type>NodeLocked</license_type><license_key><product><name>Tool</name>" +
                "<guid>6f1c2a4e-0b7d-4c39-9a5e-3f2d8b1c7e90</guid><version>3.0</version><feature>A</feature></product>" +
                "</license_key><signature><hash_key>" + Convert.ToBase64String(signature) + "</hash_key></signature></License>";
        }

        /// <summary>
        /// Runs a single lookup so that Status reflects one search of the given location; the
        /// result of the lookup itself is ignored.
        /// </summary>
        private LicenseVerification Verify(string location)
        {
            LicenseVerification verification = new LicenseVerification(null, location);
            verification.IsProductLicensed("Tool", "3.0", LicenseKey.ProductKey, false);
            return verification;
        }

        [Fact]
        public void TamperedLicenseIsRefused()
        {
            File.WriteAllText(Path.Combine(this.folder, "tool.elic"), TamperedLicense());
            LicenseVerification verification = new LicenseVerification(null, this.folder);

            // Every lookup, including the feature and listing calls below, must treat the refused
            // licence as absent. Status must still read Tampered after all of them.
            Assert.False(verification.IsProductLicensed("Tool", "3.0", LicenseKey.ProductKey, false));
            Assert.Equal(LicenseType.None, verification.GetLicenseType("Tool", "3.0", LicenseKey.ProductKey));
            Assert.Null(verification.GetLicense("Tool", "3.0", LicenseKey.ProductKey));
            Assert.Empty(verification.GetAllLicenses());
            Assert.Empty(verification.GetAllFeatures("Tool", "3.0", LicenseKey.ProductKey));
            Assert.False(verification.IsFeatureEnabled("A", "Tool", "3.0", LicenseKey.ProductKey, false));
            Assert.Null(verification.GetFeatureKey("A", "Tool", "3.0", LicenseKey.FeatureKey));
            Assert.Equal(ErrorStatusType.Tampered, verification.Status);
        }

        [Theory]
        [InlineData("<License><license_type>")]
        [InlineData("<License><license_type>NodeLocked</license_type></License>")]
        public void UnreadableOrUnsignedFileIsAReadError(string content)
        {
            // Covers both a truncated document and a well-formed one with no signature. Both must
            // give FileReadErr rather than Tampered.
            File.WriteAllText(Path.Combine(this.folder, "tool.elic"), content);

            Assert.Equal(ErrorStatusType.FileReadErr, this.Verify(this.folder).Status);
        }

        [Fact]
        public void MissingFolderIsReportedAndStopsTheSearch()
        {
            File.WriteAllText(Path.Combine(this.folder, "tool.elic"), TamperedLicense());

            // The folder holds a licence, yet a missing folder in the list, alone or after the
            // good one, still leaves DirectoryNotFound as the status.
            Assert.Equal(ErrorStatusType.DirectoryNotFound, this.Verify(Path.Combine(this.folder, "missing")).Status);
            Assert.Equal(ErrorStatusType.DirectoryNotFound, this.Verify(this.folder + ";" + Path.Combine(this.folder, "missing")).Status);
        }

        [Fact]
        public void CompressedLicenseIsUnpackedAndChecked()
        {
            // Writes a gzip-compressed copy of the tampered licence. The plain-text file below
            // also ends in .zlic, so it fails to unpack.
            using (FileStream file = File.Create(Path.Combine(this.folder, "tool.zlic")))
            using (GZipStream zip = new GZipStream(file, CompressionMode.Compress))
            {
                byte[] license = Encoding.UTF8.GetBytes(TamperedLicense());
                zip.Write(license, 0, license.Length);
            }
            File.WriteAllText(Path.Combine(this.folder, "broken.zlic"), TamperedLicense());

            // The flags combine: Tampered comes from the unpacked licence and FileReadErr from the
            // file that would not decompress.
            Assert.Equal(ErrorStatusType.Tampered | ErrorStatusType.FileReadErr, this.Verify(this.folder).Status);
        }

        [Fact]
        public void WithoutATokenNothingIsMaintenanceFree()
        {
            // No token is given and the folder is empty, so asking for a maintenance-free licence
            // must fail.
            LicenseVerification verification = new LicenseVerification(null, this.folder);

            Assert.False(verification.IsTokenMaintenanceFree);
            Assert.False(verification.IsProductLicensed("Tool", "3.0", LicenseKey.ProductKey, true));
        }

        [Fact]
        public void LoggingLevelChoosesWhatLicensingLogHolds()
        {
            // licensing.log is written to the current directory, so each level gets its own
            // subfolder and the old directory is restored in the finally block.
            string current = Environment.CurrentDirectory;
            File.WriteAllText(Path.Combine(this.folder, "tool.elic"), TamperedLicense());
            // A tag name starting with '{' is not well-formed XML, so its parse error message can
            // be looked for in the log.
            File.WriteAllText(Path.Combine(this.folder, "broken.elic"), "<License><{}/></License>");
            try
            {
                foreach (LoggingLevel level in new[] { LoggingLevel.Trace, LoggingLevel.Performance })
                {
                    Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(this.folder, level.ToString())).FullName;
                    LicenseVerification verification = new LicenseVerification(null, this.folder);
                    verification.LoggingLevel = level;
                    verification.IsProductLicensed("Tool", "3.0", LicenseKey.ProductKey, false);

                    string log;
                    // FileShare.ReadWrite lets the read proceed while the log file may still be
                    // held open for writing.
                    using (StreamReader reader = new StreamReader(new FileStream("licensing.log", FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    {
                        log = reader.ReadToEnd();
                    }
                    Assert.Contains("==================== Log started", log);
                    // Signature and parse errors appear only at Trace, and timer lines only at
                    // Performance.
                    Assert.Equal(level == LoggingLevel.Trace, log.Contains("License signature invalid"));
                    Assert.Equal(level == LoggingLevel.Trace, log.Contains("Name cannot begin with the '{' character"));
                    Assert.Equal(level == LoggingLevel.Performance, log.Contains("Timer Full License Load ended"));
                }
            }
            finally
            {
                Environment.CurrentDirectory = current;
            }
        }

        [Fact]
        public void FeatureKeysAreDecryptedWithTheLicenseKey()
        {
            XmlDocument license = new XmlDocument();
            license.LoadXml("<License><feature_key><name>A</name><key>4711-0815</key></feature_key></License>");
            TripleDES vendorKey = TripleDES.Create();
            // These key bytes must equal what Encryption.KeyFromString makes of
            // LicenseVerification.DES_KEY, or the decryption below cannot restore the text.
            vendorKey.Key = new byte[] { 0x3D, 0x40, 0x1E, 0x64, 0xEA, 0x84, 0xD0, 0xC7, 0xD7, 0xB2, 0xFE, 0xF3, 0x72, 0x74, 0x2F, 0x03 };
            XmlElement key = (XmlElement)license.SelectSingleNode("//key");
            EncryptedData encrypted = new EncryptedData();
            // Element type means the whole key element is encrypted and later replaced, not just
            // its text.
            encrypted.Type = EncryptedXml.XmlEncElementUrl;
            encrypted.EncryptionMethod = new EncryptionMethod(EncryptedXml.XmlEncTripleDESUrl);
            // The key is named, not embedded, so DecryptXml can match DES_NAME to the key it is
            // given.
            encrypted.KeyInfo.AddClause(new KeyInfoName(LicenseVerification.DES_NAME));
            // Passing false encrypts the element itself, which matches the Element type set above.
            encrypted.CipherData.CipherValue = new EncryptedXml().EncryptData(key, vendorKey, false);
            EncryptedXml.ReplaceElement(key, encrypted, false);
            Assert.DoesNotContain("4711-0815", license.OuterXml);

            // Decrypts in place, putting the plain key element back into the same document.
            Encryption.DecryptXml(license, LicenseVerification.DES_NAME, Encryption.KeyFromString(LicenseVerification.DES_KEY));

            Assert.Equal("4711-0815", license.SelectSingleNode("//feature_key/key").InnerText);
        }
    }
}
