using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace LorlaVex.Licensing.Client.Verification
{
    /// <summary>
    /// Enum to help identifying the type of routing error, multiple errors can be
    /// expressed simultaneously
    /// </summary>
    [System.Flags]
    public enum ErrorStatusType : uint
    {
        /// <summary>
        /// no error
        /// </summary>
        ErrorClear = 0x00,

        /// <summary>
        /// Indicates that the code is not initialized, Probably because
        /// no product was included, licensing file was not found properly etc.
        /// </summary>
        NotInitialized = 0x1,

        /// <summary>
        /// Indicates that there was an error while the file was open or formatted improperly.
        /// </summary>
        FileReadErr = 0x2,

        /// <summary>
        /// Indicates that a license was found tampered.
        /// </summary>
        Tampered = 0x4,

        /// <summary>
        /// Indicates that the file is corrupted beyond 
        /// any recognizable way or did not have digital
        /// signing.
        /// </summary>
        InvalidLicense = 0x8,

        /// <summary>
        /// Indicates that no license file was found in the path specified.
        /// </summary>
        DirectoryNotFound = 0x10,

        /// <summary>
        /// Indicates that the stated paramaters supplied to
        /// the program was incorrect.
        /// This can indicate the wrong product identification
        /// or valid filename.
        /// </summary>
        InvalidInputs = 0x20

    };
}

namespace LorlaVex.Licensing.Client.Verification.Helpers
{
    #region License File Finder
    /// <summary>
    /// Scans the directory for the entire license file
    /// </summary>
    /// <remarks>This implementation is not thread safe. We suggest you implement a singleton
    /// methodology with this class to avoid multithreading problems.</remarks>
    [System.Runtime.InteropServices.ComVisible(false)]
    public class LicenseFileFinder
    {
        /// <summary>
        /// The common extensions for licensing files.
        /// </summary>
        public const string DefaultExtension = "elic";
        public const string DefaultCompressedExtension = "zlic";

        const string LicensePathEnvironmentVar = "LORLAVEX_LICENSE_DIR";

        /// <summary>
        /// the main registry key that holds the default search location for licenses.
        /// </summary>
        const string CustomKeyName = @"HKEY_LOCAL_MACHINE\Software\LorlaVex\licenses";

        /// <summary>
        /// in case one or all the products have individual search locations.
        /// </summary>
        const string ProductKeyName = @"HKEY_LOCAL_MACHINE\Software\LorlaVex\{0}\licenses";

        /// <summary>
        /// Registry key for data location.
        /// </summary>
        const string FileLocationValueName = "Path";

        /// <summary>
        /// Registry key for default file extension.
        /// </summary>
        const string FileExtensionValueName = "Ext";

        List<ProductInfo> products;
        string licenseFileLocation;
        string licenseFileExtension;
        string licenseFileExtensionComp;

        #region ctor


        /// <summary>
        /// Constructor which automatically scans the local directory for files.
        /// </summary>
        public LicenseFileFinder()
            : this(null, null, null)
        {
        }

        /// <summary>
        /// Constructor which includes product specific info.
        /// </summary>
        /// <param name="product"></param>
        public LicenseFileFinder(string product)
            : this(product, null, null)
        {
        }

        /// <summary>
        /// Constructor which includes a custom search location and extension.
        /// </summary>
        /// <param name="location"></param>
        /// <param name="extension"></param>
        public LicenseFileFinder(string location, string extension)
            : this(null, location, extension)
        {
        }


