/*
 * Settings round-trip through plain KEY=VALUE text. Save writes each field on its own line with
 * booleans as 1 or 0. Load starts from the defaults and overwrites only the recognised keys it
 * finds, so missing or unknown keys leave the defaults in place.
 */
using System;

namespace NekoKeyLock {
    // 設定の保存形式。1 行 1 キーの KEY=VALUE 列を書くだけの軽い形式。
    public class Settings {
        public string Unlock = "Ctrl+Alt+L";
        public bool Auto = true;
        public bool Mouse = false;
        public bool Startup = false;
        public bool Sound = true;
        public int IdleMin = 0;

        public string Save() {
            return "unlock=" + Unlock + "\nauto=" + (Auto ? 1 : 0) + "\nmouse=" + (Mouse ? 1 : 0) + "\nstartup=" + (Startup ? 1 : 0) + "\nsound=" + (Sound ? 1 : 0) + "\nidle=" + IdleMin + "\n";
        }

        public static Settings Load(string text) {
            var s = new Settings();
            foreach (var line in (text ?? "").Split('\n')) {
                // Splitting at the first '=' lets a value itself contain '='.
                var eq = line.IndexOf('=');
                if (eq < 0) continue;
                var key = line.Substring(0, eq).Trim();
                var val = line.Substring(eq + 1).Trim();
                int num;
                // If the parse fails, num stays 0, so a bad idle value becomes 0.
                int.TryParse(val, out num);
                switch (key) {
                    case "unlock":
                        // 文法が解決できない値は捨て、組み立て時の規定値に戻す
                        if (Combo.Parse(val) != null) s.Unlock = Combo.Parse(val).ToString();
                        break;
                    // Only exactly "1" means true; "true" or "yes" gives false.
                    case "auto": s.Auto = val == "1"; break;
                    case "mouse": s.Mouse = val == "1"; break;
                    case "startup": s.Startup = val == "1"; break;
                    case "sound": s.Sound = val == "1"; break;
                    // Clamped to 0..240, so 300 becomes 240 and -5 becomes 0.
                    case "idle": s.IdleMin = Math.Max(0, Math.Min(240, num)); break;
                }
            }
            return s;
        }
    }
}
