/*
 * Keeps a case-insensitive key/value map in memory. It is loaded from login.dat in an
 * application-named folder under the roaming AppData when constructed, and written back only when
 * Save is called. Each line is key=value, with the value stored as Base64 of its UTF-8 text, and
 * booleans are stored as "1" or "0". File errors are swallowed, so a missing or unreadable file
 * yields an empty map and callers get their defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace LordeVik.WinForms
{
    /// <summary>
    /// 轻量级本地键值记忆（记住卡密 / 自动登录等）。
    /// 存储在 %APPDATA%\&lt;应用名&gt;\login.dat。
    /// </summary>
    public sealed class LocalSettings
    {
        private readonly string _path;
        /// <summary>
        /// Ignoring case means "Key.Saved" and "key.saved" address the same entry.
        /// </summary>
        private readonly Dictionary<string, string> _map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public LocalSettings(string appName)
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                string.IsNullOrEmpty(appName) ? "LordeVik" : SanitizeFolder(appName));
            try { Directory.CreateDirectory(dir); } catch { }
            _path = Path.Combine(dir, "login.dat");
            Load();
        }

        public string Get(string key, string def = "")
        {
            return _map.TryGetValue(key, out var v) ? v : def;
        }
        public void Set(string key, string value) { _map[key] = value ?? ""; }
        public bool GetBool(string key, bool def = false)
        {
            // Only the exact text "1" counts as true, so a stored "true" reads as false, while a
            // missing key returns def.
            return _map.TryGetValue(key, out var v) ? v == "1" : def;
        }
        public void SetBool(string key, bool value) { _map[key] = value ? "1" : "0"; }

        private void Load()
        {
            try
            {
                if (!File.Exists(_path)) return;
                foreach (var line in File.ReadAllLines(_path, Encoding.UTF8))
                {
                    int idx = line.IndexOf('=');
                    // Lines without '=' or starting with it are skipped; only the first '='
                    // splits, so Base64 padding in the value stays intact.
                    if (idx <= 0) continue;
                    string k = line.Substring(0, idx);
                    string v = line.Substring(idx + 1);
                    // 简单 Base64 防明文
                    try { _map[k] = Encoding.UTF8.GetString(Convert.FromBase64String(v)); } catch { }
                }
            }
            catch { }
        }

        public void Save()
        {
            try
            {
                var sb = new StringBuilder();
                foreach (var kv in _map)
                {
                    sb.Append(kv.Key).Append('=').AppendLine(Convert.ToBase64String(Encoding.UTF8.GetBytes(kv.Value ?? "")));
                }
                // The whole file is rewritten from the map, so loaded entries that were never
                // changed are kept.
                File.WriteAllText(_path, sb.ToString(), Encoding.UTF8);
            }
            catch { }
        }

        private static string SanitizeFolder(string name)
        {
            var invalid = Path.GetInvalidFileNameChars();
            // Each invalid character becomes an underscore, so "A:B" becomes "A_B".
            foreach (var c in invalid) name = name.Replace(c, '_');
            return name;
        }
    }
}
