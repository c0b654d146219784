/*
 * Checks MachineInfo against this machine's own files: the processor name it reports must match
 * the first model name line of /proc/cpuinfo, and every identity element it writes must hold a
 * non-empty value equal to what Identifier returns for its class and property.
 */
using System.IO;
using System.Linq;
using System.Xml;

using LorlaVex.Licensing.Client.MachineInformation;
using Xunit;

namespace LorlaVex.Tests
{
    /// <summary>
    /// MachineInfo on this machine, through the WMI replacement.
    /// </summary>
    public class MachineInfoTests
    {
        /// <summary>
        /// The processor's model name as /proc/cpuinfo gives it, or null where it gives none.
        /// </summary>
        internal static string ProcessorName()
        {
            string line = File.ReadAllLines("/proc/cpuinfo").FirstOrDefault(l => l.StartsWith("model name"));
            // Keeps the trimmed text after the first colon, so "model name : X" gives "X".
            return line == null ? null : line.Substring(line.IndexOf(':') + 1).Trim();
        }

        [Fact]
        public void IdentityHoldsThisMachinesValuesAndLeavesOutWhatItLacks()
        {
            MachineInfo machineInfo = new MachineInfo();
            XmlDocument identity = machineInfo.GenerateIdentity();

            Assert.Equal(ProcessorName() ?? "", machineInfo.Identifier("Win32_Processor", "Name"));
            // Processor instances carry no ProcessorId property, so a property the machine lacks
            // is expected as an empty string.
            Assert.Equal("", machineInfo.Identifier("Win32_Processor", "ProcessorId"));
            foreach (XmlElement xeIdentity in identity.SelectNodes("/machine_info/identity"))
            {
                Assert.NotEqual("", xeIdentity["value"].InnerText);
                Assert.Equal(machineInfo.Identifier(xeIdentity["class"].InnerText, xeIdentity["property"].InnerText), xeIdentity["value"].InnerText);
            }
        }
    }
}
