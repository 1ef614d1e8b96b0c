/*
 * Reads and writes the AppData JSON file, encrypting data-item values with DPAPI for the current
 * Windows user when saving and decrypting them when loading. Load fills null lists, moves the
 * older layouts (a flat task list and a flat credential list) into groups, then decrypts. Save
 * builds a separate AppData with encrypted copies of the items and writes it through a temporary
 * file. Both methods swallow every exception: Load then returns null and Save returns silently, so
 * a caller cannot tell whether a save succeeded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;

namespace MyTaskTracker
{
    // Хранение: данные одного пользователя в %APPDATA%\TrimBoard\data.json (JSON).
    public static class Store
    {
        // Значения этих полей шифруются вшитой привязкой к Windows-аккаунту
        // (DPAPI, текущий пользователь) — а не пользовательским паролем.

        public static string Dir()
        {
            // A non-empty TRIMBOARD_DATA_DIR replaces the default folder under the roaming
            // application data path.
            string over = Environment.GetEnvironmentVariable("TRIMBOARD_DATA_DIR");
            if (!string.IsNullOrEmpty(over)) return over;
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TrimBoard");
        }
        public static string FilePath() { return Path.Combine(Dir(), "data.json"); }

        private const string Prefix = "enc:";

        private static string Protect(string s)
        {
            // Null and empty values are stored unchanged, so they never get the prefix; a value that
            // still holds the prefix could not be decrypted and is stored as it was read.
            if (string.IsNullOrEmpty(s) || s.StartsWith(Prefix)) return s;
            try
            {
                // No extra entropy is passed, so decryption needs only the same Windows user. The
                // Base64 text gets the prefix so that Unprotect can tell it from a plain value,
                // and on failure the plain value is kept.
                byte[] enc = ProtectedData.Protect(Encoding.UTF8.GetBytes(s), null, DataProtectionScope.CurrentUser);
                return Prefix + Convert.ToBase64String(enc);
            }
            catch { return s; }
        }

        /// <summary>
        /// If decryption fails, for example under another Windows account, the value comes back
        /// still encrypted, and the next Save writes it back unchanged.
        /// </summary>
        private static string Unprotect(string s)
        {
            if (string.IsNullOrEmpty(s) || !s.StartsWith(Prefix)) return s;   // значения прежней версии — как есть
            try
            {
                byte[] dec = ProtectedData.Unprotect(Convert.FromBase64String(s.Substring(Prefix.Length)), null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(dec);
            }
            catch { return s; }
        }

        public static AppData Load()
        {
            try
            {
                string f = FilePath();
                // A missing file returns null, the same result the catch below gives for an
                // unreadable or malformed file.
                if (!File.Exists(f)) return null;
                using (FileStream fs = File.OpenRead(f))
                {
                    var ser = new DataContractJsonSerializer(typeof(AppData));
                    AppData d = (AppData)ser.ReadObject(fs);
                    if (d == null) return null;
                    if (d.Tasks == null) d.Tasks = new List<TaskItem>();
                    if (d.Groups == null) d.Groups = new List<TaskGroup>();
                    if (d.Creds == null) d.Creds = new List<CredItem>();
                    if (d.DataGroups == null) d.DataGroups = new List<DataGroup>();
                    if (d.Reminders == null) d.Reminders = new List<Reminder>();
                    // Inner lists are filled as well, because the migrations below and the count
                    // helpers on AppData add to them or enumerate them.
                    foreach (TaskGroup tg in d.Groups) if (tg.Tasks == null) tg.Tasks = new List<TaskItem>();
                    foreach (DataGroup dg in d.DataGroups) if (dg.Items == null) dg.Items = new List<CredItem>();
                    // A loaded file with no theme gets "graphite". A new state from Fresh gets
                    // "obvemex".
                    if (string.IsNullOrEmpty(d.ThemeId)) d.ThemeId = "graphite";
                    // миграция: переносим плоский список задач в группу
                    if (d.Tasks.Count > 0)
                    {
                        TaskGroup g = d.Groups.FirstOrDefault();
                        if (g == null)
                        {
                            g = new TaskGroup { Id = Guid.NewGuid().ToString("N").Substring(0, 12), Name = "Мои", Tasks = new List<TaskItem>() };
                            d.Groups.Add(g);
                        }
                        // Flat tasks go in front of the first group's existing tasks and keep
                        // their relative order; clearing the list keeps them from existing in two
                        // places in memory.
                        g.Tasks.InsertRange(0, d.Tasks);
                        d.Tasks.Clear();
                    }
                    // миграция: прежние группы «Основное»/«Часто используемое» → в данные
                    if (d.Creds.Count > 0)
                    {
                        DataGroup gm = EnsureGroup(d, "Основное", d.ColMain);
                        DataGroup go = EnsureGroup(d, "Часто используемое", d.ColOften);
                        // Items whose Group is "often" go to the second group, and all others,
                        // including a null Group, go to the first. EnsureGroup reuses a group that
                        // already has the name, and ColMain or ColOften only sets Collapsed when
                        // the group is new.
                        foreach (CredItem c in d.Creds) (c.Group == "often" ? go : gm).Items.Add(c);
                        d.Creds.Clear();
                    }
                    // Decryption runs after the migrations so that items moved out of Creds are
                    // decrypted too.
                    foreach (DataGroup g in d.DataGroups)
                        foreach (CredItem c in g.Items) c.Value = Unprotect(c.Value);
                    return d;
                }
            }
            catch { return null; }
        }
        // группа с заданным именем (если нет — создаётся тихо)
        public static DataGroup EnsureGroup(AppData d, string name, bool collapsed)
        {
            // Matching is by exact, case-sensitive Name, and the first match wins if names repeat;
            // a new Id is the first 12 of the 32 hex digits of a GUID.
            DataGroup g = d.DataGroups.FirstOrDefault(x => x.Name == name);
            if (g != null) return g;
            g = new DataGroup { Id = Guid.NewGuid().ToString("N").Substring(0, 12), Name = name, Collapsed = collapsed, Items = new List<CredItem>() };
            d.DataGroups.Add(g);
            return g;
        }

        public static void Save(AppData d)
        {
            try
            {
                Directory.CreateDirectory(Dir());
                // A fresh object is serialized so that the encrypted values never replace the
                // plain ones in the caller's state. Groups and Reminders are assigned by
                // reference, while ColMain, ColOften, Creds and Tasks are left false or empty.
                var o = new AppData
                {
                    Tasks = new List<TaskItem>(),
                    Creds = new List<CredItem>(),
                    Groups = d.Groups,
                    TopMost = d.TopMost, X = d.X, Y = d.Y, W = d.W, H = d.H,
                    ColTasks = d.ColTasks, ColData = d.ColData, ColRem = d.ColRem, Reminders = d.Reminders,
                    Seeded = d.Seeded, SeededGroups = d.SeededGroups, SeededPersonal = d.SeededPersonal, SeededIpBank = d.SeededIpBank,
                    ThemeId = d.ThemeId, SecretsMasked = d.SecretsMasked,
                    QuietOff = d.QuietOff, QuietFrom = d.QuietFrom, QuietTo = d.QuietTo,
                    DataGroups = new List<DataGroup>()
                };
                foreach (DataGroup g in d.DataGroups)
                {
                    DataGroup ng = new DataGroup { Id = g.Id, Name = g.Name, Collapsed = g.Collapsed, Items = new List<CredItem>() };
                    foreach (CredItem c in g.Items)
                        ng.Items.Add(new CredItem { Id = c.Id, Name = c.Name, Secret = c.Secret, Value = Protect(c.Value) });
                    o.DataGroups.Add(ng);
                }
                using (MemoryStream ms = new MemoryStream())
                {
                    var ser = new DataContractJsonSerializer(typeof(AppData));
                    ser.WriteObject(ms, o);
                    string tmp = FilePath() + ".tmp";
                    // The full JSON goes to a .tmp file first, then the old file is deleted and
                    // the temporary file is moved into its place.
                    File.WriteAllBytes(tmp, ms.ToArray());
                    if (File.Exists(FilePath())) File.Delete(FilePath());
                    File.Move(tmp, FilePath());
                }
            }
            catch { }
        }
    }
}
