using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Lannovo
    {
    // Файл клиента из списка: путь от папки игры, размер и SHA-256
    class Entry
        {
        public string Path;
        public long Size;
        public string Sha256;
        }

    // manifest.json с сервера
    class Manifest
        {
        public long Version;
        public int Launcher;
        public string LauncherSig;
        public List<Entry> Files;
        }

    // Ошибка, с которой игрок может что-то сделать; Message - строка статуса
    class UpdateException : Exception
        {
        public UpdateException(string message) : base(message) { }
        }

    // Проверка и загрузка файлов клиента и самого лаунчера с Settings.Base.
    // Работает в фоновом потоке; MainWindow.Tick читает Status, Detail, Done, Total и Downloading.
    class Updater
        {
        public volatile string Status = "", Detail = "";
        public long Done, Total;
        public volatile bool Downloading;

        readonly Settings _cfg;
        readonly string _root;

        public Updater(Settings cfg, string root)
            {
            _cfg = cfg;
            _root = root;
            }

        // Версия списка, с которой клиент последний раз сошёлся, - в папке клиента
        string VersionFile { get { return Path.Combine(_root, "L2Lannovo.version"); } }

        HttpWebRequest Request(string url)
            {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent = "L2LannovoLauncher/" + Build.Version;
            req.Timeout = 15000;
            req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            return req;
            }

        public Manifest FetchManifest()
            {
            Status = "Получение списка файлов";
            Detail = "";
            string text;
            try
                {
                using (var resp = Request(_cfg.Base + "manifest.json").GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) text = sr.ReadToEnd();
                }
            catch (Exception e) when (e is WebException || e is IOException)
                {
                Log.Write("список файлов: " + e.Message);
                throw new UpdateException("Сервер обновлений недоступен");
                }
            try
                {
                var j = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(text);
                var l = (Dictionary<string, object>)j["launcher"];
                return new Manifest
                    {
                    Version = Convert.ToInt64(j["version"]),
                    Launcher = Convert.ToInt32(l["version"]),
                    LauncherSig = (string)l["sig"],
                    Files = ((object[])j["files"]).Cast<Dictionary<string, object>>().Select(delegate(Dictionary<string, object> f)
                        {
                        return new Entry { Path = (string)f["path"], Size = Convert.ToInt64(f["size"]), Sha256 = (string)f["sha256"] };
                        }).ToList()
                    };
                }
            catch (Exception e)
                {
                Log.Write("список файлов: " + e.Message);
                throw new UpdateException("Список файлов с сервера не читается");
                }
            }

        // Новый лаунчер принимается только с верной подписью Build.PublicKey
        public bool SelfUpdate(Manifest m)
            {
            if (m.Launcher <= Build.Version) return false;
            Status = "Обновление лаунчера";
            Detail = "L2Lannovo.exe";
            byte[] data;
            Downloading = true;
            try
                {
                using (var ms = new MemoryStream())
                    {
                    Fetch("L2Lannovo.exe", ms);
                    data = ms.ToArray();
                    }
                }
            finally { Downloading = false; }
            // Mono and systems without CNG throw here; a signature that cannot be checked is
            // refused like a wrong one.
            bool ok;
            try
                {
                using (var key = CngKey.Import(Convert.FromBase64String(Build.PublicKey), CngKeyBlobFormat.EccPublicBlob))
                using (var ec = new ECDsaCng(key))
                    ok = ec.VerifyData(data, Convert.FromBase64String(m.LauncherSig), HashAlgorithmName.SHA256);
                }
            catch (Exception e)
                {
                Log.Write("подпись лаунчера: " + e.Message);
                ok = false;
                }
            if (!ok) throw new UpdateException("Новый лаунчер не прошёл проверку подписи");

            // The running exe cannot be overwritten but can be renamed; CleanupOld deletes the
            // ".old" copy at the next start.
            string exe = Process.GetCurrentProcess().MainModule.FileName;
            File.WriteAllBytes(exe + ".new", data);
            if (File.Exists(exe + ".old")) File.Delete(exe + ".old");
            File.Move(exe, exe + ".old");
            File.Move(exe + ".new", exe);
            Log.Write("лаунчер обновлён до версии " + m.Launcher);
            Process.Start(exe);
            return true;
            }

        // Нет файла или другой размер - файл нужен. Хеши считаются при полной проверке
        // и когда список сменился с последней удачной.
        public List<Entry> Check(Manifest m, bool full)
            {
            long recorded;
            bool hash = full || !File.Exists(VersionFile) || !long.TryParse(File.ReadAllText(VersionFile), out recorded) || recorded != m.Version;
            Status = hash ? "Проверка файлов" : "Быстрая проверка";
            var todo = new List<Entry>();
            var same = new List<Entry>();
            foreach (Entry e in m.Files)
                {
                var fi = new FileInfo(Local(e));
                if (!fi.Exists || fi.Length != e.Size) todo.Add(e);
                else if (hash) same.Add(e);
                }
            Interlocked.Exchange(ref Done, 0);
            Interlocked.Exchange(ref Total, same.Sum(delegate(Entry e) { return e.Size; }));
            foreach (Entry e in same)
                {
                Detail = e.Path;
                using (var f = File.OpenRead(Local(e)))
                    if (!Copy(f, null).Equals(e.Sha256, StringComparison.OrdinalIgnoreCase)) todo.Add(e);
                }
            Detail = "";
            return todo;
            }

        // Каждый файл сначала пишется рядом (.part), проверяется и только потом встаёт на место
        public void Download(List<Entry> todo, Manifest m)
            {
            Status = "Загрузка файлов";
            Interlocked.Exchange(ref Done, 0);
            Interlocked.Exchange(ref Total, todo.Sum(delegate(Entry e) { return e.Size; }));
            Downloading = true;
            try
                {
                foreach (Entry e in todo)
                    {
                    Detail = e.Path;
                    string file = Local(e), part = file + ".part";
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    try
                        {
                        string sha;
                        using (var f = File.Create(part)) sha = Fetch(e.Path, f);
                        if (!sha.Equals(e.Sha256, StringComparison.OrdinalIgnoreCase)) throw new UpdateException("Файл повреждён при загрузке: " + e.Path);
                        }
                    catch
                        {
                        File.Delete(part);
                        throw;
                        }
                    if (File.Exists(file)) File.Delete(file);
                    File.Move(part, file);
                    }
                }
            finally { Downloading = false; }
            }

        public void Finish(Manifest m)
            {
            File.WriteAllText(VersionFile, m.Version.ToString());
            }

        // Русская форма слова для числа: 1 файл, 2 файла, 5 файлов
        public static string Plural(int n, string one, string few, string many)
            {
            int d = n % 10, h = n % 100;
            if (d == 1 && h != 11) return one;
            if (d >= 2 && d <= 4 && (h < 12 || h > 14)) return few;
            return many;
            }

        string Local(Entry e) { return Path.Combine(_root, e.Path); }

        // Качает файл с Base в поток; ошибка сети - UpdateException с именем файла
        string Fetch(string path, Stream to)
            {
            try
                {
                using (var resp = Request(_cfg.Base + path).GetResponse())
                using (var s = resp.GetResponseStream())
                    {
                    // The launcher's size is not in the list, so its answer's length becomes Total.
                    if (Interlocked.Read(ref Total) == 0 && resp.ContentLength > 0) Interlocked.Exchange(ref Total, resp.ContentLength);
                    return Copy(s, to);
                    }
                }
            catch (Exception e) when (e is WebException || e is IOException)
                {
                Log.Write("загрузка " + path + ": " + e.Message);
                throw new UpdateException("Не удалось скачать " + path);
                }
            }

        // Copies from into to (to may be null, for hashing alone), adds the bytes to Done and
        // returns the SHA-256 of what passed, in hex.
        string Copy(Stream from, Stream to)
            {
            using (var sha = SHA256.Create())
                {
                var buf = new byte[81920];
                int n;
                while ((n = from.Read(buf, 0, buf.Length)) > 0)
                    {
                    if (to != null) to.Write(buf, 0, n);
                    sha.TransformBlock(buf, 0, n, null, 0);
                    Interlocked.Add(ref Done, n);
                    }
                sha.TransformFinalBlock(buf, 0, 0);
                return BitConverter.ToString(sha.Hash).Replace("-", "");
                }
            }
        }
    }
