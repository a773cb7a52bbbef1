/*
 * Downloads web resources over HTTP and turns them into images, XML documents, files on disk, or a
 * list of XML documents unpacked from a zip. Every download goes through RetrieveFile, which sets
 * the user agent, a 20 second timeout and the default proxy. Each caller retries it once on any
 * exception and closes the response when done. Failures are logged through Tracer and answered
 * with null, or, for RetrieveTrailer, by returning without a result. UnzipXmlDocument keeps the
 * unpacked files in a temp folder named after the provider, answers from it for a day, and uses
 * GetEntryPath to keep each entry inside that folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using System.Xml;
using System.Drawing;
using System.Xml.XPath;
using System.Threading;
using System.IO;
using ICSharpCode.SharpZipLib;
using ICSharpCode.SharpZipLib.Zip;
using System.Web;

namespace MetaVideoEditorEvolved.Helper
{
    public class DownloadManager
    {
        /// <summary>
        /// Get a WebResponse from a Url
        /// </summary>
        public static WebResponse RetrieveFile(string url)
        {
            // WebRequest.Create picks the request class from the url scheme, so this cast only
            // holds for http and https urls; any other scheme throws InvalidCastException here.
            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(url);
            webRequest.UserAgent = "MetaVideoEditorEvolved";
            // The timeout is in milliseconds, so GetResponse gives up after 20 seconds.
            webRequest.Timeout = 20000;
            webRequest.Proxy = WebRequest.DefaultWebProxy;
            webRequest.Proxy.Credentials = CredentialCache.DefaultNetworkCredentials;

            // The caller owns the returned response and must close it. A 4xx or 5xx status makes
            // GetResponse throw WebException rather than return.
            return webRequest.GetResponse();
        }

        /// <summary>
        /// Get a Image from a Url
        /// </summary>
        public static Image RetrieveImage(string url)
        {
            Tracer.TracerInstance.TraceInformation(string.Format("Start download the url : {0}", url));
            DateTime start = DateTime.Now;
            WebResponse webResponse = null;
            try
            {
                // A first failure of any kind is retried once. If the second attempt also throws,
                // it reaches the outer catch and the method returns null.
                try
                {
                    webResponse = RetrieveFile(url);
                }
                catch
                {
                    webResponse = RetrieveFile(url);
                }
                if (webResponse != null)
                {
                    Tracer.TracerInstance.TraceInformation(string.Format("End download the url : {0} - Time elapsed : {1}", url, DateTime.Now.Subtract(start)));
                    // GDI+ reads the stream for as long as the image lives, so the image is built
                    // from a copy and the response is closed in the finally block.
                    MemoryStream memory = new MemoryStream();
                    webResponse.GetResponseStream().CopyTo(memory);
                    // Rewind so Image.FromStream reads from the first byte, not from the end where
                    // CopyTo left the position.
                    memory.Position = 0;
                    return Image.FromStream(memory);
                }
            }
            catch (Exception ex)
            {
                Tracer.TracerInstance.TraceError(ex);
            }
            finally
            {
                if (webResponse != null)
                {
                    webResponse.Close();
                }
            }
            // Reached when the download or the image decoding failed, so callers must handle null.
            return null;
        }

        /// <summary>
        /// Get a Xml from a Url
        /// </summary>
        public static XDocument RetrieveXmlWebRequest(string url)
        {
            Tracer.TracerInstance.TraceInformation(string.Format("Start download the url : {0}", url));
            WebResponse webResponse = null;
            try
            {
                DateTime start = DateTime.Now;
                try
                {
                    webResponse = RetrieveFile(url);
                }
                catch
                {
                    webResponse = RetrieveFile(url);
                }
                using (Stream file = webResponse.GetResponseStream())
                {
                    // The whole body is read into a string before parsing. Malformed XML therefore
                    // throws in Parse, and the method logs it and returns null.
                    XDocument result = XDocument.Parse(new StreamReader(file).ReadToEnd());
                    file.Close();
                    Tracer.TracerInstance.TraceInformation(string.Format("End download the url : {0} - Time elapsed : {1}", url, DateTime.Now.Subtract(start)));
                    return result;
                }
            }
            catch (Exception ex)
            {
                Tracer.TracerInstance.TraceError(ex);
                // The finally block still closes the response after either return.
                return null;
            }
            finally
            {
                if (webResponse != null)
                {
                    webResponse.Close();
                }
            }
        }

        /// <summary>
        /// Get a XDocument Collection from a Zip appear on the url
        /// </summary>
        public static List<KeyValuePair<string, XDocument>> UnzipXmlDocument(string url, string providerId)
        {
            string cache = null;
            try
            {
                List<KeyValuePair<string, XDocument>> result = new List<KeyValuePair<string, XDocument>>();
                // The cache key is the temp folder plus providerId only. Two different urls given
                // the same providerId share one cache folder.
                string path = Path.Combine(Path.GetTempPath(), providerId);
                if (Directory.Exists(path))
                {
                    // If the folder is older than a day
                    if (Directory.GetCreationTime(path) < DateTime.Now.AddDays(-1))
                    {
                        // For example, a folder created 30 hours ago is older than now minus one
                        // day, so it is deleted and the zip is downloaded again. A folder created
                        // 2 hours ago is read back below instead.
                        Directory.Delete(path, true);
                    }
                    else
                    {
                        DirectoryInfo di = new DirectoryInfo(path);
                        foreach (FileInfo fi in di.GetFiles())
                        {
                            // Every file in the folder is parsed as XML and keyed by its file
                            // name. A file that does not parse throws, and the method returns
                            // null.
                            result.Add(new KeyValuePair<string, XDocument>(fi.Name, XDocument.Parse(File.ReadAllText(fi.FullName))));
                        }
                        Tracer.TracerInstance.TraceSuccessOperation(string.Format("This file ({0}) is already downloaded today", url));
                        return result;
                    }
                }
                // The folder's creation time set here is what the one-day check above measures on
                // later calls.
                Directory.CreateDirectory(path);
                // The folder is made by this call, so a failed download or unzip deletes it instead
                // of leaving it to answer as the cache for a day.
                cache = path;
                Tracer.TracerInstance.TraceInformation(string.Format("Start download the url : {0}", url));
                DateTime start = DateTime.Now;
                WebResponse webResponse = null;
                try
                {
                    webResponse = RetrieveFile(url);
                }
                catch
                {
                    webResponse = RetrieveFile(url);
                }
                if (webResponse != null)
                {
                    // Closing the zip stream closes the response too, also when an entry fails.
                    using (ZipInputStream zin = new ZipInputStream(webResponse.GetResponseStream()))
                    {
                        // Entries come in archive order. GetNextEntry returns null after the last
                        // one, which ends the loop.
                        ZipEntry entry = zin.GetNextEntry();
                        while (entry != null)
                        {
                            string entryPath = GetEntryPath(path, entry.Name);
                            using (FileStream streamWriter = new FileStream(entryPath, FileMode.Create, FileAccess.Write))
                            {
                                int size;
                                byte[] data = new byte[4096];
                                while (true)
                                {
                                    // Read returns 0 at the end of the current entry, not of the
                                    // whole archive, so this only ends the copy of one entry.
                                    size = zin.Read(data, 0, data.Length);
                                    if (size > 0)
                                    {
                                        streamWriter.Write(data, 0, size);
                                    }
                                    else
                                    {
                                        break;
                                    }
                                }
                            }
                            // The file is read back after the using block has closed it. The
                            // result keeps archive order and is keyed by entry name.
                            result.Add(new KeyValuePair<string, XDocument>(entry.Name, XDocument.Parse(File.ReadAllText(entryPath))));
                            entry = zin.GetNextEntry();
                        }
                    }
                }
                Tracer.TracerInstance.TraceInformation(string.Format("End download the url : {0} - Time elapsed : {1}", url, DateTime.Now.Subtract(start)));
                return result;
            }
            catch (Exception ex)
            {
                Tracer.TracerInstance.TraceError("Exception in the unzipXmlDocument for " + url, ex);
                if (cache != null)
                {
                    Directory.Delete(cache, true);
                }
                return null;
            }
        }

        /// <summary>
        /// Resolve the path of a zip entry inside the given folder
        /// </summary>
        private static string GetEntryPath(string folder, string entryName)
        {
            // The trailing separator is trimmed and then one is added, so the prefix always ends
            // in a separator. Without it, the folder C:\Temp\abc would also match
            // C:\Temp\abcd\x.xml.
            string basePath = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(Path.Combine(basePath, entryName));
            // For example, the entry ..\a.xml under C:\Temp\p resolves to C:\Temp\a.xml, fails
            // this test and throws. UnzipXmlDocument then deletes the folder and returns null. The
            // comparison ignores case, as Windows paths do.
            if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException(string.Format("The zip entry ({0}) is outside the target folder", entryName));
            }
            return fullPath;
        }

        /// <summary>
        /// Download a file from the Url to a Path
        /// </summary>
        public static void RetrieveTrailer(string url, string destination)
        {
            Tracer.TracerInstance.TraceInformation(string.Format("Start download the url : {0}", url));
            DateTime start = DateTime.Now;
            WebResponse webResponse = null;
            try
            {
                try
                {
                    webResponse = RetrieveFile(url);
                }
                catch
                {
                    webResponse = RetrieveFile(url);
                }
                if (webResponse != null)
                {
                    Stream streamResponse = webResponse.GetResponseStream();
                    // CreateNew throws IOException if the destination already exists. The catch
                    // below logs it, and the existing file is left unchanged.
                    using (FileStream fileStream = new FileStream(destination, FileMode.CreateNew))
                    {
                        int size;
                        byte[] data = new byte[4096];
                        while (true)
                        {
                            size = streamResponse.Read(data, 0, data.Length);
                            // On the final pass size is 0, so this write adds nothing before the
                            // loop ends.
                            fileStream.Write(data, 0, size);
                            if (size <= 0)
                            {
                                break;
                            }
                        }
                    }
                    Tracer.TracerInstance.TraceInformation(string.Format("End download the url : {0} - Time elapsed : {1}", url, DateTime.Now.Subtract(start)));
                }
            }
            catch (Exception ex)
            {
                Tracer.TracerInstance.TraceError(ex);
            }
            finally
            {
                if (webResponse != null)
                {
                    webResponse.Close();
                }
            }
        }

        /// <summary>
        /// Encode the special characters for use in a URL
        /// </summary>
        public static string UrlEncode(string url)
        {
            // HttpUtility encodes spaces as '+' and reserved characters as %XX, so "a b&c" becomes
            // "a+b%26c". Pass a single query value here, not a whole url, whose slashes and colon
            // would be encoded too.
            return HttpUtility.UrlEncode(url);
        }
    }

}
