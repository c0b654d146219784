/*
 * Finds, verifies and caches the licenses for a product, and answers questions about products and
 * features from that cache. The first public query calls LoadLicenses. It reads plain license
 * files, then zipped license files, then the license stored on a hardware token. Each document is
 * signature-checked against the product key and the feature key, decrypted, checked by license
 * type and split into ProductLicense entries. Later queries search that list by name, version, key
 * and feature, and show an evaluation nag screen at most once per license. Problems are gathered
 * as OR-ed ErrorStatusType flags in Status rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;

using LorlaVex.Interfaces.Developer;
using LorlaVex.Licensing.Client.Verification.Helpers;
using LorlaVex.Licensing.Client.Verification.Model;

namespace LorlaVex.Licensing.Client.Verification
{
    public class LicenseVerification : ILicenseVerification
    {
        /// <summary>
        /// Signing keys tried in this order by VerifySignature; the first one that verifies wins.
        /// </summary>
        private readonly LicenseKey[] licensesToCheck = { LicenseKey.ProductKey, LicenseKey.FeatureKey };
        /// <summary>
        /// Evaluation expiry dates are parsed with the invariant culture as
        /// month/day/four-digit-year, with or without a 12-hour time and AM/PM marker.
        /// </summary>
        private readonly string[] licenseDateFormats = { "M/d/yyyy", "M/d/yyyy h:mm:ss tt" };

        /// <summary>
        /// A node-locked license must list at least this many machine identities; a license with
        /// three is rejected before any comparison.
        /// </summary>
        private const int MIN_MACHINE_IDENTITIES = 4;
        private const int MAINTENANCE_EXPIRATION_NAG_WARNING = 14;
        /// <summary>
        /// An evaluation license that expires within this many days gets a warning nag rather than
        /// no nag.
        /// </summary>
        private const int EVALUATION_EXPIRATION_NAG_WARNING = 14;
        /// <summary>
        /// Turned into a TripleDES key in Initialize and used to decrypt encrypted parts of a
        /// license once its signature has verified.
        /// </summary>
        public const string DES_KEY = "0123456789ABCDEFFEDCBA9876543210";
        public const string DES_NAME = "LorlaVex.Licensing";
        /// <summary>
        /// The location and extension are set only by the (ext, location) constructor and are
        /// otherwise null when handed to LicenseFileFinder.
        /// </summary>
        private string licenseLocation;
        private string licenseFileExt;
        private MachineInformation.MachineInfo mi;
        private System.Security.Cryptography.TripleDES featureKey;
        private string productName;
        /// <summary>
        /// Accumulates every error seen across all loads as OR-ed flags; nothing shown ever clears
        /// it.
        /// </summary>
        private ErrorStatusType m_errorStatus;
        /// <summary>
        /// Written by VerifySignature and read by ExtractLicenses for the same document, so every
        /// entry from a file carries the key that verified that file.
        /// </summary>
        private LicenseKey verifiedKey;

        private List<ProductLicense> productLicenses;
        private bool licensesLoaded;
        /// <summary>
        /// Stays false until a token license is read or the token reports maintenance-free; while
        /// false, each later query polls the token again.
        /// </summary>
        private bool tokenFound;
        private bool tokenIsMaintenanceFree;

        private TokenHelper tokenHelper;
        private Logger logger;

        public INagScreenHelper NagScreenHelper { get; set; }
        public bool ShowNagScreen { get; set; }

        public LicenseVerification()
        {
            this.Initialize();
        }

        public LicenseVerification(string productName)
        {
            this.productName = productName;
            this.Initialize();
        }

        /// <summary>
        /// Initialize does not touch the location or extension, so assigning them after it is fine.
        /// </summary>
        public LicenseVerification(string ext, string location)
        {
            this.Initialize();
            this.licenseLocation = location;
            this.licenseFileExt = ext;
        }

        /// <summary>
        /// Resets all cached state; the nag screen is enabled by default and can be turned off
        /// through ShowNagScreen.
        /// </summary>
        private bool Initialize()
        {
            this.logger = new Logger();

            this.NagScreenHelper = new NagScreenHelper();

            this.mi = new MachineInformation.MachineInfo();
            this.featureKey = LorlaVex.Developer.XML.Encryption.KeyFromString(DES_KEY);

            this.productLicenses = new List<ProductLicense>();
            this.licensesLoaded = false;
            this.tokenFound = false;
            this.tokenIsMaintenanceFree = false;
            this.tokenHelper = new TokenHelper();

            this.ShowNagScreen = true;

            return true;
        }

        public LoggingLevel LoggingLevel
        {
            get { return this.logger.LoggingLevel; }
            set { this.logger.LoggingLevel = value; }
        }

        public bool IsTokenMaintenanceFree
        {
            get
            {
                // Loading first makes sure the token has been checked, so the flag reflects the
                // token rather than its initial false.
                this.LoadLicenses();

                return this.tokenIsMaintenanceFree;
            }
        }

        public bool IsProductLicensed(string productName, string version, LicenseKey key, bool honorMaintFreeFlag)
        {
            // new Version throws on a malformed string such as "abc", before any license is
            // loaded.
            return this.IsProductLicensed(productName, new Version(version), key, honorMaintFreeFlag);
        }

        public bool IsProductLicensed(string productName, Version version, LicenseKey key, bool honorMaintFreeFlag)
        {
            this.logger.Message("IsProductLicensed {0} {1} {2}", productName, version, key);

            this.LoadLicenses();

            ProductLicense license = this.GetProductLicense(productName, version, key);

            // With no matching license, a maintenance-free token makes the answer equal
            // honorMaintFreeFlag; otherwise the product is unlicensed.
            if (license == null)
            {
                if (this.tokenIsMaintenanceFree)
                {
                    return honorMaintFreeFlag;
                }
                return false;
            }

            return true;
        }

        public LicenseType GetLicenseType(string productName, string version, LicenseKey key)
        {
            this.logger.Message("GetLicenseType {0} {1} {2}", productName, version, key);

            this.LoadLicenses();

            ProductLicense license = this.GetProductLicense(productName, new Version(version), key);

            // A null license yields default(LicenseType), so callers cannot tell "no license" from
            // the enum's zero value.
            if (license != null)
            {
                return license.LicenseType;
            }

            return default(LicenseType);
        }

        public ILorlaVexLicense GetLicense(string productName, string version, LicenseKey key)
        {
            this.logger.Message("GetLicense {0} {1} {2}", productName, version, key);

            this.LoadLicenses();

            // Goes through the nagging lookup, so this call may show the evaluation nag screen.
            return this.GetProductLicense(productName, new Version(version), key);
        }

        public ILorlaVexLicense[] GetAllLicenses()
        {
            this.logger.Message("GetAllLicenses");

            this.LoadLicenses();

            // Returns every loaded entry, expired evaluations included, in a new array.
            return this.productLicenses.ToArray();
        }

        public string[] GetAllFeatures(string productName, string version, LicenseKey key)
        {
            return this.GetAllFeatures(productName, new Version(version), key);
        }

        /// <summary>
        /// Gathers the enabled features of every matching license, except expired evaluations,
        /// without duplicates. Unlike the single-license lookups it never shows a nag screen.
        /// </summary>
        public string[] GetAllFeatures(string productName, Version version, LicenseKey key)
        {
            this.logger.Message("GetAllFeatures {0} {1}", productName, version);

            this.LoadLicenses();

            var features = new List<string>();
            this.ForEachLicense(productName, version, key, delegate(ProductLicense license)
                       {
                           foreach (string f in license.EnabledFeatures)
                           {
                               if (!features.Contains(f))
                               {
                                   features.Add(f);
                               }
                           }
                       });

            return features.ToArray();
        }

        public bool IsFeatureEnabled(string featureName, string productName, string version, LicenseKey key, bool honorMaintFreeFlag)
        {
            return this.IsFeatureEnabled(featureName, productName, new Version(version), key, honorMaintFreeFlag);
        }

        public bool IsFeatureEnabled(string featureName, string productName, Version version, LicenseKey key, bool honorMaintFreeFlag)
        {
            this.logger.Message("IsFeatureEnabled {0} {1} {2} {3} {4}", featureName, productName, version, key,
                              honorMaintFreeFlag ? "MaintFree" : "No MaintFree");

            this.LoadLicenses();

            // The feature-aware lookup only matches licenses that enable featureName; the
            // maintenance-free fallback then applies as in IsProductLicensed.
            ProductLicense license = this.GetProductLicense(productName, version, featureName, key);

            if (license == null)
            {
                if (this.tokenIsMaintenanceFree)
                {
                    return honorMaintFreeFlag;
                }
                return false;
            }

            return true;
        }

        public string GetFeatureKey(string featureName, string productName, string version, LicenseKey key)
        {
            return this.GetFeatureKey(featureName, productName, new Version(version), key);
        }

        public string GetFeatureKey(string featureName, string productName, Version version, LicenseKey key)
        {
            this.logger.Message("GetFeatureKey {0} {1} {2} {3}", featureName, productName, version, key);

            this.LoadLicenses();

            // The key comes from the same license the lookup picked, so a warning-nag evaluation
            // can supply it but an expired one cannot.
            ProductLicense license = this.GetProductLicense(productName, version, featureName, key);
            if (license != null)
            {
                return license.GetFeatureKey(featureName);
            }
            return null;
        }

        /// <summary>
        /// Locking the license list keeps concurrent callers from loading twice or reading a
        /// half-filled list. The first call does the full load in a fixed order: plain files,
        /// zipped files, then the token, sharing one ZipHelper that is disposed afterwards. Each
        /// later call only retries the token, and only while no token has been found.
        /// </summary>
        private void LoadLicenses()
        {
            lock (this.productLicenses)
            {
                if (!this.licensesLoaded)
                {
                    this.logger.Message("Loading license files");

                    this.logger.StartTimer("Full License Load");

                    LicenseFileFinder fileLoader = new LicenseFileFinder(this.productName, this.licenseLocation, this.licenseFileExt);

                    this.LoadNormalLicenses(fileLoader);

                    using (ZipHelper zipHelper = new ZipHelper())
                    {
                        this.LoadCompressedLicenses(fileLoader, zipHelper);
                        this.LoadTokenLicenses(zipHelper);
                    }

                    this.licensesLoaded = true;

                    this.logger.EndTimer("Full License Load");
                }
                else if (!this.tokenFound)
                {
                    this.logger.Message("Checking for token license");

                    this.logger.StartTimer("Token License Load");

                    using (ZipHelper zipHelper = new ZipHelper())
                    {
                        this.LoadTokenLicenses(zipHelper);
                    }

                    this.logger.EndTimer("Token License Load");
                }
            }
        }

        private void LoadNormalLicenses(LicenseFileFinder fileLoader)
        {
            ErrorStatusType status;
            List<string> licenseFileNames = fileLoader.GetLicenseFileNames(out status);
            this.SetErrorFlag(status);

            // The DirectoryNotFound test reads the accumulated flags, so that error from this or
            // any earlier load skips the loop.
            if (this.CheckErrorStatusNotSet(ErrorStatusType.DirectoryNotFound))
            {
                foreach (string licenseFileName in licenseFileNames)
                {
                    this.logger.Message("Processing {0}", licenseFileName);
                    this.logger.Indent();

                    try
                    {
                        // Only non-token license types are accepted from disk, so a token license
                        // copied to a file is refused with InvalidInputs.
                        this.ProcessSingleLicenseFile(licenseFileName, licType => licType != LicenseType.Token);
                    }
                    catch (Exception ex)
                    {
                        this.logger.Exception(ex, "Error processing license file {0}", licenseFileName);
                        // One bad file is logged and flagged, and the loop moves on to the next
                        // file.
                        this.SetErrorFlag(ErrorStatusType.FileReadErr);
                    }

                    this.logger.Unindent();
                    this.logger.Message("Done");
                }
            }
        }

        private void LoadCompressedLicenses(LicenseFileFinder fileLoader, ZipHelper zipHelper)
        {
            ErrorStatusType status;
            List<string> licenseFileNames = fileLoader.GetCompressedLicenseFiles(out status);

            this.SetErrorFlag(status);

            if (this.CheckErrorStatusNotSet(ErrorStatusType.DirectoryNotFound))
            {
                foreach (string licenseFileName in licenseFileNames)
                {
                    this.logger.Message("Processing {0}", licenseFileName);
                    this.logger.Indent();

                    try
                    {
                        // The archive is unpacked by the shared ZipHelper and the extracted file
                        // name is processed like a plain license file.
                        string unzipFile = zipHelper.UnzipFile(licenseFileName);

                        this.ProcessSingleLicenseFile(unzipFile, licType => licType != LicenseType.Token);
                    }
                    catch (Exception ex)
                    {
                        this.logger.Exception(ex, "Error processing compressed license file {0}", licenseFileName);
                        this.SetErrorFlag(ErrorStatusType.FileReadErr);
                    }

                    this.logger.Unindent();
                    this.logger.Message("Done");
                }
            }
        }

        /// <summary>
        /// Reads the token's zipped license in memory and accepts only Token-type documents from
        /// it. Exceptions are logged but add no status flag. The stream from the token is always
        /// closed in the finally block.
        /// </summary>
        private void LoadTokenLicenses(ZipHelper zipHelper)
        {
            this.logger.StartTimer("Token Check");

            this.logger.Message("Checking token");
            this.logger.Indent();

            Stream tokenLicense = null;
            try
            {
                tokenLicense = this.tokenHelper.GetLicense();

                if (tokenLicense != null)
                {
                    this.logger.Message("Processing license from token");

                    using (Stream licenseStream = zipHelper.UnzipStreamInMemory(tokenLicense))
                    {
                        this.ProcessSingleLicenseFile(licenseStream, licType => licType == LicenseType.Token);
                    }

                    this.tokenFound = true;

                    this.logger.Message("Done processing license from token");
                }
                else
                {
                    this.logger.Message("No token license found");
                }

                // Read even when the token gave no license file, so a maintenance-free token alone
                // still sets the flag.
                this.tokenIsMaintenanceFree = this.tokenHelper.IsLicenseMaintenenceFree;
                // A maintenance-free token counts as found, so LoadLicenses stops polling the
                // token afterwards.
                this.tokenFound |= this.tokenIsMaintenanceFree;
            }
            catch (Exception ex)
            {
                this.logger.Exception(ex, "Error processing token license");
            }
            finally
            {
                if (tokenLicense != null)
                {
                    tokenLicense.Close();
                }
            }

            this.logger.Unindent();
            this.logger.Message("Done");

            this.logger.EndTimer("Token Check");
        }

        private void ProcessSingleLicenseFile(string fileName, Predicate<LicenseType> checkLicenseType)
        {
            // A read failure gives a null document, which VerifySignature reports as FileReadErr.
            XmlDocument licenseFile = this.ReadLicenseFile(fileName);

            this.ProcessSingleLicenseFile(licenseFile, checkLicenseType);
        }

        private void ProcessSingleLicenseFile(Stream stream, Predicate<LicenseType> checkLicenseType)
        {
            XmlDocument licenseFile = this.LoadLicenseFromXml(stream);

            this.ProcessSingleLicenseFile(licenseFile, checkLicenseType);
        }

        /// <summary>
        /// Runs the signature check, which also decrypts the document, then the type check, and
        /// only then extraction. Whichever step fails first adds its status to the error flags and
        /// stops the chain.
        /// </summary>
        private void ProcessSingleLicenseFile(XmlDocument licenseFile, Predicate<LicenseType> checkLicenseType)
        {
            byte[] signature = XmlHelper.GetSignature(licenseFile);
            ErrorStatusType status = this.VerifySignature(signature, licenseFile);
            if (status == ErrorStatusType.ErrorClear)
            {
                DateTime expirationDate;
                bool isValidated = this.CheckLicense(licenseFile, checkLicenseType, out status, out expirationDate);
                if (isValidated && status == ErrorStatusType.ErrorClear)
                {
                    ErrorStatusType licenseStatus = this.ExtractLicenses(licenseFile, expirationDate);
                    this.SetErrorFlag(licenseStatus);
                }
                else
                {
                    this.SetErrorFlag(status);
                }
            }
            else
            {
                this.SetErrorFlag(status);
            }
        }

        private bool CheckLicense(XmlDocument doc, Predicate<LicenseType> checkLicenseType, out ErrorStatusType error, out DateTime expirationDate)
        {
            XmlElement licenseTypeElem = doc.SelectSingleNode("/License/license_type") as XmlElement;
            expirationDate = DateTime.MinValue;

            if (licenseTypeElem == null)
            {
                error = ErrorStatusType.InvalidLicense;
                return false;
            }

            // Enum.Parse throws on an unknown type name; the exception reaches the try block in
            // the calling loader.
            LicenseType licenseType = (LicenseType)Enum.Parse(typeof(LicenseType), licenseTypeElem.InnerText);

            if (checkLicenseType != null && !checkLicenseType(licenseType))
            {
                this.logger.Message("Invalid license type");

                error = ErrorStatusType.InvalidInputs;
                return false;
            }

            switch (licenseType)
            {
                case LicenseType.Evaluation:
                    return this.CheckEvaluationLicense(doc, out error, out expirationDate);
                case LicenseType.NodeLocked:
                    return this.CheckNodeLockedLicense(doc, out error);
                case LicenseType.Token:
                    return this.CheckTokenLicense(doc, out error);
                // Any other license type returns false, so the file adds no entries even though
                // the error stays ErrorClear.
                default:
                    error = ErrorStatusType.ErrorClear;
                    return false;
            }
        }

        private bool CheckNodeLockedLicense(XmlDocument doc, out ErrorStatusType error)
        {
            this.logger.Message("Checking Node-Locked License");

            XmlElement machineInfoElem = doc.SelectSingleNode("/License/machine_info") as XmlElement;

            if (machineInfoElem == null)
            {
                error = ErrorStatusType.InvalidLicense;
                this.logger.Message("Invalid License: Could not find machine info");

                return false;
            }

            // Identities are read from the child elements of machine_info, so nested entries are
            // not counted.
            XmlNodeList identities = machineInfoElem.SelectNodes("identity");
            if (identities.Count < MIN_MACHINE_IDENTITIES)
            {
                error = ErrorStatusType.InvalidLicense;
                this.logger.Message("Invlaid License: Insufficient machine info");

                return false;
            }

            foreach (XmlElement identity in identities)
            {
                // An identity missing its class, property or value child throws here rather than
                // being reported as invalid.
                string classType = identity["class"].InnerText;
                string property = identity["property"].InnerText;
                string value = identity["value"].InnerText;

                string machineIdentifier = this.mi.Identifier(classType, property);

                // Every identity must match, and an empty local value fails even when the license
                // value is empty too.
                if (value != machineIdentifier || string.IsNullOrEmpty(machineIdentifier))
                {
                    error = ErrorStatusType.InvalidLicense;

                    this.logger.Message("Invalid License: Machine info did not match {0}.{1}", classType, property);
                    return false;
                }
            }

            error = ErrorStatusType.ErrorClear;
            this.logger.Message("License validated");

            return true;
        }

        private bool CheckEvaluationLicense(XmlDocument doc, out ErrorStatusType error, out DateTime expirationDate)
        {
            this.logger.Message("Checking Evaluation License");

            XmlElement expirationDateElem = doc.SelectSingleNode("/License/expiration_date") as XmlElement;

            if (expirationDateElem == null)
            {
                error = ErrorStatusType.InvalidLicense;
                expirationDate = DateTime.MinValue;

                this.logger.Message("Invalid License: No Expiration Date");
                return false;
            }

            if (DateTime.TryParseExact(expirationDateElem.InnerText, this.licenseDateFormats,
                                       CultureInfo.InvariantCulture, DateTimeStyles.None, out expirationDate))
            {
                this.logger.Message("License validated");
                error = ErrorStatusType.ErrorClear;
            }
            else
            {
                this.logger.Message("Invalid License: Could not read expiration date");
                expirationDate = DateTime.MinValue;
                error = ErrorStatusType.InvalidLicense;
            }

            // True is returned even after a parse failure; the caller still rejects the file
            // because the error is InvalidLicense.
            return true;
        }

        private bool CheckTokenLicense(XmlDocument doc, out ErrorStatusType error)
        {
            this.logger.Message("Checking Token License");

            // Token licenses have no further checks here: once the signature verifies, the license
            // is accepted.
            error = ErrorStatusType.ErrorClear;

            if (error == ErrorStatusType.ErrorClear)
            {
                this.logger.Message("License validated");
            }

            return true;
        }

        /// <summary>
        /// Creates one ProductLicense per product element, stamped with the verified key, type,
        /// maintenance-free flag and token serial number. A failing product marks the result
        /// InvalidLicense, but the other products are still added.
        /// </summary>
        private ErrorStatusType ExtractLicenses(XmlDocument licenseFile, DateTime expirationDate)
        {
            XmlElement licenseTypeElem = licenseFile.SelectSingleNode("/License/license_type") as XmlElement;
            if (licenseTypeElem == null)
            {
                return ErrorStatusType.InvalidLicense;
            }
            LicenseType licenseType = (LicenseType)Enum.Parse(typeof(LicenseType), licenseTypeElem.InnerText);

            XmlNodeList productNodes = licenseFile.SelectNodes("/License/license_key/product");
            ErrorStatusType status = ErrorStatusType.ErrorClear;

            // Licenses from disk are always treated as maintenance-free, and only token licenses
            // use the token's flag. The serial number is fetched once per file.
            bool isMaintFree = licenseType == LicenseType.Token ? this.tokenHelper.IsLicenseMaintenenceFree : true;
            string tokenSerialNumber = licenseType == LicenseType.Token ? this.tokenHelper.GetTokenSerialNumber() : null;

            foreach (XmlElement product in productNodes)
            {
                try
                {
                    ProductLicense license = new ProductLicense(product, licenseType);
                    license.Key = this.verifiedKey;
                    if (licenseType == LicenseType.Evaluation)
                    {
                        license.ExpirationDate = expirationDate;
                        // Nag example: if expiry is 10 days ahead, expiry minus 14 days is 4 days
                        // ago, so the license gets EvaluationWarning. If expiry has already
                        // passed, it gets EvaluationExp.
                        if (expirationDate < DateTime.Now)
                        {
                            license.Nag = ProductLicense.NagType.EvaluationExp;
                        }
                        else if ((expirationDate.Subtract(TimeSpan.FromDays(EVALUATION_EXPIRATION_NAG_WARNING))) < DateTime.Now)
                        {
                            license.Nag = ProductLicense.NagType.EvaluationWarning;
                        }
                    }
                    // The entry is added before the last two properties are set, so an exception
                    // in those setters would leave it in the list without them.
                    this.productLicenses.Add(license);
                    license.IsMaintenenceFree = isMaintFree;
                    license.TokenSerialNumber = tokenSerialNumber;
                }
                catch (Exception ex)
                {
                    this.logger.Exception(ex, "Error processing license file");
                    status = ErrorStatusType.InvalidLicense;
                }
            }

            return status;
        }

        private XmlDocument ReadLicenseFile(string fullName)
        {
            XmlDocument licenseFile = null;
            try
            {
                // FileShare.ReadWrite lets the file be read while another process has it open for
                // writing.
                using (FileStream sr = File.Open(fullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    licenseFile = this.LoadLicenseFromXml(sr);
                }
            }
            catch (Exception ex)
            {
                this.logger.Exception(ex, "Error reading license file {0}", fullName);
                this.SetErrorFlag(ErrorStatusType.FileReadErr);
            }

            return licenseFile;
        }

        private XmlDocument LoadLicenseFromXml(Stream stream)
        {
            XmlDocument licenseFile = new XmlDocument();

            // A null XmlResolver stops the loader from fetching external DTDs or entities
            // referenced by the license.
            licenseFile.XmlResolver = null;
            licenseFile.PreserveWhitespace = false;
            try
            {
                licenseFile.Load(stream);
            }
            catch (Exception ex)
            {
                this.logger.Exception(ex, "Error loading license from XML");
                this.SetErrorFlag(ErrorStatusType.FileReadErr);
                // Returning null rather than throwing passes the failure on to VerifySignature as
                // FileReadErr.
                licenseFile = null;
            }

            return licenseFile;
        }

        private ErrorStatusType VerifySignature(byte[] signature, XmlDocument licenseFile)
        {
            this.logger.Message("Checking signature");

            if(licenseFile == null || signature == null)
            {
                this.logger.Message("File Read Error");
                return ErrorStatusType.FileReadErr;
            }

            // The document is serialized with XmlHelper.GetXmlBytes and verified against each key
            // in licensesToCheck order. On the first match the document is decrypted in place,
            // before CheckLicense reads it. If no key matches, the result is Tampered.
            ErrorStatusType verificationStatus = ErrorStatusType.InvalidLicense;
            byte[] licenseXML = XmlHelper.GetXmlBytes(licenseFile);

            bool foundCorrect = false;
            foreach (LicenseKey key in this.licensesToCheck)
            {
                if(CryptoHelper.VerifyData(licenseXML, signature, key))
                {
                    verificationStatus = ErrorStatusType.ErrorClear;
                    this.verifiedKey = key;

                    if(licenseFile != null)
                    {
                        LorlaVex.Developer.XML.Encryption.DecryptXml(licenseFile, DES_NAME, this.featureKey);    
                    }

                    foundCorrect = true;
                    break;
                }
            }

            if (!foundCorrect)
            {
                this.logger.Message("License signature invalid");
                verificationStatus = ErrorStatusType.Tampered;
            }
            else
            {
                this.logger.Message("License signature validated");
            }

            return verificationStatus;
        }

        public ErrorStatusType Status
        {
            get { return this.m_errorStatus; }
        }

        /// <summary>
        /// Matches by name and version, with version parts missing on either side acting as
        /// wildcards.
        /// </summary>
        private ProductLicense GetProductLicense(string productName, Version version, LicenseKey key)
        {
            return this.GetProductLicense(delegate(ProductLicense lic)
                                       {
                                           return lic.Name == productName && LicenseVerification.CompareVersions(lic.Version, version);
                                       }, key);
        }

        private ProductLicense GetProductLicense(string productName, Version version, string featureName, LicenseKey key)
        {
            return this.GetProductLicense(delegate(ProductLicense lic)
                                       {
                                           return lic.Name == productName && LicenseVerification.CompareVersions(lic.Version, version) &&
                                                  lic.IsFeatureEnabled(featureName);
                                       }, key);
        }

        /// <summary>
        /// Picks the license to report and may show the nag screen. The first match with no nag
        /// wins at once. Otherwise the last matching warning license is chosen, and an expired
        /// license is never returned. nagLicense is the last matching license that has a nag.
        /// Example: [expired A, warning B] returns B and shows the warning. [warning B, expired A]
        /// returns B but shows nothing, because the expired nag is shown only when no license is
        /// valid.
        /// </summary>
        private ProductLicense GetProductLicense(Predicate<ProductLicense> predicate, LicenseKey key)
        {
            ProductLicense validLicense = null;
            ProductLicense nagLicense = null;
            foreach (ProductLicense license in this.productLicenses)
            {
                if (license.Key == key && predicate(license))
                {
                    if (license.Nag == ProductLicense.NagType.None)
                    {
                        validLicense = license;
                        break;
                    }

                    nagLicense = license;
                    if (license.Nag == ProductLicense.NagType.EvaluationWarning)
                    {
                        validLicense = license;
                    }
                }
            }

            // Nagged makes each license show its screen at most once per instance.
            if (this.ShowNagScreen && nagLicense != null && !nagLicense.Nagged)
            {
                this.NagScreenHelper.ClearProducts();
                this.NagScreenHelper.AddProduct(nagLicense.Name, nagLicense.ExpirationDate);

                switch (nagLicense.Nag)
                {
                    case ProductLicense.NagType.EvaluationExp:
                        if (validLicense == null)
                        {
                            this.NagScreenHelper.DisplayExpired();
                            nagLicense.Nagged = true;
                        }
                        break;
                    case ProductLicense.NagType.EvaluationWarning:
                        if (validLicense == nagLicense)
                        {
                            this.NagScreenHelper.DisplayEvaluationWarning();
                            nagLicense.Nagged = true;
                        }
                        break;
                }
            }

            return validLicense;
        }

        private void ForEachLicense(string productName, Version version, LicenseKey key, Action<ProductLicense> action)
        {
            this.ForEachLicense(delegate(ProductLicense lic)
                      {
                          return lic.Name == productName && CompareVersions(version, lic.Version);
                      }, key, action);
        }

        private void ForEachLicense(Predicate<ProductLicense> predicate, LicenseKey key, Action<ProductLicense> action)
        {
            foreach (ProductLicense license in this.productLicenses)
            {
                // Expired evaluations are skipped, while warning ones still contribute.
                if (license.Key == key && license.Nag != ProductLicense.NagType.EvaluationExp)
                {
                    if(predicate(license))
                    {
                        action(license);
                    }
                }
            }
        }

        private void SetErrorFlag(ErrorStatusType flag)
        {
            // OR-ing means a flag, once set, stays set for the life of the instance.
            this.m_errorStatus |= flag;
        }

        private bool CheckErrorStatus(ErrorStatusType flag)
        {
            return ((this.m_errorStatus & flag) == flag);
        }

        private bool CheckErrorStatusNotSet(ErrorStatusType flag)
        {
            // True when at least one bit of flag is missing from the accumulated status.
            return !((this.m_errorStatus & flag) == flag);
        }

        private static bool CompareVersions(Version v1, Version v2)
        {
            if (v1.Major == v2.Major)
            {
                if (v1.Minor == v2.Minor || v1.Minor == -1 || v2.Minor == -1)
                {
                    if (v1.Build == v2.Build || (v1.Build == -1 || v2.Build == -1))
                    {
                        return v1.Revision == v2.Revision || v1.Revision == -1 || v2.Revision == -1;
                    }
                }
            }

            return false;
        }
    }
}
