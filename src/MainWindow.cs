/*
 * A borderless WPF launcher window that loads its layout from an embedded XAML resource, wires the
 * named controls, and keeps a game client folder up to date through Updater. When the window
 * loads, it deletes a leftover ".old" copy of its own executable, fetches news and server status
 * on background tasks, and locates the client folder; finding one starts a quick update check.
 * Each update runs on a thread-pool task while a 150 ms DispatcherTimer polls the Updater's
 * progress fields. Results come back to the UI thread through Dispatcher.BeginInvoke. _busy blocks
 * overlapping runs, and theme changes swap window resources that the layout reads dynamically.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Path = System.IO.Path;

namespace Lannovo
    {
    /// <summary>
    /// Build-wide constants; Version also names the font cache folder and is sent in the HTTP user
    /// agent.
    /// </summary>
    static class Build
        {
        public const int Version = 3;
        public const string PublicKey = "RUNTMSAAAACgG+ikJzdzl9M9ozNTu3LjaO7lg/cxae51eof1BL5+BBa4tc8aOis5npRYuIcyPGoz4pM2DQVVTMYLbVj43Q1J";
        public const string Site = "https://l2lannovo.example";
        public const string Base = "https://l2lannovo.example/files/launcher/";
        }

    // Своё окно без рамки ОС.
    // Весь интерфейс - в Ui.xaml; здесь только поведение.
    class MainWindow : Window
        {
        // Цвета светлого и тёмного оформления
        static readonly Dictionary<string, Dictionary<string, string>> Themes = new Dictionary<string, Dictionary<string, string>>
            {
            { "dark", new Dictionary<string, string>
                {
                { "C.Bg",      "#111318" }, { "C.Text",    "#EBE5D8" }, { "C.Text2",  "#CFC8BA" }, { "C.Dim", "#A09889" },
                { "C.Head",    "#EAD9AE" }, { "C.Gold",    "#C9A227" }, { "C.Accent", "#D4AE4C" },
                { "C.Line",    "#2F343F" }, { "C.Card",    "#D9191C23" }, { "C.Panel", "#E6191C23" }, { "C.Track", "#2A2E38" },
                { "C.Hover",   "#33FFFFFF" }, { "C.Frame", "#3A3F4B" }, { "C.Ok", "#6AA84F" }, { "C.Bad", "#E08A6A" },
                { "C.Toggle",  "#191C23" }, { "Icon", "#A09889" },
                { "FadeLeft",  "F5,E0,40" }, { "FadeTop", "B0,F2" },
                } },
            { "light", new Dictionary<string, string>
                {
                { "C.Bg",      "#F3ECDF" }, { "C.Text",    "#2A2119" }, { "C.Text2",  "#4A3D30" }, { "C.Dim", "#6D604F" },
                { "C.Head",    "#4B2A17" }, { "C.Gold",    "#A8843A" }, { "C.Accent", "#8B1E1E" },
                { "C.Line",    "#DCCFB6" }, { "C.Card",    "#E6FFFCF5" }, { "C.Panel", "#EEFBF8F1" }, { "C.Track", "#E3D7C0" },
                { "C.Hover",   "#1A000000" }, { "C.Frame", "#CDBF9F" }, { "C.Ok", "#3F8A2E" }, { "C.Bad", "#B23B3B" },
                { "C.Toggle",  "#FBF8F1" }, { "Icon", "#6D604F" },
                { "FadeLeft",  "F2,DC,48" }, { "FadeTop", "80,F0" },
                } },
            };

        /// <summary>
        /// Command-line switches; the code checks "--shot", "--shot-done" and "--no-self-update".
        /// </summary>
        readonly string[] _args;
        /// <summary>
        /// Loaded once when the window is created; the theme and the client folder are written back
        /// through Save when the user changes them.
        /// </summary>
        readonly Settings _cfg = Settings.Load();
        /// <summary>
        /// Client folder without a trailing backslash; it stays null until FindClient succeeds, and
        /// StartUpdate does nothing while it is null.
        /// </summary>
        string _root;
        /// <summary>
        /// _busy is set by StartUpdate and cleared only in Done on the UI thread; _noClient changes
        /// what the Play and Folder buttons do.
        /// </summary>
        bool _busy, _noClient;
        /// <summary>
        /// Updater of the latest run; Tick reads its progress while the timer runs.
        /// </summary>
        Updater _upd;
        /// <summary>
        /// Polls progress only between StartUpdate and Done.
        /// </summary>
        readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
        /// <summary>
        /// Byte count at the last speed sample; it is the baseline for the next sample.
        /// </summary>
        long _speedBytes;
        DateTime _speedAt = DateTime.UtcNow;
        /// <summary>
        /// Smoothed download speed in bytes per second; 0 means no sample yet.
        /// </summary>
        double _speed;

        TextBlock Status, Detail, Percent, OnlineText;
        ProgressBar Bar;
        Button BtnPlay, BtnCheck, BtnFolder;
        StackPanel News;
        Ellipse OnlineDot;
        Image _bg;
        Border _knob;
        System.Windows.Shapes.Path _sun, _moon;
        /// <summary>
        /// Decoded background images by theme name, so switching back to a theme does not read the
        /// resource again.
        /// </summary>
        readonly Dictionary<string, BitmapImage> _arts = new Dictionary<string, BitmapImage>();

        /// <summary>
        /// Window-level resources (fonts) are set before the XAML is parsed and attached. _bg,
        /// _knob, _sun and _moon must be looked up before ApplyTheme, because ApplyTheme writes to
        /// them.
        /// </summary>
        public MainWindow(string[] args)
            {
            _args = args;
            Title = "L2Lannovo";
            Width = 1000; Height = 620;
            WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.CanMinimize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            UseLayoutRounding = true;
            // If the icon cannot be read, the window keeps the default icon.
            try { Icon = BitmapFrame.Create(Res("icon.ico")); } catch { }

            // The trailing backslash makes the Uri a folder, so "./#Name" resolves to files inside
            // it rather than beside it.
            var fonts = new Uri(ExtractFonts() + "\\");
            // After the comma comes a fallback family, used if the extracted font cannot be
            // loaded.
            Resources["FLogo"] = new FontFamily(fonts, "./#Stk Cinzel, Georgia");
            Resources["FHead"] = new FontFamily(fonts, "./#Stk Cormorant, Georgia");
            FontFamily = new FontFamily(fonts, "./#Stk PT Sans, Segoe UI");

            FrameworkElement root;
            // The whole markup is read as UTF-8 and parsed in one go; its root must be a
            // FrameworkElement.
            using (var r = new StreamReader(Res("Ui.xaml"), Encoding.UTF8)) root = (FrameworkElement)XamlReader.Parse(r.ReadToEnd());
            Content = root;

            _bg = (Image)root.FindName("Bg");
            _knob = (Border)root.FindName("ThemeKnob");
            _sun = (System.Windows.Shapes.Path)root.FindName("IconSun");
            _moon = (System.Windows.Shapes.Path)root.FindName("IconMoon");
            // Themes[name] throws KeyNotFoundException for any name other than "dark" or "light".
            ApplyTheme(_cfg.Theme, false);
            Click(root, "BtnTheme", delegate
                {
                // Any value other than "dark" becomes "dark". The choice is saved before it is
                // applied.
                _cfg.Theme = _cfg.Theme == "dark" ? "light" : "dark";
                _cfg.Save();
                ApplyTheme(_cfg.Theme, true);
                });

            Status = (TextBlock)root.FindName("Status");
            Detail = (TextBlock)root.FindName("Detail");
            Percent = (TextBlock)root.FindName("Percent");
            OnlineText = (TextBlock)root.FindName("OnlineText");
            OnlineDot = (Ellipse)root.FindName("OnlineDot");
            Bar = (ProgressBar)root.FindName("Bar");
            BtnPlay = (Button)root.FindName("BtnPlay");
            BtnCheck = (Button)root.FindName("BtnCheck");
            BtnFolder = (Button)root.FindName("BtnFolder");
            News = (StackPanel)root.FindName("News");

            ((FrameworkElement)root.FindName("TopBar")).MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e)
                { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); };
            // Click casts the named element to Button, so each name here must be a Button in the
            // markup.
            Click(root, "BtnMin", delegate { WindowState = WindowState.Minimized; });
            Click(root, "BtnClose", Close);
            // These links are built from the configured site; the forum and messenger links are
            // fixed.
            Click(root, "NavSite", delegate { Open(_cfg.Site + "/"); });
            Click(root, "NavCabinet", delegate { Open(_cfg.Site + "/cabinet"); });
            Click(root, "NavForum", delegate { Open("https://forum.l2lannovo.example"); });
            Click(root, "NavStats", delegate { Open(_cfg.Site + "/stats"); });
            Click(root, "NavTelegram", delegate { Open("https://t.me/L2Lannovo"); });

            // While no client is found, the Play button opens the folder picker instead.
            BtnPlay.Click += delegate { if (_noClient) PickFolder(); else Play(); };
            // The manual check passes full = true; the automatic check on startup passes false.
            BtnCheck.Click += delegate { StartUpdate(true); };
            // With a client, Explorer opens the client folder, quoted so that paths with spaces
            // stay one argument.
            BtnFolder.Click += delegate
                {
                if (_noClient) Open(_cfg.Site + "/download");
                else if (_root != null) Process.Start("explorer.exe", "\"" + _root + "\"");
                };

            _timer.Tick += delegate { Tick(); };

            // Runs once the window is shown. News, online status and cleanup run in the
            // background, while FindClient runs on the UI thread and may start an update.
            Loaded += delegate
                {
                CleanupOld();
                LoadNews();
                LoadOnline();
                FindClient();
                // "--shot" takes the next argument as the PNG path and captures after 4 s; if it
                // is the last argument, it is ignored.
                int i = Array.IndexOf(_args, "--shot");
                if (i >= 0 && i + 1 < _args.Length) Shot(_args[i + 1], 4);
                };
            }

        /// <summary>
        /// Manifest resource names must match exactly; a missing one throws with its name. The
        /// caller owns and disposes the stream.
        /// </summary>
        static Stream Res(string name)
            {
            var s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
            if (s == null) throw new InvalidOperationException("нет ресурса " + name);
            return s;
            }

        // Без установщика: шрифты Cinzel / Cormorant / PT Sans распаковываются туда же, где
        // лог, и подключаются через FontFamily; WPF нужен файл на диске, из потока нельзя.
        static string ExtractFonts()
            {
            // One folder per Version, so a new build writes a fresh set; files already present are
            // not copied again.
            string dir = Path.Combine(Log.Dir, "fonts", Build.Version.ToString());
            try
                {
                Directory.CreateDirectory(dir);
                foreach (string name in new[] { "logo.ttf", "head.ttf", "body.ttf", "bodyb.ttf" })
                    {
                    string file = Path.Combine(dir, name);
                    if (File.Exists(file)) continue;
                    using (var s = Res(name)) using (var f = File.Create(file)) s.CopyTo(f);
                    }
                }
            catch (Exception e) { Log.Write("шрифты: " + e.Message); }
            return dir;
            }

        static void Click(FrameworkElement root, string name, Action a)
            {
            ((Button)root.FindName(name)).Click += delegate { a(); };
            }

        /// <summary>
        /// UseShellExecute hands the URL to the default browser; failures are only logged.
        /// </summary>
        static void Open(string url)
            {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception e) { Log.Write("ссылка " + url + ": " + e.Message); }
            }

        /// <summary>
        /// Asynchronous: the background task does not wait for the UI work to run.
        /// </summary>
        void Ui(Action a) { Dispatcher.BeginInvoke(a); }

        // Старый лаунчер после обновления самого себя: файл может быть ещё занят -
        // до двадцати попыток удаления через паузу.
        static void CleanupOld()
            {
            // Up to 20 attempts, 500 ms apart, so about 10 s at most; the loop stops as soon as
            // the file is gone. It runs on a task so loading is not delayed.
            string old = Process.GetCurrentProcess().MainModule.FileName + ".old";
            if (!File.Exists(old)) return;
            Task.Run(delegate
                {
                for (int i = 0; i < 20 && File.Exists(old); i++)
                    {
                    try { File.Delete(old); }
                    catch { Thread.Sleep(500); }
                    }
                });
            }

        // Папка клиента ищется по наличию system\Engine.dll
        static bool IsClient(string dir) { return !string.IsNullOrEmpty(dir) && File.Exists(Path.Combine(dir, "system", "Engine.dll")); }

        /// <summary>
        /// Candidates in order: the launcher's own folder, then its parent when the launcher sits
        /// in "system", then the saved folder. For example, a launcher in C:\Game\system gives
        /// C:\Game if C:\Game\system\Engine.dll exists.
        /// </summary>
        void FindClient()
            {
            // Without TrimEnd, GetFileName of "...\system\" would be empty and the "system" check
            // would fail.
            string app = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
            if (IsClient(app)) _root = app;
            else if (IsClient(Path.GetDirectoryName(app)) && Path.GetFileName(app).Equals("system", StringComparison.OrdinalIgnoreCase))
                _root = Path.GetDirectoryName(app);
            else if (IsClient(_cfg.Root)) _root = _cfg.Root;

            // With no client, the buttons switch to picking a folder and downloading, and no
            // update starts.
            if (_root == null)
                {
                _noClient = true;
                SetStatus("Не найден клиент Lineage II Gracia Epilogue", "Положите L2Lannovo.exe в папку игры (где папка system) или укажите её", 0);
                BtnPlay.Content = "ПАПКА ИГРЫ";
                BtnPlay.IsEnabled = true;
                BtnFolder.Content = "Скачать клиент";
                BtnCheck.IsEnabled = false;
                return;
                }

            _noClient = false;
            BtnPlay.Content = "ИГРАТЬ";
            BtnFolder.Content = "Папка игры";
            BtnCheck.IsEnabled = true;
            Log.Write("папка игры: " + _root);
            // Quick check (full = false) each time a client folder is confirmed.
            StartUpdate(false);
            }

        /// <summary>
        /// Choosing the "system" folder itself is accepted by stepping up one level. After saving,
        /// FindClient runs again and picks up the saved folder.
        /// </summary>
        void PickFolder()
            {
            using (var dlg = new System.Windows.Forms.FolderBrowserDialog
                {
                Description = "Папка Lineage II Gracia Epilogue (в ней папка system)",
                ShowNewFolderButton = false
                })
                {
                if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                string dir = dlg.SelectedPath.TrimEnd('\\');
                if (Path.GetFileName(dir).Equals("system", StringComparison.OrdinalIgnoreCase)) dir = Path.GetDirectoryName(dir);
                if (!IsClient(dir))
                    {
                    System.Windows.MessageBox.Show(this, "В этой папке нет system\\Engine.dll - это не папка клиента Lineage II.", "L2Lannovo",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                    }
                _cfg.Root = dir;
                _cfg.Save();
                FindClient();
                }
            }

        // Обновлять нельзя, пока открыт клиент из этой папки; если путь процесса
        // не прочитать - считаем, что открыт
        static bool GameRunning(string root)
            {
            // Matches processes named "l2". Comparing with root plus "\\" keeps C:\Game2 from
            // matching the root C:\Game.
            foreach (Process p in Process.GetProcessesByName("l2"))
                {
                // A process whose path cannot be read counts as running, so the update is refused
                // rather than risked.
                try { if (p.MainModule.FileName.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase)) return true; }
                catch { return true; }
                }
            return false;
            }

        /// <summary>
        /// The guard makes repeated clicks while busy do nothing. A new Updater and zeroed speed
        /// fields are set up before the timer starts, so Tick never shows the previous run's
        /// numbers.
        /// </summary>
        void StartUpdate(bool full)
            {
            if (_busy || _root == null) return;
            _busy = true;
            BtnPlay.IsEnabled = false;
            BtnCheck.IsEnabled = false;
            _upd = new Updater(_cfg, _root);
            _speedBytes = 0;
            _speedAt = DateTime.UtcNow;
            _speed = 0;
            _timer.Start();
            // The task captures this run's Updater in a local, rather than reading the field
            // later.
            var upd = _upd;

            Task.Run(delegate
                {
                try
                    {
                    Manifest m = upd.FetchManifest();
                    // If SelfUpdate returns true, the application shuts down on the UI thread and
                    // the client files are not checked in this run.
                    if (!_args.Contains("--no-self-update") && upd.SelfUpdate(m))
                        {
                        Ui(delegate { Application.Current.Shutdown(); });
                        return;
                        }
                    // The manifest is fetched first; Check returns the entries to fetch, and
                    // Finish runs even when the list is empty.
                    List<Entry> todo = upd.Check(m, full);
                    if (todo.Count > 0)
                        {
                        // The running-game check happens only when files must change, so playing
                        // while the client is current is not blocked.
                        if (GameRunning(_root)) throw new UpdateException("Закройте игру: нужно обновить " + todo.Count + " " + Updater.Plural(todo.Count, "файл", "файла", "файлов"));
                        upd.Download(todo, m);
                        }
                    upd.Finish(m);
                    Log.Write("клиент в порядке, список " + m.Version + (todo.Count > 0 ? ", обновлено файлов: " + todo.Count : ""));
                    Done(true, "Клиент готов к игре",
                        "Версия клиента: " + VersionText(m.Version) + (todo.Count > 0 ? ", обновлено " + todo.Count + " " + Updater.Plural(todo.Count, "файл", "файла", "файлов") : ""));
                    }
                catch (UpdateException e) { Done(false, e.Message, "Играть можно, но клиент может быть не последней версии. «Проверить файлы» - повторить"); }
                catch (Exception e)
                    {
                    Log.Write("обновление: " + e);
                    Done(false, "Не удалось проверить клиент: " + e.Message, "Подробности - " + Log.Path);
                    }
                });
            }

        // Версия списка - время вида yyyyMMddHHmm; на экран - dd.MM.yyyy HH:mm
        static string VersionText(long v)
            {
            // A 12-digit value in the yyyyMMddHHmm pattern is reformatted; any other value, such
            // as 7, is shown as the raw number.
            DateTime dt;
            if (!DateTime.TryParseExact(v.ToString(), "yyyyMMddHHmm", null, DateTimeStyles.None, out dt)) return v.ToString();
            return dt.ToString("dd.MM.yyyy HH:mm");
            }

        /// <summary>
        /// Always marshalled to the UI thread, so the timer stop and the _busy reset happen there.
        /// On success the bar is filled to 1000; on failure it stays where progress stopped.
        /// </summary>
        void Done(bool ok, string status, string detail)
            {
            Ui(delegate
                {
                _timer.Stop();
                _busy = false;
                SetStatus(status, detail, ok ? 1000 : Bar.Value);
                // цвет статуса - динамическим ресурсом темы
                Status.SetResourceReference(TextBlock.ForegroundProperty, ok ? "C.Text" : "C.Bad");
                BtnPlay.IsEnabled = true;
                BtnCheck.IsEnabled = true;
                // "--shot-done" captures 1 s after the update finishes.
                int i = Array.IndexOf(_args, "--shot-done");
                if (i >= 0 && i + 1 < _args.Length) Shot(_args[i + 1], 1);
                });
            }

        /// <summary>
        /// The bar is on the 0..1000 scale that Tick also uses; the percent text is cleared.
        /// </summary>
        void SetStatus(string status, string detail, double bar)
            {
            Status.Text = status;
            Detail.Text = detail;
            Bar.Value = bar;
            Percent.Text = "";
            }

        void Tick()
            {
            Updater u = _upd;
            if (u == null) return;
            Status.Text = u.Status;
            // Interlocked.Read keeps the 64-bit counters from tearing while the update thread
            // writes them. Example: 50 MB of 200 MB gives a bar value of 250 and "25%".
            long done = Interlocked.Read(ref u.Done), total = Interlocked.Read(ref u.Total);
            Bar.Value = total > 0 ? Math.Min(1000d, done * 1000d / total) : 0;
            Percent.Text = total > 0 ? ((int)(done * 100d / total)) + "%" : "";
            if (u.Downloading)
                {
                DateTime now = DateTime.UtcNow;
                double dt = (now - _speedAt).TotalSeconds;
                // Speed is sampled at most once per second. The first sample is taken as is; later
                // ones are smoothed 0.6 old + 0.4 new, so 2 MB/s then 4 MB/s shows 2.8 MB/s.
                if (dt >= 1)
                    {
                    // Math.Max stops the speed from going negative if the byte count drops.
                    double inst = Math.Max(0, done - _speedBytes) / dt;
                    _speed = _speed <= 0 ? inst : _speed * 0.6 + inst * 0.4;
                    _speedBytes = done;
                    _speedAt = now;
                    }
                // 1048576 bytes make one MB on screen.
                Detail.Text = string.Format("{0:0.0} из {1:0.0} МБ{2}   {3}",
                    done / 1048576.0, total / 1048576.0, _speed > 0 ? string.Format(" - {0:0.0} МБ/с", _speed / 1048576.0) : "", u.Detail);
                }
            else
                {
                // While nothing is downloading, the baseline follows the current count, so the
                // first speed sample does not include earlier bytes.
                _speedBytes = done;
                _speedAt = DateTime.UtcNow;
                Detail.Text = u.Detail;
                }
            }

        /// <summary>
        /// On a successful start the launcher closes itself.
        /// </summary>
        void Play()
            {
            // рабочая папка - system, рядом с l2.exe
            string exe = Path.Combine(_root, "system", "l2.exe");
            try
                {
                Process.Start(new ProcessStartInfo { FileName = exe, WorkingDirectory = Path.GetDirectoryName(exe), UseShellExecute = true });
                Log.Write("запуск " + exe);
                Close();
                }
            catch (System.ComponentModel.Win32Exception e) when (e.NativeErrorCode == 1223)
                {
                SetStatus("Запуск отменён", "Клиенту нужны права администратора - нажмите «Да» в окне Windows", Bar.Value);
                }
            catch (Exception e)
                {
                Log.Write("запуск: " + e);
                SetStatus("Не удалось запустить игру: " + e.Message, exe, Bar.Value);
                }
            }

        // Текст с сайта: новости и статус онлайна
        static string GetText(string url)
            {
            // 10 s timeout and gzip/deflate accepted; the body is always read as UTF-8.
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent = "L2LannovoLauncher/" + Build.Version;
            req.Timeout = 10000;
            req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            using (var resp = req.GetResponse())
            using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) return sr.ReadToEnd();
            }

        /// <summary>
        /// The JSON must be an object with an "items" array; only the first three items are shown.
        /// Any shape mismatch lands in the catch.
        /// </summary>
        void LoadNews()
            {
            string url = _cfg.Site + "/data/news.json";
            Task.Run(delegate
                {
                try
                    {
                    var j = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(GetText(url));
                    var items = ((object[])j["items"]).Cast<Dictionary<string, object>>().Take(3).ToList();
                    Ui(delegate
                        {
                        News.Children.Clear();
                        foreach (Dictionary<string, object> it in items) News.Children.Add(NewsCard(Str(it, "date"), Str(it, "title"), Snippet(Str(it, "html"))));
                        });
                    }
                catch (Exception e)
                    {
                    Log.Write("новости: " + e.Message);
                    // On failure the message is added to the panel without clearing it.
                    Ui(delegate { News.Children.Add(Themed(new TextBlock { Text = "Новости не загрузились - они есть на сайте и в Telegram", FontSize = 14 }, "C.Dim")); });
                    }
                });
            }

        static string Str(Dictionary<string, object> d, string k)
            {
            // A missing key and a null value both give "".
            object v; return d.TryGetValue(k, out v) && v != null ? v.ToString() : "";
            }

        // В списке только текст заметки, первые ~150 знаков
        static string Snippet(string html)
            {
            // Tags become spaces so words from neighbouring tags do not merge. Decoding comes
            // after stripping, so an escaped "&lt;" in the text is not taken for a tag. The result
            // is at most 153 characters.
            string t = Regex.Replace(html, "<[^>]+>", " ");
            t = WebUtility.HtmlDecode(t);
            t = Regex.Replace(t, @"\s+", " ").Trim();
            // Text of 150 characters or fewer is returned unchanged; longer text keeps its first
            // 150 characters with trailing spaces removed, then "...".
            return t.Length > 150 ? t.Substring(0, 150).TrimEnd() + "..." : t;
            }

        static SolidColorBrush Brush(string hex)
            {
            // Accepts #RRGGBB and #AARRGGBB; the theme tables use both.
            return (SolidColorBrush)new BrushConverter().ConvertFromString(hex);
            }

        // Цвет текста - динамическим ресурсом, чтобы менялся вместе с темой
        static TextBlock Themed(TextBlock t, string key)
            {
            t.SetResourceReference(TextBlock.ForegroundProperty, key);
            return t;
            }

        // Кисти - ресурсы окна, интерфейс читает их через DynamicResource и меняется сразу.
        void ApplyTheme(string name, bool animate)
            {
            // Only "C." keys become brushes; FadeLeft, FadeTop and Icon are read separately below.
            // The brushes are written first, because col reads C.Bg.
            Dictionary<string, string> p = Themes[name];

            foreach (var kv in p)
                if (kv.Key.StartsWith("C.")) Resources[kv.Key] = Brush(kv.Value);

            var bg = ((SolidColorBrush)Resources["C.Bg"]).Color;
            // Each fade stop is the background colour with a hex alpha from the table; for example
            // "00" gives a fully transparent stop.
            Func<string, Color> col = delegate(string c) { return Color.FromArgb(Convert.ToByte(c, 16), bg.R, bg.G, bg.B); };
            // The left fade needs three alphas (at 0, 0.33 and 0.56), then turns fully transparent
            // at 0.75.
            var fl = p["FadeLeft"].Split(',');
            var left = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
            left.GradientStops.Add(new GradientStop(col(fl[0]), 0));
            left.GradientStops.Add(new GradientStop(col(fl[1]), 0.33));
            left.GradientStops.Add(new GradientStop(col(fl[2]), 0.56));
            left.GradientStops.Add(new GradientStop(col("00"), 0.75));
            Resources["FadeLeft"] = left;

            // The top fade needs two alphas: one at the top edge, and one at 0.9 after a clear
            // band from 0.16 to 0.62.
            var ft = p["FadeTop"].Split(',');
            var top = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
            top.GradientStops.Add(new GradientStop(col(ft[0]), 0));
            top.GradientStops.Add(new GradientStop(col("00"), 0.16));
            top.GradientStops.Add(new GradientStop(col("00"), 0.62));
            top.GradientStops.Add(new GradientStop(col(ft[1]), 0.9));
            Resources["FadeTop"] = top;

            BitmapImage art;
            if (!_arts.TryGetValue(name, out art))
                {
                art = new BitmapImage();
                art.BeginInit();
                art.StreamSource = Res("bg_" + name + ".jpg");
                // OnLoad decodes the image during EndInit, so the cached BitmapImage does not need
                // the resource stream later.
                art.CacheOption = BitmapCacheOption.OnLoad;
                art.EndInit();
                _arts[name] = art;
                }
            _bg.Source = art;

            // The knob's left margin is 32 for dark and 2 for light.
            var knobTo = new Thickness(name == "dark" ? 32 : 2, 0, 0, 0);
            if (animate)
                {
                _knob.BeginAnimation(FrameworkElement.MarginProperty,
                    new ThicknessAnimation(knobTo, TimeSpan.FromMilliseconds(220)) { EasingFunction = new QuadraticEase() });
                }
            else
                {
                // Removing the animation first is required; otherwise a held animated value would
                // override the Margin set directly.
                _knob.BeginAnimation(FrameworkElement.MarginProperty, null);
                _knob.Margin = knobTo;
                }
            // The active icon uses the same fixed colour in both themes; the inactive one uses the
            // theme's Icon entry.
            var active = Brush("#2A1D0C");
            var inactive = Brush(p["Icon"]);
            _sun.Stroke = name == "light" ? active : inactive;
            _moon.Stroke = name == "dark" ? active : inactive;
            }

        /// <summary>
        /// Text colours are resource references so cards follow the theme, and the "NewsCard" style
        /// comes from the layout's resources. Each card opens the news section of the site.
        /// </summary>
        Button NewsCard(string date, string title, string text)
            {
            var sp = new StackPanel();
            sp.Children.Add(Themed(new TextBlock { Text = date, FontSize = 12 }, "C.Dim"));
            sp.Children.Add(Themed(new TextBlock { Text = title, FontSize = 19, FontWeight = FontWeights.Bold, FontFamily = (FontFamily)Resources["FHead"],
                TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 1, 0, 2) }, "C.Head"));
            sp.Children.Add(Themed(new TextBlock { Text = text, FontSize = 13, TextWrapping = TextWrapping.Wrap, MaxHeight = 36,
                TextTrimming = TextTrimming.WordEllipsis }, "C.Text2"));
            var card = new Button { Content = sp, Style = (Style)((FrameworkElement)Content).FindResource("NewsCard") };
            card.Click += delegate { Open(_cfg.Site + "/#news"); };
            return card;
            }

        // Сервер считается работающим, если status.json обновлён не позже пяти минут назад
        void LoadOnline()
            {
            // "generated" is read as Unix time in milliseconds. An age under 5 minutes means the
            // server is up; a timestamp in the future also counts as up.
            string url = _cfg.Site + "/status.json";
            Task.Run(delegate
                {
                string text; bool up = false;
                try
                    {
                    var j = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(GetText(url));
                    var sv = (Dictionary<string, object>)j["server"];
                    long gen = Convert.ToInt64(j["generated"]);
                    var age = DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(gen);
                    up = age.TotalMinutes < 5;
                    text = up ? "Сервер работает - онлайн " + Convert.ToInt64(sv["online_shown"]) : "Сервер недоступен";
                    }
                catch (Exception e)
                    {
                    Log.Write("онлайн: " + e.Message);
                    text = "Сервер: нет данных";
                    }
                // A single UI update sets both the text and the dot colour, whatever the outcome.
                Ui(delegate
                    {
                    OnlineText.Text = text;
                    OnlineDot.SetResourceReference(Shape.FillProperty, up ? "C.Ok" : "C.Bad");
                    });
                });
            }

        // --shot: снимок окна в PNG и выход
        void Shot(string png, int seconds)
            {
            // A one-shot timer delay gives the window time to load data before the capture. The
            // content is rendered at its actual size at 96 DPI, saved as PNG, and the window then
            // closes.
            var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
            t.Tick += delegate
                {
                t.Stop();
                var root = (FrameworkElement)Content;
                var bmp = new RenderTargetBitmap((int)root.ActualWidth, (int)root.ActualHeight, 96, 96, PixelFormats.Pbgra32);
                bmp.Render(root);
                var enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(bmp));
                using (var f = File.Create(png)) enc.Save(f);
                Close();
                };
            t.Start();
            }
        }
    }
