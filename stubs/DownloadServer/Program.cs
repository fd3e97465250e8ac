// Stand-in for the game's download server, which is outside code: it serves one folder to the
// launcher over HTTP, computing every answer from the folder at the time of the request.
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using Shared;

namespace DownloadServer
{
    class Program
    {
        static void Main(string[] args)
        {
            string folder = Path.GetFullPath(args[0]);
            string address = args.Length > 1 ? args[1] : "http://127.0.0.1:8080/";

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(address);
            listener.Start();
            Console.WriteLine("Serving " + folder + " on " + address);

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
                string type = "application/octet-stream";
                byte[] body = null;

                if (path == "/notice" && File.Exists(Path.Combine(folder, "notice.html")))
                {
                    body = File.ReadAllBytes(Path.Combine(folder, "notice.html"));
                    type = "text/html";
                }
                else if (path == "/updater")
                {
                    body = ListOf(Path.Combine(folder, "updater"), false);
                    type = "text/plain; charset=utf-8";
                }
                else if (path == "/files")
                {
                    body = ListOf(Path.Combine(folder, "files"), true);
                    type = "text/plain; charset=utf-8";
                }
                else if (path.StartsWith("/request_updater/"))
                {
                    body = ZipOfListed(Path.Combine(folder, "updater"), path.Substring("/request_updater/".Length), false);
                }
                else if (path.StartsWith("/request/"))
                {
                    body = ZipOfListed(Path.Combine(folder, "files"), path.Substring("/request/".Length), true);
                }

                Console.WriteLine(context.Request.HttpMethod + " " + path + " -> " + (body == null ? "404" : body.Length + " bytes"));
                if (body == null)
                {
                    context.Response.StatusCode = 404;
                }
                else
                {
                    context.Response.ContentType = type;
                    context.Response.ContentLength64 = body.Length;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                }
                context.Response.Close();
            }
        }

        /// <summary>
        /// The folder's file list, each entry's CompressedLength being the size of the zip served for it.
        /// </summary>
        static byte[] ListOf(string root, bool recursive)
        {
            AppFiles list = AppFiles.FromPath(root, recursive);
            foreach (AppFile file in list.Files)
            {
                file.CompressedLength = Zip(Path.Combine(root, file.File)).Length;
            }
            return Encoding.UTF8.GetBytes(list.ToString());
        }

        /// <summary>
        /// The zip for a name the launcher asks for with '/' between folders, or null when the
        /// folder's list doesn't hold it.
        /// </summary>
        static byte[] ZipOfListed(string root, string name, bool recursive)
        {
            name = name.Replace('/', Path.DirectorySeparatorChar);
            if (AppFiles.FromPath(root, recursive).GetFile(name) == null)
            {
                return null;
            }
            return Zip(Path.Combine(root, name));
        }

        /// <summary>
        /// A zip with one entry named by the file's name, holding its bytes and its write time, as
        /// the launcher unpacks it into the file's own folder.
        /// </summary>
        static byte[] Zip(string file)
        {
            using (MemoryStream memory = new MemoryStream())
            {
                using (ZipArchive zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
                {
                    zip.CreateEntryFromFile(file, Path.GetFileName(file));
                }
                return memory.ToArray();
            }
        }
    }
}
