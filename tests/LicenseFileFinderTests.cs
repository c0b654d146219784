/*
 * Tests LicenseFileFinder on a small tree built fresh for each test. Folder a holds .elic files at
 * two depths plus one .zlic and one .xml, and folder b holds one .elic. xUnit makes a new instance
 * per test, so the constructor builds the tree and Dispose deletes it. Found paths are compared as
 * sorted names relative to the temporary root, so the finder's own order does not matter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using LorlaVex.Licensing.Client.Verification;
using LorlaVex.Licensing.Client.Verification.Helpers;
using Xunit;

namespace LorlaVex.Tests
{
    /// <summary>
    /// Where LicenseFileFinder looks for licence files, and what it takes.
    /// </summary>
    public class LicenseFileFinderTests : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps concurrent test runs from sharing a tree.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public LicenseFileFinderTests()
        {
            Directory.CreateDirectory(Path.Combine(this.folder, "a", "sub"));
            Directory.CreateDirectory(Path.Combine(this.folder, "b"));
            foreach (string file in new[] { "a/one.elic", "a/sub/two.elic", "a/three.zlic", "a/four.xml", "b/five.elic" })
            {
                File.WriteAllText(Path.Combine(this.folder, file), "");
            }
        }

        public void Dispose()
        {
            Directory.Delete(this.folder, true);
        }

        private string[] Names(List<string> files)
        {
            // Cutting the root length plus one drops the root and its separator:
            // "<root>/a/one.elic" becomes "a/one.elic". The expected names use '/', matching the
            // platform's separator.
            return files.Select(f => f.Substring(this.folder.Length + 1)).OrderBy(f => f).ToArray();
        }

        [Fact]
        public void FindsEachFileOnceInListedFoldersAndSubfolders()
        {
            string a = Path.Combine(this.folder, "a");
            // Folder a is listed twice, and subfolders are searched, yet each file must come back
            // once. A null extension yields the .elic files.
            LicenseFileFinder finder = new LicenseFileFinder(a + ";" + Path.Combine(this.folder, "b") + ";" + a, null);
            ErrorStatusType status;

            Assert.Equal(new[] { "a/one.elic", "a/sub/two.elic", "b/five.elic" }, this.Names(finder.GetLicenseFileNames(out status)));
            Assert.Equal(ErrorStatusType.ErrorClear, status);
            // Compressed licences are the .zlic files and are kept apart from the plain ones.
            Assert.Equal(new[] { "a/three.zlic" }, this.Names(finder.GetCompressedLicenseFiles(out status)));
            // Passing "xml" as the extension picks four.xml instead of the .elic files.
            Assert.Equal(new[] { "a/four.xml" }, this.Names(new LicenseFileFinder(a, "xml").GetLicenseFileNames(out status)));

            // A missing folder anywhere in the list sets DirectoryNotFound, even though folder a
            // exists.
            finder.GetLicenseFileNames(a + ";" + Path.Combine(this.folder, "missing"), out status);
            Assert.Equal(ErrorStatusType.DirectoryNotFound, status);
        }

        [Fact]
        public void EnvironmentVariableNamesTheFolderUnlessOneIsGiven()
        {
            try
            {
                // Environment variables are process-wide, so the finally block clears it for the
                // tests that follow.
                Environment.SetEnvironmentVariable("LORLAVEX_LICENSE_DIR", Path.Combine(this.folder, "b"));
                ErrorStatusType status;

                Assert.Equal(new[] { "b/five.elic" }, this.Names(new LicenseFileFinder().GetLicenseFileNames(out status)));
                // A folder given to the constructor takes precedence over the variable, which
                // still points at b.
                Assert.Equal(new[] { "a/one.elic", "a/sub/two.elic" },
                    this.Names(new LicenseFileFinder(Path.Combine(this.folder, "a"), null).GetLicenseFileNames(out status)));
            }
            finally
            {
                Environment.SetEnvironmentVariable("LORLAVEX_LICENSE_DIR", null);
            }
        }
    }
}
