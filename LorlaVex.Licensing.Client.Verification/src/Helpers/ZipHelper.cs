using System;
using System.IO;
using System.IO.Compression;

namespace LorlaVex.Licensing.Client.Verification.Helpers
{
    [System.Runtime.InteropServices.ComVisible(false)]
    public class ZipHelper : System.IDisposable
    {
        readonly string outputPath ;

        public ZipHelper()
        {
            // A new guid per instance gives each helper its own folder under the user's
            // application data, so concurrent instances do not share files.
            Guid id = Guid.NewGuid();
            outputPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"LorlaVex\LicenseVerification\CompressedLicenseFiles");
            outputPath = Path.Combine(outputPath, id.ToString());
            
            if (Directory.Exists(outputPath))
            {
                // Refuses to reuse an existing folder, since Dispose deletes this folder and
                // everything below it.
                throw new InvalidOperationException("temp directory already exists! " + outputPath);
            }
            Directory.CreateDirectory(outputPath);
        }

        /// <summary>
        /// Unzips a file to a known location and then returns the path to that location
        /// </summary>
        /// <param name="zippedPath">Path to zipped file</param>
        /// <returns>A path to unzipped contents</returns>
        public string UnzipFile(string zippedPath)
        {
            using (FileStream fs = File.OpenRead(zippedPath))
            {
                // The file stream stays open until decompression finishes and is closed whether or
                // not it throws.
                return UnzipStream(fs);
            }
        }

        /// <summary>
        /// Unzips a stream to an automatic temporary location.  Returns the new path for 
        /// future reference
        /// </summary>
        /// <param name="source">the compressed stream</param>
        /// <returns>the path of the unzipped file</returns>
        public string UnzipStream(Stream source)
        {
            const int chunksz = 4096;
            Guid id = Guid.NewGuid();
            // Each call writes a new uniquely named file with the uncompressed license extension
            // inside this helper's folder.
            string dfile = Path.Combine(outputPath, id.ToString()) + ".elic";

            //unzip from the input file to the temp file
            using (GZipStream gzIs = new GZipStream(source, CompressionMode.Decompress))
            {
                using (FileStream fs = File.Create(dfile))
                {
                    byte[] buffer = new byte[chunksz];
                    int count;
                    while ((count = gzIs.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        fs.Write(buffer, 0, count);
                    }
                }
            }
            return dfile;
        }

        public Stream UnzipStreamInMemory(Stream source)
        {
            const int chunksz = 4096;
            // The caller owns the returned stream; it is rewound to the start so it can be read at
            // once.
            MemoryStream ms = new MemoryStream();

            using (GZipStream gzIs = new GZipStream(source, CompressionMode.Decompress))
            {
                byte[] buffer = new byte[chunksz];
                int count;
                while ((count = gzIs.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ms.Write(buffer, 0, count);
                }
            }
            ms.Flush();
            ms.Seek(0, SeekOrigin.Begin);
            return ms;
        }

        public void Dispose()
        {
            // Removes every file unpacked by this instance; paths returned by UnzipStream are
            // invalid after this.
            if (Directory.Exists(outputPath))
            {
                Directory.Delete(outputPath, true); //cleanup :)
            }
        }

    

    }
}
