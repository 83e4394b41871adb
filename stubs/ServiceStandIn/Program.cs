// Stand-in for the maker's online services, which can't be had here: update metadata and
// changelog (updates.example), project upload (uploads.example: pexists, pupload), error reports
// (errorreports.example) and the Bluetooth device list (service.example). It binds to 127.0.0.1
// only and keeps everything in a data folder, under the host name the programs use:
//   GET  /<host>/<path>            serves the file <data>/<host>/<path> (metadata, changelog, installer)
//   GET  /<host>/<dir>/pexists?filename=X
//                                  "true" when <data>/<host>/<dir>/uploads/X exists, else "false"
//   POST multipart/form-data to /<host>/<dir>/<name>
//                                  stores each file field as <data>/<host>/<dir>/uploads/<file name>
//   POST anything else to /<host>/<path>
//                                  stores the body as <data>/<host>/<path>/<time>_<X-File-Name or body.txt>
// The programs are pointed at it by ZENNORIO_SERVICE_URL=http://127.0.0.1:<port>/ (Zennorio.Utils.ServiceUrl).
// Start: mono ServiceStandIn.exe <data folder> [port, default 8765]
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace ServiceStandIn
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("Usage: ServiceStandIn.exe <data folder> [port]");
                return 2;
            }
            var dataDirPath = Path.GetFullPath(args[0]);
            var port = args.Length > 1 ? int.Parse(args[1], CultureInfo.InvariantCulture) : 8765;
            Directory.CreateDirectory(dataDirPath);

            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/");
            listener.Start();
            Console.WriteLine("Listening on http://127.0.0.1:" + port + "/, data in " + dataDirPath);
            while (true)
            {
                var context = listener.GetContext();
                try
                {
                    Handle(context, dataDirPath);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex);
                    try { Reply(context, 500, ex.Message); } catch { }
                }
            }
        }

        private static void Handle(HttpListenerContext context, string dataDirPath)
        {
            var request = context.Request;
            var relativePath = Uri.UnescapeDataString(request.Url.AbsolutePath).TrimStart('/');
            var localPath = Path.GetFullPath(Path.Combine(dataDirPath, relativePath.Replace('/', Path.DirectorySeparatorChar)));
            if (!localPath.StartsWith(dataDirPath, StringComparison.Ordinal))
            {
                Reply(context, 403, "Forbidden");
                return;
            }
            Console.WriteLine(request.HttpMethod + " " + request.Url.PathAndQuery);

            if (request.HttpMethod == "GET")
            {
                if (Path.GetFileName(localPath) == "pexists")
                {
                    var fileName = Path.GetFileName(request.QueryString["filename"] ?? string.Empty);
                    var known = fileName.Length > 0 && File.Exists(Path.Combine(Path.GetDirectoryName(localPath), "uploads", fileName));
                    Reply(context, 200, known ? "true" : "false");
                }
                else if (File.Exists(localPath))
                    Reply(context, 200, File.ReadAllBytes(localPath));
                else
                    Reply(context, 404, "Not found");
                return;
            }
            if (request.HttpMethod != "POST")
            {
                Reply(context, 405, "Method not allowed");
                return;
            }

            byte[] body;
            using (var buffer = new MemoryStream())
            {
                request.InputStream.CopyTo(buffer);
                body = buffer.ToArray();
            }
            var boundary = Regex.Match(request.ContentType ?? string.Empty, "multipart/form-data;.*boundary=\"?([^\";]+)\"?");
            if (boundary.Success)
            {
                var uploadsDirPath = Path.Combine(Path.GetDirectoryName(localPath), "uploads");
                Directory.CreateDirectory(uploadsDirPath);
                foreach (var (fileName, content) in ReadMultipartFiles(body, boundary.Groups[1].Value))
                    File.WriteAllBytes(Path.Combine(uploadsDirPath, Path.GetFileName(fileName)), content);
            }
            else
            {
                Directory.CreateDirectory(localPath);
                var name = Path.GetFileName(Uri.UnescapeDataString(request.Headers["X-File-Name"] ?? "body.txt"));
                File.WriteAllBytes(Path.Combine(localPath, DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fffffff", CultureInfo.InvariantCulture) + "_" + name), body);
            }
            Reply(context, 200, "OK");
        }

        /// <summary>The parts of a multipart/form-data body that carry a file name.</summary>
        private static (string fileName, byte[] content)[] ReadMultipartFiles(byte[] body, string boundary)
        {
            var delimiter = Encoding.ASCII.GetBytes("--" + boundary);
            var latin1 = Encoding.GetEncoding("ISO-8859-1");
            var text = latin1.GetString(body);   // one char per byte, so indexes match
            var parts = text.Split(new[] { latin1.GetString(delimiter) }, StringSplitOptions.None);
            return parts
                .Select(part =>
                {
                    var headerEnd = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                    if (headerEnd < 0)
                        return (null, null);
                    var fileName = Regex.Match(part.Substring(0, headerEnd), "filename\\*?=\"?(?:utf-8'')?([^\";\r\n]+)\"?", RegexOptions.IgnoreCase);
                    if (!fileName.Success)
                        return ((string)null, (byte[])null);
                    var content = part.Substring(headerEnd + 4);
                    if (content.EndsWith("\r\n", StringComparison.Ordinal))
                        content = content.Substring(0, content.Length - 2);
                    return (Uri.UnescapeDataString(fileName.Groups[1].Value), latin1.GetBytes(content));
                })
                .Where(p => p.Item1 != null)
                .ToArray();
        }

        private static void Reply(HttpListenerContext context, int status, string text) => Reply(context, status, Encoding.UTF8.GetBytes(text));

        private static void Reply(HttpListenerContext context, int status, byte[] content)
        {
            context.Response.StatusCode = status;
            context.Response.ContentLength64 = content.Length;
            context.Response.OutputStream.Write(content, 0, content.Length);
            context.Response.Close();
        }
    }
}
