/*
 * Holds one licensed feature as a name and a key, both changeable after construction through their
 * setters.
 */
namespace LorlaVex.Licensing.Client.Verification.Model
{
    /// <summary>
    /// class to store a feature
    /// </summary>
    class Feature
    {
        #region fields
        private string name;
        /// <summary>
        /// Null for features that ProductLicense reads from a plain feature element, which has no
        /// key.
        /// </summary>
        private string key;
        #endregion
        #region ctor
        public Feature(string name, string key)
        {
            this.name = name;
            this.key = key;
        }
        #endregion
        #region properties
        public string Name
        {
            get
            {
                return name;
            }
            set
            {
                name = value;
            }
        }
        public string Key
        {
            get
            {
                return key;
            }
            set
            {
                key = value;
            }
        }
        #endregion

        /// <summary>
        /// A feature named Export, for example, renders as "{Feature: Export}".
        /// </summary>
        override public string ToString()
        {
            return "{Feature: " + name + "}";
        }
    }
}
