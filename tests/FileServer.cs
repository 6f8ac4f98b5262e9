/*
 * Serves a fresh temp folder over HTTP on a loopback port, so Updater can be tested against a
 * local Base. The constructor starts an HttpListener and a background thread that answers each
 * request with the file at the URL path, or 404. Manifest describes the folder's other files in
 * the JSON shape FetchManifest parses. Dispose closes the listener, which ends the serve loop, and
 * removes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;

namespace Lannovo
    {
    // Сервер обновлений для тестов: отдаёт файлы временной папки на 127.0.0.1,
    // как l2lannovo.example отдаёт Base.
    sealed class FileServer : IDisposable
        {
        public readonly string Dir = TempDir();
        /// <summary>
        /// FreePort finds the port before the listener binds it; the trailing slash lets Updater
        /// append file paths directly.
        /// </summary>
        public readonly string Url = "http://127.0.0.1:" + FreePort() + "/";
        readonly HttpListener _http = new HttpListener();

        public FileServer()
            {
            _http.Prefixes.Add(Url);
            _http.Start();
            new Thread(Serve) { IsBackground = true }.Start();
            }

        void Serve()
            {
            // Dispose closes _http, so GetContext throws and the catch ends this thread.
            while (true)
                {
                HttpListenerContext c;
                try { c = _http.GetContext(); }
                catch { return; }
                // TrimStart stops Path.Combine from treating "/system/l2.ini" as rooted, so it
                // resolves to Dir\system/l2.ini.
                string file = Path.Combine(Dir, c.Request.Url.AbsolutePath.TrimStart('/'));
                if (File.Exists(file))
                    {
                    byte[] b = File.ReadAllBytes(file);
                    // Fetch reads this as ContentLength and uses it as Total when Total is still
                    // 0.
                    c.Response.ContentLength64 = b.Length;
                    c.Response.OutputStream.Write(b, 0, b.Length);
                    }
                else c.Response.StatusCode = 404;
                // A 404 makes GetResponse throw a WebException, which Fetch turns into
                // UpdateException.
                c.Response.Close();
                }
            }

        // Кладёт файл на сервер (или в папку клиента) по пути из списка
        public static void Put(string dir, string path, string text)
            {
            string file = Path.Combine(dir, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
            }

        // manifest.json со списком всех файлов, что лежат на сервере
        public void Manifest(long version, int launcher)
            {
            // The list leaves out manifest.json itself and the launcher, which SelfUpdate fetches
            // separately.
            var files = Directory.GetFiles(Dir, "*", SearchOption.AllDirectories)
                .Where(delegate(string f) { return Path.GetFileName(f) != "manifest.json" && Path.GetFileName(f) != "L2Lannovo.exe"; })
                .Select(delegate(string f)
                    {
                    byte[] b = File.ReadAllBytes(f);
                    string hash;
                    // Lowercase hex here versus uppercase from Updater.Copy; both sides compare
                    // ignoring case.
                    using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(b)).Replace("-", "").ToLowerInvariant();
                    // Substring skips Dir and its separator, giving paths such as "system/l2.ini".
                    return new Dictionary<string, object> { { "path", f.Substring(Dir.Length + 1).Replace('\\', '/') }, { "size", b.Length }, { "sha256", hash } };
                    }).ToArray();
            var m = new Dictionary<string, object>
                {
                { "version", version },
                { "launcher", new Dictionary<string, object> { { "version", launcher }, { "sig", Convert.ToBase64String(new byte[64]) } } },
                { "files", files },
                };
            File.WriteAllText(Path.Combine(Dir, "manifest.json"), new JavaScriptSerializer().Serialize(m));
            }

        public static int FreePort()
            {
            // Port 0 lets the OS pick a free port; the listener is stopped so HttpListener can
            // take it.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
            }

        public static string TempDir()
            {
            // A GUID name gives each server and client folder its own place.
            string dir = Path.Combine(Path.GetTempPath(), "l2lannovo-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
            }

        public void Dispose()
            {
            _http.Close();
            // A failed delete is ignored so cleanup never fails a test.
            try { Directory.Delete(Dir, true); }
            catch { }
            }
        }
    }
