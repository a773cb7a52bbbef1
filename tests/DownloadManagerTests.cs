/*
 * Tests DownloadManager against a local TestServer, covering XML and image downloads, null on a
 * 404, unzipping into a per-provider cache, trailer saving and URL encoding. It also covers the
 * folders ApplicationPath creates. Zip archives are built in memory, so each test controls exactly
 * which entries are served. Provider ids and file names carry a new GUID, so no two runs share
 * cache or temp files.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MetaVideoEditorEvolved.Helper.Tests
{
    public class DownloadManagerTests
    {
        /// <summary>
        /// Takes alternating entry names and contents; Zip("en.xml", "&lt;Data /&gt;") gives one
        /// entry, en.xml, holding those UTF-8 bytes.
        /// </summary>
        private static byte[] Zip(params string[] namesAndContents)
        {
            MemoryStream memory = new MemoryStream();
            using (ZipOutputStream zip = new ZipOutputStream(memory))
            {
                for (int i = 0; i < namesAndContents.Length; i += 2)
                {
                    zip.PutNextEntry(new ZipEntry(namesAndContents[i]));
                    byte[] data = Encoding.UTF8.GetBytes(namesAndContents[i + 1]);
                    zip.Write(data, 0, data.Length);
                }
            }
            // Read only after the using block, because disposing the ZipOutputStream finishes the
            // archive; MemoryStream.ToArray still works once the stream is closed.
            return memory.ToArray();
        }

        [Fact]
        public void RetrieveXmlWebRequestParsesTheDocumentAndSendsTheUserAgent()
        {
            using (TestServer server = new TestServer(new Dictionary<string, byte[]> { { "movie.xml", Encoding.UTF8.GetBytes("<movie><title>Alien</title></movie>") } }))
            {
                XDocument document = DownloadManager.RetrieveXmlWebRequest(server.BaseUrl + "movie.xml");

                Assert.Equal("Alien", document.Root.Element("title").Value);
                // The server keeps the User-Agent of the latest request, which here is the one
                // DownloadManager sent.
                Assert.Equal("MetaVideoEditorEvolved", server.UserAgent);
            }
        }

        [Fact]
        public void RetrieveImageReturnsTheServedImage()
        {
            MemoryStream png = new MemoryStream();
            using (Bitmap bitmap = new Bitmap(3, 2))
            {
                bitmap.Save(png, ImageFormat.Png);
            }
            using (TestServer server = new TestServer(new Dictionary<string, byte[]> { { "poster.png", png.ToArray() } }))
            {
                Image image = DownloadManager.RetrieveImage(server.BaseUrl + "poster.png");

                Assert.Equal(3, image.Width);
                Assert.Equal(2, image.Height);
            }
        }

        [Fact]
        public void AMissingUrlGivesNull()
        {
            using (TestServer server = new TestServer(new Dictionary<string, byte[]>()))
            {
                // Both calls get a 404 from the empty server and are expected to return null
                // rather than throw.
                Assert.Null(DownloadManager.RetrieveXmlWebRequest(server.BaseUrl + "missing.xml"));
                Assert.Null(DownloadManager.RetrieveImage(server.BaseUrl + "missing.png"));
            }
        }

        [Fact]
        public void UnzipXmlDocumentReturnsEachEntryThenAnswersFromTheCache()
        {
            // A fresh provider id keeps files cached by earlier runs from answering the first
            // call.
            string providerId = "helper-test-" + Guid.NewGuid();
            using (TestServer server = new TestServer(new Dictionary<string, byte[]> { { "all.zip", Zip("en.xml", "<Data />", "banners.xml", "<Banners />") } }))
            {
                Assert.Null(DownloadManager.UnzipXmlDocument(server.BaseUrl + "missing.zip", providerId));
                List<KeyValuePair<string, XDocument>> first = DownloadManager.UnzipXmlDocument(server.BaseUrl + "all.zip", providerId);
                List<KeyValuePair<string, XDocument>> second = DownloadManager.UnzipXmlDocument(server.BaseUrl + "all.zip", providerId);

                // The first result keeps the archive's entry order; the second is sorted before
                // comparing because the test does not fix its order.
                Assert.Equal(new[] { "en.xml:Data", "banners.xml:Banners" }, first.ConvertAll(e => e.Key + ":" + e.Value.Root.Name).ToArray());
                Assert.Equal(new[] { "banners.xml:Banners", "en.xml:Data" }, second.ConvertAll(e => e.Key + ":" + e.Value.Root.Name).OrderBy(s => s).ToArray());
                // Exactly three requests are expected across the three calls.
                Assert.Equal(3, server.Requests);
            }
        }

        [Fact]
        public void UnzipXmlDocumentRefusesAnEntryOutsideTheCacheFolder()
        {
            string escaped = "helper-test-" + Guid.NewGuid() + ".xml";
            // The entry name starts with "../", so extracting it as named would place it one
            // folder above the cache folder.
            using (TestServer server = new TestServer(new Dictionary<string, byte[]> { { "evil.zip", Zip("../" + escaped, "<Evil />") } }))
            {
                // The whole call is expected to return null, and no file with that name may appear
                // in the temp folder.
                Assert.Null(DownloadManager.UnzipXmlDocument(server.BaseUrl + "evil.zip", "helper-test-" + Guid.NewGuid()));
                Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), escaped)));
            }
        }

        [Fact]
        public void RetrieveTrailerWritesTheBytesAndLeavesAnExistingFile()
        {
            byte[] trailer = new byte[10000];
            new Random(1).NextBytes(trailer);
            string destination = Path.Combine(Path.GetTempPath(), "helper-test-" + Guid.NewGuid() + ".mov");
            string existing = Path.Combine(Path.GetTempPath(), "helper-test-" + Guid.NewGuid() + ".mov");
            // A file already at the destination must come through the download unchanged.
            File.WriteAllText(existing, "old");
            using (TestServer server = new TestServer(new Dictionary<string, byte[]> { { "trailer.mov", trailer } }))
            {
                DownloadManager.RetrieveTrailer(server.BaseUrl + "trailer.mov", destination);
                DownloadManager.RetrieveTrailer(server.BaseUrl + "trailer.mov", existing);
            }

            Assert.Equal(trailer, File.ReadAllBytes(destination));
            Assert.Equal("old", File.ReadAllText(existing));
        }

        [Fact]
        public void UrlEncodeEncodesSpacesAndReservedCharacters()
        {
            // Spaces become "+", while "&", "?" and "/" become %26, %3f and %2f, with lowercase
            // hex.
            Assert.Equal("the+matrix+%26+co%3f%2f", DownloadManager.UrlEncode("the matrix & co?/"));
        }

        [Fact]
        public void ApplicationPathCreatesItsFolders()
        {
            // Reading ApplicationPath is expected to have created both the AddIn and Logs folders
            // under CommonApplicationData.
            Assert.True(Directory.Exists(Path.Combine(ApplicationPath.CommonApplicationData, "AddIn")));
            Assert.Equal(Path.Combine(ApplicationPath.CommonApplicationData, "Logs"), ApplicationPath.Logs);
            Assert.True(Directory.Exists(ApplicationPath.Logs));
        }
    }
}
