using System;
using System.Collections.Generic;

namespace LorlaVex.Licensing.Client.NodeLockedRequestGenerator.Model
{
    /// <summary>
    /// Information about the product for which license is requested.
    /// </summary>
    public class Product
    {
        #region Fields

        private string name;
        private Version version;
        /// <summary>
        /// Created in the constructor and never replaced, so Features is never null and callers add
        /// to it directly.
        /// </summary>
        private List<string> features;

        #endregion Fields

        #region API

        /// <summary>
        /// Name and Version start null until set by the caller.
        /// </summary>
        public Product()
        {
            name = null;
            version = null;
            features = new List<string>();
        }

        /// <summary>
        /// Product name.
        /// </summary>
        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        /// <summary>
        /// Product version.
        /// </summary>
        public Version Version
        {
            get { return version; }
            set { version = value; }
        }

        /// <summary>
        /// Requested specific features of the product.
        /// Enumerable of Strings.
        /// </summary>
        public IList<string> Features
        {
            get { return features;  }
        }

        #endregion API
    }
}
