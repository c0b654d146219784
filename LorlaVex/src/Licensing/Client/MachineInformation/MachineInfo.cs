/*
 * Collects hardware identifiers through WMI and writes them as XML for license matching.
 * GenerateIdentity either creates a document with a machine_info root or fills a given element,
 * calling AddIdentity for a fixed list of class and property pairs. AddIdentity asks Identifier
 * for a string and, when it is non-empty, DoAddIdentity appends an identity element holding class,
 * property and value children. Identifier reads instances from GetManagementObject, which queries
 * each WMI class at most once per MachineInfo object and keeps the collection in a shared cache.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Xml;

namespace LorlaVex.Licensing.Client.MachineInformation
{
    /// <summary>
    ///   Extracts machine identification parameters.
    /// </summary>
    public class MachineInfo
    {
        #region Fields

        // wmi class names
        private const string CLS_WIN32_PROCESSOR = "Win32_Processor";
        private const string CLS_WIN32_BIOS = "Win32_BIOS";
        private const string CLS_WIN32_DISKDRIVE = "Win32_DiskDrive";
        private const string CLS_WIN32_BASEBOARD = "Win32_BaseBoard";
        private const string CLS_WIN32_VIDEO = "Win32_VideoController";
        private const string CLS_WIN32_NET = "Win32_NetworkAdapterConfiguration";

        /// <summary>
        /// Keyed by WMI class name with the default case-sensitive string comparison and filled
        /// lazily by GetManagementObject. Nothing removes entries, so an instance keeps reusing the
        /// collection from its first query of each class.
        /// </summary>
        private Dictionary<string, ManagementObjectCollection> cache; // cache results

        #endregion Fields

        #region Public

        /// <summary>
        ///   Initializes a new instance of the MachineInfo class.
        /// </summary>
        public MachineInfo()
        {
            cache = new Dictionary<string, ManagementObjectCollection>();
        }

        /// <summary>
        ///   Generates the document to match licenses.
        /// </summary>
        /// <returns>XML document of matching information.</returns>
        public XmlDocument GenerateIdentity()
        {
            XmlDocument xdIdentity = new XmlDocument();
            XmlElement xeCurrent = xdIdentity.CreateElement("machine_info");
            xdIdentity.AppendChild(xeCurrent);
            GenerateIdentity(xeCurrent);
            return xdIdentity;
        }

        /// <summary>
        ///   Generates the document to match licenses and adds it to
        ///   the parent XML node specified.
        /// </summary>
        /// <param name="parent">XML node where the identity information
        /// should be added.</param>
        public void GenerateIdentity(XmlElement parent)
        {
            // Identities are appended in this call order, and a pair whose value is empty or
            // unreadable adds nothing, so the result holds between zero and twelve identity
            // elements. The twelve calls touch only four WMI classes, so the cache limits them to
            // four GetInstances queries.
            AddIdentity(parent, CLS_WIN32_PROCESSOR, "UniqueId");
            AddIdentity(parent, CLS_WIN32_PROCESSOR, "ProcessorId");
            AddIdentity(parent, CLS_WIN32_PROCESSOR, "Name");
            AddIdentity(parent, CLS_WIN32_PROCESSOR, "Manufacturer");
            AddIdentity(parent, CLS_WIN32_DISKDRIVE, "Model");
            AddIdentity(parent, CLS_WIN32_DISKDRIVE, "Manufacturer");
            AddIdentity(parent, CLS_WIN32_DISKDRIVE, "Signature");
            AddIdentity(parent, CLS_WIN32_BASEBOARD, "Model");
            AddIdentity(parent, CLS_WIN32_BASEBOARD, "Manufacturer");
            AddIdentity(parent, CLS_WIN32_BASEBOARD, "Name");
            AddIdentity(parent, CLS_WIN32_BASEBOARD, "SerialNumber");
            AddIdentity(parent, CLS_WIN32_VIDEO, "Name");
        }

        #endregion Public

        #region Private

        /// <summary>
        /// Works like the two-argument overload, except that the instance is chosen by the gate
        /// property checked in the three-argument Identifier.
        /// </summary>
        private void AddIdentity(XmlElement xeElement, string wmiClass,
            string wmiProperty, string mustBeTrue)
        {
            string value = Identifier(wmiClass, wmiProperty, mustBeTrue);
            if (!string.IsNullOrEmpty(value))
            {
                DoAddIdentity(xeElement, wmiClass, wmiProperty, value);
            }
        }

        private void AddIdentity(XmlElement xeElement, string wmiClass,
            string wmiProperty)
        {
            string value = Identifier(wmiClass, wmiProperty);
            if (!string.IsNullOrEmpty(value))
            {
                DoAddIdentity(xeElement, wmiClass, wmiProperty, value);
            }
        }

        private void DoAddIdentity(XmlElement xeElement, string wmiClass,
            string wmiProperty, string value)
        {
            // For example, the class Win32_BaseBoard with the property SerialNumber yields an
            // identity whose class, property and value children appear in that order. The finished
            // element is attached to xeElement last.
            XmlElement xeIdentity = xeElement.OwnerDocument.CreateElement("identity");
            XmlElement xeClass = xeElement.OwnerDocument.CreateElement("class");
            XmlElement xeProperty = xeElement.OwnerDocument.CreateElement("property");
            XmlElement xeValue = xeElement.OwnerDocument.CreateElement("value");
            xeIdentity.AppendChild(xeClass);
            xeIdentity.AppendChild(xeProperty);
            xeIdentity.AppendChild(xeValue);
            xeClass.InnerText = wmiClass;
            xeProperty.InnerText = wmiProperty;
            xeValue.InnerText = value;
            xeElement.AppendChild(xeIdentity);
        }

        /// <summary>
        ///   Extracts the specified WMI class attribute.
        /// </summary>
        /// <param name="wmiClass">WMI Class name where the
        /// attribute belongs.</param>
        /// <param name="wmiProperty">Property to extract.</param>
        /// <param name="wmiMustBeTrue">WMI must return True for
        /// this property to be extracted and returned.</param>
        public string Identifier(string wmiClass, string wmiProperty, string wmiMustBeTrue)
        {
            String result = "";
            try
            {
                ManagementObjectCollection moc = GetManagementObject(wmiClass);
                foreach (ManagementObject mo in moc)
                {
                    // The gate property is read outside the inner try, so a missing or null gate
                    // throws to the outer catch. That ends the whole search and returns an empty
                    // string even when a later instance would match. An instance is selected only
                    // when the gate text is exactly True.
                    if (mo[wmiMustBeTrue].ToString() == "True" && result == "")
                    {
                        // A failed read of the wanted property on a matching instance is
                        // swallowed, and the loop moves on to the next instance.
                        try
                        {
                            result = mo[wmiProperty].ToString();
                            break;
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed query or enumeration is only written to the console. The caller gets an
                // empty string, which AddIdentity treats as no value.
                Console.WriteLine(ex.Message);

            }
            return result;
        }

        public string Identifier(string wmiClass, string wmiProperty)
        {
            String result = "";
            try
            {
                ManagementObjectCollection moc = GetManagementObject(wmiClass);
                foreach (ManagementObject mo in moc)
                {
                    if (result == "")
                    {
                        try
                        {
                            // Returns the value from the first instance whose property reads
                            // without throwing. A null value makes ToString throw, the empty catch
                            // swallows it, and that instance is skipped.
                            result = mo[wmiProperty].ToString();
                            break;
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);

            }
            return result;
        }

        private ManagementObjectCollection GetManagementObject(string wmiClass)
        {
            // attempt to extract from cache first
            ManagementObjectCollection moc;
            // On a miss the class is queried and stored. If ManagementClass or GetInstances
            // throws, nothing is cached, so the next call for that class queries again.
            if (!cache.TryGetValue(wmiClass, out moc))
            {
                // form the WMI query
                ManagementClass mc = new ManagementClass(wmiClass);
                moc = mc.GetInstances();
                cache.Add(wmiClass, moc);
            }
            return moc;
        }

        #endregion Private
    }
}
