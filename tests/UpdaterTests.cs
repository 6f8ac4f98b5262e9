/*
 * Drives Updater against a FileServer, with a second temp folder as the client. xUnit builds a new
 * instance for each test, so every test gets its own server and client folders, and Dispose
 * removes both. The tests cover a full run, the size-only quick check, hash rejection during
 * download, an unreachable server, a launcher refused at signature check, and Plural.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Lannovo
    {
    // Updater в том порядке, в каком его зовёт MainWindow.StartUpdate
    public class UpdaterTests : IDisposable
        {
        /// <summary>
        /// Only compared for equality with what Finish writes into the version file.
        /// </summary>
        const long ListVersion = 202612011200;
        readonly FileServer _server = new FileServer();
        readonly string _client = FileServer.TempDir();
        readonly Updater _upd;

        public UpdaterTests()
            {
            // Base is the server URL ending in "/", so Base + "manifest.json" is a valid address.
            _upd = new Updater(new Settings { Base = _server.Url }, _client);
            }

        public void Dispose()
            {
            _server.Dispose();
            Directory.Delete(_client, true);
            }

        string Client(string path) { return File.ReadAllText(Path.Combine(_client, path)); }

        [Fact]
        public void WholeRunBringsClientToList()
            {
            FileServer.Put(_server.Dir, "system/Engine.dll", "engine");
            FileServer.Put(_server.Dir, "system/l2.ini", "ini, new");
            FileServer.Put(_server.Dir, "maps/17_25.unr", "map");
            // The launcher version equals Build.Version, so SelfUpdate returns false without
            // downloading.
            _server.Manifest(ListVersion, Build.Version);
            FileServer.Put(_client, "system/Engine.dll", "engine");
            FileServer.Put(_client, "system/l2.ini", "ini");

            Manifest m = _upd.FetchManifest();
            Assert.False(_upd.SelfUpdate(m));
            // No version file yet, so Check hashes: Engine.dll matches in size and hash, l2.ini is
            // 3 bytes against 8, and the map is missing.
            var todo = _upd.Check(m, false);
            Assert.Equal(new[] { "maps/17_25.unr", "system/l2.ini" }, todo.Select(delegate(Entry e) { return e.Path; }).OrderBy(delegate(string p) { return p; }));
            _upd.Download(todo, m);
            _upd.Finish(m);

            Assert.Equal("ini, new", Client("system/l2.ini"));
            Assert.Equal("map", Client("maps/17_25.unr"));
            // Download set Total to 8 + 3 = 11, and Copy added every byte it passed to Done.
            Assert.Equal(_upd.Total, _upd.Done);
            // The version file now matches and all sizes agree, so a quick check finds nothing.
            Assert.Empty(_upd.Check(m, false));
            }

        [Fact]
        public void QuickCheckComparesSizesUntilListChanges()
            {
            FileServer.Put(_server.Dir, "system/l2.ini", "abc");
            _server.Manifest(ListVersion, Build.Version);
            FileServer.Put(_client, "system/l2.ini", "abc");
            Manifest m = _upd.FetchManifest();
            // Recording ListVersion makes the next Check with the same list skip hashing.
            _upd.Finish(m);
            // "xyz" has the same 3-byte length as "abc", so only a hash can see the change.
            FileServer.Put(_client, "system/l2.ini", "xyz");

            Assert.Empty(_upd.Check(m, false));
            Assert.Single(_upd.Check(m, true));
            // A new list version forces hashing even without full.
            m.Version = ListVersion + 1;
            Assert.Single(_upd.Check(m, false));
            }

        [Fact]
        public void WrongBytesLeaveFileInPlace()
            {
            FileServer.Put(_server.Dir, "system/l2.ini", "good");
            _server.Manifest(ListVersion, Build.Version);
            // The manifest keeps the hash of "good"; "evil" has the same length but a different
            // hash.
            FileServer.Put(_server.Dir, "system/l2.ini", "evil");
            // "old" is 3 bytes against 4, so Check lists it for download.
            FileServer.Put(_client, "system/l2.ini", "old");

            Manifest m = _upd.FetchManifest();
            var e = Assert.Throws<UpdateException>(delegate { _upd.Download(_upd.Check(m, false), m); });
            Assert.Contains("system/l2.ini", e.Message);
            Assert.Equal("old", Client("system/l2.ini"));
            // The catch in Download deleted the .part file, so only l2.ini is left.
            Assert.Single(Directory.GetFiles(Path.Combine(_client, "system")));
            }

        [Fact]
        public void NoServerIsUpdateException()
            {
            // Nothing listens on that port, so GetResponse fails with a WebException.
            var upd = new Updater(new Settings { Base = "http://127.0.0.1:" + FileServer.FreePort() + "/" }, _client);
            Assert.Throws<UpdateException>(delegate { upd.FetchManifest(); });
            }

        [Fact]
        public void NewerLauncherWithBadSignatureIsRefused()
            {
            FileServer.Put(_server.Dir, "L2Lannovo.exe", "not a signed launcher");
            _server.Manifest(ListVersion, Build.Version + 1);
            Manifest m = _upd.FetchManifest();
            // "sig" does not verify these bytes, or verification throws; either way SelfUpdate
            // raises UpdateException.
            Assert.Throws<UpdateException>(delegate { _upd.SelfUpdate(m); });
            // The finally around Fetch has already cleared Downloading before the signature check.
            Assert.False(_upd.Downloading);
            }

        [Fact]
        public void PluralTakesRussianForm()
            {
            foreach (int n in new[] { 1, 21, 101 }) Assert.Equal("файл", Updater.Plural(n, "файл", "файла", "файлов"));
            foreach (int n in new[] { 2, 4, 22, 24 }) Assert.Equal("файла", Updater.Plural(n, "файл", "файла", "файлов"));
            // 11–14 and 111–114 take the "many" form because n % 100 falls in 11..14.
            foreach (int n in new[] { 0, 5, 11, 14, 20, 25, 111, 114 }) Assert.Equal("файлов", Updater.Plural(n, "файл", "файла", "файлов"));
            }
        }
    }
