/*
 * Round-trips Settings through the real settings.json under Log.Dir, then checks that an unknown
 * theme loads as dark and broken JSON gives defaults; the finally block restores the player's file
 * or deletes the one the test created.
 */
using System.IO;
using Xunit;

namespace Lannovo
    {
    // Настройки живут в настоящем settings.json игрока: тест возвращает файл как был
    public class SettingsTests
        {
        [Fact]
        public void SavedSettingsComeBackAndThemeStaysKnown()
            {
            string file = Path.Combine(Log.Dir, "settings.json");
            string was = File.Exists(file) ? File.ReadAllText(file) : null;
            try
                {
                var s = Settings.Load();
                s.Theme = "light";
                s.Root = @"C:\Games\Lineage II";
                s.Save();
                var back = Settings.Load();
                Assert.Equal("light", back.Theme);
                Assert.Equal(@"C:\Games\Lineage II", back.Root);

                // Valid JSON but not a known theme, so Load rewrites Theme to "dark".
                File.WriteAllText(file, "{\"Theme\":\"blue\"}");
                Assert.Equal("dark", Settings.Load().Theme);
                // Deserialize throws, Load logs it and returns new Settings, so Base is
                // Build.Base.
                File.WriteAllText(file, "{ not json");
                Assert.Equal(Build.Base, Settings.Load().Base);
                }
            finally
                {
                if (was != null) File.WriteAllText(file, was);
                else File.Delete(file);
                }
            }
        }
    }
