// Stand-in for the plug-in update service: a console program on HttpListener, bound to 127.0.0.1,
// that answers the SOAP call GetLatestVersion with the version given on its command line and serves
// that version's update zip, made from the files of a folder.
// Run: mono UpdateService.exe <port> <version> <package folder>
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace UpdateService
{
    internal static class Program
    {
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace Tempuri = "http://tempuri.org/";

        private static void Main(string[] args)
        {
            string version = args[1];
            byte[] package = Zip(args[2]);
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", args[0]));
                listener.Start();
                Console.WriteLine("UpdateService listening on http://127.0.0.1:{0}/", args[0]);
                while (true)
                {
                    var context = listener.GetContext();
                    byte[] body;
                    if (context.Request.HttpMethod == "POST")
                    {
                        context.Response.ContentType = "text/xml; charset=utf-8";
                        body = Encoding.UTF8.GetBytes(Answer(context.Request, version).ToString());
                    }
                    else if (context.Request.Url.AbsolutePath == "/BelraNor/" + version + ".zip")
                    {
                        context.Response.ContentType = "application/zip";
                        body = package;
                    }
                    else
                    {
                        context.Response.StatusCode = 404;
                        body = new byte[0];
                    }
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            }
        }

        /// <summary>
        /// The latest version of the plug-in the request names; no result for another plug-in.
        /// </summary>
        private static XDocument Answer(HttpListenerRequest request, string version)
        {
            XDocument call;
            using (var reader = new StreamReader(request.InputStream))
            {
                call = XDocument.Load(reader);
            }
            var response = new XElement(Tempuri + "GetLatestVersionResponse");
            if ((string)call.Root.Element(Soap + "Body").Element(Tempuri + "GetLatestVersion").Element(Tempuri + "plugin") == "BelraNor")
            {
                response.Add(new XElement(Tempuri + "GetLatestVersionResult", new XElement(Tempuri + "Version", version),
                    new XElement(Tempuri + "Url", request.Url.GetLeftPart(UriPartial.Authority) + "/BelraNor/" + version + ".zip"),
                    new XElement(Tempuri + "ReleaseNotes", "Stand-in release " + version)));
            }
            return new XDocument(new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap),
                new XElement(Soap + "Body", response)));
        }

        private static byte[] Zip(string folder)
        {
            using (var stream = new MemoryStream())
            {
                using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
                {
                    foreach (var file in Directory.GetFiles(folder))
                    {
                        using (var entry = zip.CreateEntry(Path.GetFileName(file)).Open())
                        {
                            var bytes = File.ReadAllBytes(file);
                            entry.Write(bytes, 0, bytes.Length);
                        }
                    }
                }
                return stream.ToArray();
            }
        }
    }
}
