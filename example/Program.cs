/*
 * Runs one DownloadManager call chosen by the first argument on the URL or text in the second,
 * turns the result into one printable line and prints it, then prints where the trace log was
 * written. The tracer gets its file name and verbose level before any call, so every job logs to
 * the same file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Xml.Linq;
using MetaVideoEditorEvolved.Helper;

namespace Example
{
    /// <summary>
    /// Calls one DownloadManager job named on the command line and prints what came back
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Every job needs a verb and at least one more argument; otherwise the usage line is
            // printed and the exit code is 2 instead of 0.
            if (args.Length < 2)
            {
                Console.WriteLine("usage: Example.exe xml URL | image URL | zip URL providerId | trailer URL destination | encode TEXT");
                return 2;
            }
            Tracer.TracerInstance.FileName = "example";
            Tracer.TracerInstance.Level = TracerLevel.Verbose;
            object result = null;
            switch (args[0])
            {
                case "xml":
                    result = DownloadManager.RetrieveXmlWebRequest(args[1]);
                    break;
                case "image":
                    Image image = DownloadManager.RetrieveImage(args[1]);
                    // A null image stays null so the fallback message is printed; a 3 by 2 image
                    // prints as "3x2".
                    result = image == null ? null : string.Format("{0}x{1}", image.Width, image.Height);
                    break;
                case "zip":
                    List<KeyValuePair<string, XDocument>> entries = DownloadManager.UnzipXmlDocument(args[1], args[2]);
                    if (entries != null)
                    {
                        List<string> lines = new List<string>();
                        foreach (KeyValuePair<string, XDocument> entry in entries)
                        {
                            // Each entry prints as its name and root element, for example "en.xml:
                            // <Data>".
                            lines.Add(string.Format("{0}: <{1}>", entry.Key, entry.Value.Root.Name));
                        }
                        result = string.Join(Environment.NewLine, lines);
                    }
                    break;
                case "trailer":
                    DownloadManager.RetrieveTrailer(args[1], args[2]);
                    // Reports the size of whatever file is at the destination after the call; the
                    // tests expect an existing destination to be left as it was, so the size can
                    // belong to the earlier file.
                    result = File.Exists(args[2]) ? string.Format("{0}: {1} bytes", args[2], new FileInfo(args[2]).Length) : null;
                    break;
                case "encode":
                    result = DownloadManager.UrlEncode(args[1]);
                    break;
            }
            // An unknown verb leaves result null and also ends here, with exit code 0.
            Console.WriteLine(result ?? "The call returned nothing");
            Console.WriteLine("Log: " + Path.Combine(ApplicationPath.Logs, Tracer.TracerInstance.FileName + ".txt"));
            return 0;
        }
    }
}
