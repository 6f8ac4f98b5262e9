using System;
using System.IO;
using System.Web.Script.Serialization;

namespace Lannovo
    {
    // Настройки игрока - settings.json рядом с логом
    class Settings
        {
        public string Theme { get; set; } = "dark";
        public string Site { get; set; } = Build.Site;
        public string Base { get; set; } = Build.Base;
        public string Root { get; set; }

        static string FileName { get { return Path.Combine(Log.Dir, "settings.json"); } }

        // A missing or unreadable file gives the defaults. Theme must be a key of
        // MainWindow.Themes, so anything other than "light" loads as "dark".
        public static Settings Load()
            {
            Settings s = null;
            try { if (File.Exists(FileName)) s = new JavaScriptSerializer().Deserialize<Settings>(File.ReadAllText(FileName)); }
            catch (Exception e) { Log.Write("настройки: " + e.Message); }
            if (s == null) s = new Settings();
            if (s.Theme != "light") s.Theme = "dark";
            return s;
            }

        // Вызывается из обработчиков кликов: ошибка записи - в лог, не наружу
        public void Save()
            {
            try
                {
                Directory.CreateDirectory(Log.Dir);
                File.WriteAllText(FileName, new JavaScriptSerializer().Serialize(this));
                }
            catch (Exception e) { Log.Write("настройки: " + e.Message); }
            }
        }
    }
