/*
 * Builds one licensed product from a product XML element. The constructor sets defaults and then
 * calls ExtractFromXml, which reads the required name, guid and version, the optional versionName
 * and any feature or feature_key children into the features list. Feature queries search that list
 * by exact name, and a wrong element name, a missing required child, or a guid or version that
 * cannot be parsed makes construction throw. Key, ExpirationDate, TokenSerialNumber, Nag and
 * Nagged are assigned by other code after construction.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using LorlaVex.Interfaces.Developer;
using System.Collections.ObjectModel;

namespace LorlaVex.Licensing.Client.Verification.Model
{
    /// <summary>
    /// Represents a single product registered in the license file
    /// </summary>
    class ProductLicense : ILorlaVexLicense
    {
        #region fields
        private string name;
        private Guid guid;
        private Version version;
        private string versionName;
        /// <summary>
        /// Features in document order; names can repeat, and only the first match is used in
        /// lookups.
        /// </summary>
        private List<Feature> features;
        private LicenseType licenseType;
        #endregion

        /// <summary>
        /// Nag starts as None in the constructor, and the other values are assigned outside this
        /// class.
        /// </summary>
        internal enum NagType
        {
            None,
            EvaluationWarning,
            EvaluationExp
        }

        #region ctor
        override public string ToString()
        {
            // The version name is preferred, and the numeric version is the fallback: version 1.2
            // with no name gives "{Product: Alpha (1.2)}" for a product named Alpha.
            return "{Product: " + name + " (" + (versionName ?? version.ToString()) + ")}";
        }

        public System.Collections.ObjectModel.ReadOnlyCollection<string> EnabledFeatures
        {
            get
            {
                // A new list is built on every read, so callers get a snapshot that later changes
                // to features do not affect.
                List<string> features = new List<string>();
                foreach (Feature feature in this.features)
                {
                    features.Add(feature.Name);
                }

                return new ReadOnlyCollection<string>(features);
            }
        }

        public string[] GetEnabledFeatures()
        {
            // With no features the result is an empty array, not null.
            var result = new string[this.features.Count];
            for (int i = 0; i < result.Length; ++i)
            {
                result[i] = this.features[i].Name; 
            }
            return result;
        }

        /// <summary>
        /// The only product guid that CheckWellKnownVersionNames supplies version names for.
        /// </summary>
        static Guid motoHawkGuid = new Guid("{5005ef5d-c834-4836-b107-4e6cdee5c67d}");

        public ProductLicense(XmlElement productElement, LicenseType licenseType)
        {
            this.licenseType = licenseType;

            features = new List<Feature>();
            // Defaults to true, and only code in this assembly can change it.
            IsMaintenenceFree = true;
            Nag = NagType.None;
            
            // This must run after features is created, because extraction adds to that list.
            ExtractFromXml(productElement);
        }

        #endregion //ctor

        #region accessors

        public string Name
        {
            get { return name; }
        }

        public Guid Guid
        {
            get { return guid; }
        }

        public Version Version
        {
            get { return version; }
        }

        public string VersionName
        {
            get { return versionName; }
        }

        public LicenseType LicenseType
        {
            get { return licenseType; }
        }

        public LicenseKey Key { get; set; }

        public bool IsMaintenenceFree { get; internal set; }

        public string TokenSerialNumber { get; internal set; }

        internal  NagType Nag { get; set; }

        internal bool Nagged { get; set; }

        public DateTime ExpirationDate { get; set; }
        

        #endregion //accessors

        #region methods

        /// <summary>
        /// determines if a given feature is available in the product
        /// </summary>
        /// <param name="featureName">the name of the feature, given by the FCN hash</param>
        /// <returns>true if the feature is present</returns>
        public bool IsFeatureEnabled(string featureName)
        {
            return features.Find(
                            delegate(Feature feature)
                            {
                                // String == compares ordinally, so matching is case-sensitive.
                                return (feature.Name == featureName);
                            }
            ) != null;
        }

        /// <summary>
        /// if a feature for a product exists, gets its key
        /// </summary>
        /// <param name="featureName">the name of the feature</param>
        /// <returns>the feature key, or null if the feature is missing or has no key</returns>
        public string GetFeatureKey(string featureName)
        {
            Feature f = features.Find(
                delegate(Feature feature) { return (feature.Name == featureName); });
            string featureKey = null;
            if (f != null)
            {
                featureKey = f.Key;
            }
            return featureKey;
        }
        #endregion //methods
        #region private methods

        /// <summary>
        /// extracts the product information from the xml element
        /// </summary>
        /// <requires>
        /// xeProduct is a product element
        /// </requires>
        private void ExtractFromXml(XmlElement xeProduct)
        {
            // The check uses the qualified name, so a prefixed element such as x:product is
            // rejected.
            if (xeProduct.Name != "product")
            {
                throw new ArgumentException("Can only build ProductLicense from product node, received " + xeProduct.Name);
            }

 
            XmlElement xeName = RequireChildNode(xeProduct, "name");
            XmlElement xeGuid = RequireChildNode(xeProduct, "guid");
            XmlElement xeVersion = RequireChildNode(xeProduct, "version");
            XmlElement xeVersionName = OptionalChildNode(xeProduct, "versionName");

            
            this.name = xeName.InnerText;
            // The Guid constructor throws on text it cannot parse, and the Version constructor
            // needs at least major.minor, so "1" alone makes it throw.
            this.guid = new Guid(xeGuid.InnerText);
            this.version = new Version(xeVersion.InnerText);
            // An explicit versionName always wins, and well-known names fill in only when it is
            // absent.
            if (xeVersionName != null)
            {
                this.versionName = xeVersionName.InnerText;
            }
            else
            {
                // only well-known versions are being tested for now.
                CheckWellKnownVersionNames();
            }
            // The union selects direct children of both kinds in document order, so plain and
            // keyed features keep their relative order.
            XmlNodeList nlFeatures = xeProduct.SelectNodes("feature | feature_key");
            foreach (XmlElement xeFeature in nlFeatures)
            {
                if (xeFeature.Name == "feature")
                {
                    // A plain feature contributes only its text as the name, with a null key.
                    features.Add(new Feature(xeFeature.InnerText, null));
                }
                else if (xeFeature.Name == "feature_key")
                {
                    // A feature_key must contain both name and key children, and missing either
                    // throws InvalidOperationException.
                    XmlElement fn = RequireChildNode(xeFeature, "name");
                    XmlElement fk = RequireChildNode(xeFeature, "key");
                    features.Add(new Feature(fn.InnerText, fk.InnerText));
                }
                else
                {
                    throw new Exception("Unexpected node: " + xeFeature.Name);
                }
            }
        }

        private void CheckWellKnownVersionNames()
        {
            // Only major and minor are compared: 2.0.5 gives "2008b", while 4.0 or any other guid
            // leaves versionName null, so ToString falls back to the numbers.
            if (this.guid == motoHawkGuid)
            {
                if ((version.Major == 1) && (version.Minor == 0))
                {
                    versionName = "2008a";
                }
                else if ((version.Major == 2) && (version.Minor == 0))
                {
                    versionName = "2008b";
                }
                else if ((version.Major == 3) && (version.Minor == 0))
                {
                    versionName = "2009a";
                }

            }


        }

        private XmlElement RequireChildNode(XmlElement xeParent, string name)
        {
            // The indexer returns the first direct child element with that name, or null if there
            // is none, and grandchildren are not searched.
            XmlElement ret = xeParent[name];
            if (ret == null)
            {
                throw new InvalidOperationException(string.Format(
                    "Malformed product node: expecting {0}.{1}", xeParent.Name, name));
            }
            return ret;
        }

        private XmlElement OptionalChildNode(XmlElement xeParent, string name)
        {
            // Same lookup as RequireChildNode, but a missing element yields null instead of an
            // exception.
            return xeParent[name];
        }
        #endregion //private methods
    }
}