        #region ctor
        /// <summary>
        /// Constructor which includes product specific info.
        /// </summary>
        /// <param name="product"></param>
        /// <param name="location"></param>
        /// <param name="extension"></param>
        public LicenseFileFinder(string product, string location, string extension)
        {
            // The product list must exist before AddProduct runs below.
            products = new List<ProductInfo>();
            // Registry defaults are read first so the constructor arguments and environment
            // variable can override them.
            GetLicenseFileLocation();
            GetDefaultExtension();
            if (product != null)
            {
                // Each added product reads its own registry location and extension.
                AddProduct(product);
            }

            //look for license file location via (in this order) override parameter, LORLAVEX_LICENSE_DIR environment variable, or the registry
            if (location != null)
            {
                licenseFileLocation = location;
            }
            else
            {
                // Process scope is checked before user and then machine scope; the first that is
                // set wins, and an empty string still counts as set.
                string tempLocation = Environment.GetEnvironmentVariable(LicensePathEnvironmentVar, EnvironmentVariableTarget.Process);
                if (tempLocation != null)
                {
                    licenseFileLocation = tempLocation;
                }
                else
                {
                    tempLocation = Environment.GetEnvironmentVariable(LicensePathEnvironmentVar, EnvironmentVariableTarget.User);
                    if (tempLocation != null)
                    {
                        licenseFileLocation = tempLocation;
                    }
                    else
                    {
                        tempLocation = Environment.GetEnvironmentVariable(LicensePathEnvironmentVar, EnvironmentVariableTarget.Machine);
                        if (tempLocation != null)
                        {
                            licenseFileLocation = tempLocation;
                        }
                    }
                }
            }

            // A null extension keeps the registry value or the built-in default.
            if (extension != null)
            {
                licenseFileExtension = extension;
            }
            // The compressed extension is never read from the registry, only from this constant or
            // the property setter.
            licenseFileExtensionComp = DefaultCompressedExtension;
        }
        #endregion ctor
        ///<summary>
        /// reads registry value for the base license location.
        /// </summary>
        void GetLicenseFileLocation()
        {

            string defaultPath = Path.Combine(GetCommonProgramFilesPath(), "LorlaVex");
            // GetValue returns null when the key is missing and the default when only the value is
            // missing, so the null check covers both.
            licenseFileLocation = (string)Registry.GetValue(CustomKeyName, FileLocationValueName, defaultPath) ?? defaultPath;
        }

        /// <summary>
        /// reads registry value for the base extension.
        /// </summary>
        void GetDefaultExtension()
        {
            licenseFileExtension = (string)Registry.GetValue(CustomKeyName, FileExtensionValueName, DefaultExtension) ?? DefaultExtension;
        }

        private static string GetCommonProgramFilesPath()
        {
            // The x86 folder is tried first so 32-bit and 64-bit processes on a 64-bit system
            // resolve the same folder.
            string commonProgs = Environment.GetEnvironmentVariable("CommonProgramFiles(x86)");  //attempt to get the 32 bit folder of a 64 bit system first
            if (string.IsNullOrEmpty(commonProgs))
            {
                commonProgs = Environment.GetEnvironmentVariable("CommonProgramFiles");
            }

            if (string.IsNullOrEmpty(commonProgs))
            {
                commonProgs = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);
            }
            return commonProgs;
        }

        /// <summary>
        /// Get or Set the license file location.
        /// 
        /// Multiple directories can be separated by ';'.
        /// Please set this value before finding license files.
        /// </summary>
        public string LicenseFileLocation
        {
            get { return licenseFileLocation; }
            set { licenseFileLocation = value; }
        }

        /// <summary>
        /// Get or sets the file extension used for looking up license files.
        /// </summary>
        public string LicenseFileExtension
        {
            get { return licenseFileExtension; }
            set { licenseFileExtension = value; }
        }


        /// <summary>
        /// Get or sets the compressed file extension used for looking up license files.
        /// </summary>
        public string LicenseFileExtensionComp
        {
            get { return licenseFileExtensionComp; }
            set { licenseFileExtensionComp = value; }
        }
        #endregion

        #region Public Search Methods

        /// <summary>
        /// Gets a list of license files located in any of the search directories
        /// </summary>
        public List<string> GetLicenseFileNames(out ErrorStatusType status)
        {
            return InnerGetLicenseFileNames(licenseFileExtension, out status);
        }

        public List<string> GetLicenseFileNames(string location, out ErrorStatusType status)
        {
            List<string> list = new List<string>();
            status = ErrorStatusType.ErrorClear;

            // Searches only the given location, without the assembly folder or product locations.
            DirSearch(location, licenseFileExtension, list, ref status);

            return list;
        }

        public List<string> GetCompressedLicenseFiles(out ErrorStatusType status)
        {
            return InnerGetLicenseFileNames(licenseFileExtensionComp, out status);
        }


        /// <summary>
        /// Searches directories for license files of given extensions.
        /// </summary>
        /// <param name="extension">The file extension to look for</param>
        /// <param name="status">Error codes if any</param>
        /// <returns>A list of absolute file paths</returns>
        List<string> InnerGetLicenseFileNames(string extension, out ErrorStatusType status)
        {
            List<string> list = new List<string>();
            // Status flags accumulate across every searched directory, so one missing folder sets
            // DirectoryNotFound even when files were found elsewhere.
            status = ErrorStatusType.ErrorClear;

            //check main location
            DirSearch(licenseFileLocation, extension, list, ref status);

            //check assembly location directory
            System.Reflection.Assembly ass = System.Reflection.Assembly.GetEntryAssembly();
            // The entry assembly is null in some hosts such as unmanaged callers, and then this
            // folder is skipped.
            if (ass != null)
            {
                string assLocation = Path.GetDirectoryName(ass.Location);
                DirSearch(assLocation, extension, list, ref status);
            }

            //now search individual product locations
            foreach (ProductInfo pi in products)
            {
                // A product without its own registry values falls back to the shared location and
                // the requested extension.
                DirSearch(pi.Location ?? licenseFileLocation, pi.Extension ?? extension, list, ref status);
            }

            return list;
        }
        #endregion

        #region AddProduct
        /// <summary>
        /// Adds a specific product to the search routine to look for licensing
        /// instructions at product specific locations as well as global locations.
        /// </summary>
        /// <param name="productName"></param>
        public void AddProduct(string productName)
        {
            // The product name is inserted into the registry path unchanged.
            string keyName = string.Format(ProductKeyName, productName);
            string location = (string)Registry.GetValue(keyName, FileLocationValueName, null);
            string extension = (string)Registry.GetValue(keyName, FileExtensionValueName, null);

            products.Add(new ProductInfo(productName, location, extension));
        }

        #endregion


        #region private structure
        /// <summary>
        /// ProductInfo defines custom search instructions for individual
        /// off the shelf products.  For example, product FooBarApp might indicate
        /// the files would be FooBarApp.usr and should be located at c:\foo\bar\.
        /// This class lets you combine multiple different search locations into 
        /// a single (relatively) quick search methodology.
        /// </summary>
        struct ProductInfo
        {
            readonly string name;
            readonly string location;
            readonly string extension;

            /// <summary>
            /// Production constructor.  Allows for custom locations and extension links.
            /// </summary>
            /// <param name="name">The product name.  This is retrieved in ToString and
            /// not directly involved in searching.</param>
            /// <param name="location">The URI of the place to search.</param>
            /// <param name="extension">The extension to look for.</param>
            public ProductInfo(string name, string location, string extension)
            {
                this.name = name;
                this.location = location;
                this.extension = extension;
            }

            /// <summary>
            /// The product name.  This is used to retrieve product information from the registry.
            /// </summary>
            public string Name
            {
                get { return name; }
            }

            /// <summary>
            /// Get the specialized location to search for without considering any other search locations.  This
            /// may be a null reference.
            /// </summary>
            public string Location
            {
                get { return location; }
            }


            /// <summary>
            /// Get the extension of the files that this product potentially consumes.  For example, your app
            /// might have the name FooBar.usr, where .usr denotes "license files"
            /// </summary>
            public string Extension
            {
                get { return extension; }
            }
        }

        #endregion

        #region utility methods
        /// <summary>
        /// Method that performs the directory search across the OS's file system.
        /// </summary>
        /// <param name="path">The path to search in.</param>
        /// <param name="ext">The file extension to search for.</param>
        /// <param name="files">The storage area to keep all the fetched file names</param>
        void DirSearch(string path, string ext, List<string> files, ref ErrorStatusType status)
        {
            // The path may list several directories separated by ';'; empty entries fail
            // Directory.Exists and set DirectoryNotFound.
            string[] dirs = path.Split(';');

            foreach (string dir in dirs)
            {
                try
                {

                    //check if the directory exists
                    if (Directory.Exists(dir))
                    {
                        //get the files for the license file extensions
                        foreach (string fileName in Directory.GetFiles(dir, string.Format("*.{0}", ext)))
                        {
                            // Skips files already found, since the main, assembly and product
                            // locations may overlap.
                            if (!files.Contains(fileName))
                            {
                                files.Add(fileName);
                            }
                        }

                        //recurse through all directories as well
                        foreach (string d in Directory.GetDirectories(dir))
                        {
                            // Searches all subdirectories with no depth limit.
                            DirSearch(d, ext, files, ref status);
                        }
                    }
                    else
                    {
                        status |= ErrorStatusType.DirectoryNotFound;
                    }
                }
                catch (System.Exception)
                {
                    // Any access or IO error in one directory is recorded and the search moves on
                    // to the next entry.
                    status |= ErrorStatusType.FileReadErr;
                }
            }
        }
        #endregion

       
    }
    #endregion
}
