/*
 * Builds and plays notification sounds, and talks to a board server that passes reminders on to
 * linked phones. SoundKit makes its built-in sounds in memory as mono 16-bit PCM WAV. It can also
 * copy a user's audio file into the data folder and later play that file by name through winmm
 * MCI, using the bell when the file is missing. BoardLink loads or creates a board id and secret
 * in board.json when it is constructed. Each server call puts those two values in its JSON body
 * and posts it to the API base plus a method name. Failure comes back as null, false or -1 plus an
 * error string rather than an exception. BuildItems turns reminders into the time-sorted list that
 * Sync sends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Media;
using System.Text;
using ObveMex;

namespace MyTaskTracker
{
    // Правила звуков: набор зашит в приложение (скачать не к чему),
    // реплеер — свой, на NAudio не завязан.
    public static class SoundKit
    {
        /// <summary>
        /// The built-in ids only; "file" is handled separately by Title and Play and has no
        /// synthesised sound of its own.
        /// </summary>
        public static readonly string[] Ids = { "pip", "bell", "soft" };
        public static string Title(string id)
        {
            // Any id not matched, including null, gets the pip's title, which mirrors Wav's
            // default branch.
            switch (id)
            {
                case "bell": return "Колокольчик";
                case "soft": return "Мягкий";
                case "file": return "Свой файл…";
                default: return "Пип-пип";
            }
        }

        /// <summary>
        /// Every duration becomes a sample count at this rate, truncated: 0.11 s gives 2425 samples
        /// (2425.5 cut down), 0.08 s gives 1764.
        /// </summary>
        const int Rate = 22050;
        /// <summary>
        /// Static, so a new Play can stop a built-in sound that is still sounding before it
        /// replaces the player.
        /// </summary>
        static SoundPlayer player;

        public static byte[] Wav(string id)
        {
            // Segments are appended in order, so each case reads as a timeline of tones and gaps.
            var pcm = new List<short>();
            switch (id)
            {
                case "bell":
                    // Three partials whose weights sum to 1.65; with decay 4.5 over 1.3 s the
                    // envelope ends near exp(-5.85), about 0.003, so the bell fades out by itself.
                    Tone(pcm, new[] { 880.0, 1760.0, 2637.0 }, new[] { 1.0, 0.45, 0.2 }, 1.3, 4.5);
                    break;
                case "soft":
                    // Two rising notes with a 40 ms gap, each with its own decay, so the pair
                    // sounds rounded rather than clipped.
                    Tone(pcm, new[] { 523.0 }, new[] { 1.0 }, 0.35, 5.0);
                    Silence(pcm, 0.04);
                    Tone(pcm, new[] { 659.0 }, new[] { 1.0 }, 0.55, 4.0);
                    break;
                // Also used for "file", null and unknown ids: two flat 110 ms beeps with 80 ms
                // between them, 6614 samples in all.
                default:
                    Tone(pcm, new[] { 1320.0 }, new[] { 1.0 }, 0.11, 0);
                    Silence(pcm, 0.08);
                    Tone(pcm, new[] { 1320.0 }, new[] { 1.0 }, 0.11, 0);
                    break;
            }
            return ToWav(pcm);
        }

        static void Silence(List<short> pcm, double sec)
        {
            int n = (int)(sec * Rate);
            for (int i = 0; i < n; i++) pcm.Add(0);
        }

        static void Tone(List<short> pcm, double[] freq, double[] amp, double sec, double decay)
        {
            // Samples for this segment; a duration under one sample period adds nothing.
            int n = (int)(sec * Rate);
            double sum = 0;
            // Sum of the weights, used below to scale the mixed partials back into the range -1 to
            // 1.
            foreach (double a in amp) sum += a;
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)Rate;
                double v = 0;
                for (int k = 0; k < freq.Length; k++)
                    v += amp[k] * Math.Sin(2 * Math.PI * freq[k] * t);
                // Because every weight used here is positive, the normalised mix never exceeds 1
                // in magnitude, whatever the number of partials.
                v /= sum;
                double env = decay > 0 ? Math.Exp(-decay * t) : 1.0;       // щипок затухает, колокол держится
                // Linear ramps of 176.4 samples (8 ms at 22050 Hz) at the start and 264.6 samples
                // (12 ms) at the end; the outer Min caps the factor at 1 in the middle.
                double fade = Math.Min(1.0, Math.Min(i / 176.4, (n - i) / 264.6)); // ~8 мс по краям — без щелчков
                // Scaling by 0.55 puts the peak near 18021, well inside the range of a short, so
                // the cast never wraps.
                pcm.Add((short)(v * env * fade * 0.55 * 32767));
            }
        }

        static byte[] ToWav(List<short> pcm)
        {
            // Writes a standard 44-byte RIFF/WAVE header followed by the raw little-endian
            // samples.
            using (var ms = new MemoryStream())
            using (var bw = new BinaryWriter(ms))
            {
                // Two bytes per 16-bit mono sample; the pip's 6614 samples give 13228 data bytes.
                int data = pcm.Count * 2;
                bw.Write(Encoding.ASCII.GetBytes("RIFF"));
                // The RIFF size counts everything after this field: 4 bytes of "WAVE", 24 bytes of
                // fmt chunk and 8 bytes of data header, plus the data. For the pip that is 13264.
                bw.Write(36 + data);
                bw.Write(Encoding.ASCII.GetBytes("WAVE"));
                bw.Write(Encoding.ASCII.GetBytes("fmt "));
                // Length of the fmt chunk body for plain PCM.
                bw.Write(16);
                bw.Write((short)1);          // PCM
                bw.Write((short)1);          // моно
                bw.Write(Rate);
                // Byte rate is rate × channels × 2 bytes, i.e. 44100 per second here.
                bw.Write(Rate * 2);
                bw.Write((short)2);          // блок
                bw.Write((short)16);         // бит на сэмпл
                bw.Write(Encoding.ASCII.GetBytes("data"));
                bw.Write(data);
                foreach (short s in pcm) bw.Write(s);
                // Flush before ToArray so nothing buffered in the writer is left out of the
                // returned bytes.
                bw.Flush();
                return ms.ToArray();
            }
        }

        // свой файл пользователя — в папку данных, в заявке только имя
        public static readonly string[] CustomExt = { ".wav", ".mp3", ".wma" };

        /// <summary>
        /// The MCI command-string interface, used only by PlayFile; Unicode marshalling keeps
        /// non-ASCII paths intact.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("winmm.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        static extern int mciSendString(string cmd, StringBuilder ret, int retLen, IntPtr hwnd);

        /// <summary>
        /// Custom sounds live in a "sounds" subfolder of the same data folder.
        /// </summary>
        public static string SoundsDir() { return Path.Combine(DataDir(), "sounds"); }
        public static string DataDir()
        {
            // A non-empty environment value replaces the roaming AppData location entirely.
            string over = Environment.GetEnvironmentVariable("TRIMBOARD_DATA_DIR");
            if (!string.IsNullOrEmpty(over)) return over;
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TrimBoard");
        }

        /// Копирует выбранный файл в папку данных. Возвращает только имя — его и сохраняют в записи.
        public static string ImportFile(string path)
        {
            // The extension check ignores case, so ".MP3" is accepted and stored in lower case.
            string ext = Path.GetExtension(path).ToLowerInvariant();
            if (!CustomExt.Contains(ext)) throw new InvalidOperationException("Подходят файлы WAV, MP3 и WMA.");
            var fi = new FileInfo(path);
            if (!fi.Exists) throw new FileNotFoundException("Файл не найден.");
            // The limit is 5 MiB, 5242880 bytes; a larger file is rejected before anything is
            // copied.
            if (fi.Length > 5 * 1024 * 1024) throw new InvalidOperationException("Файл больше 5 МБ — выберите покороче.");
            // Creating the folder first lets the copy succeed on first use; an existing folder is
            // left as is.
            Directory.CreateDirectory(SoundsDir());
            // A new random name is made on each import: the first 10 hex digits of a GUID plus the
            // lowercased extension. Importing the same file twice therefore leaves two copies.
            string name = Guid.NewGuid().ToString("N").Substring(0, 10) + ext;
            // Overwrite is allowed, so a rare name collision replaces the older file instead of
            // failing.
            File.Copy(path, Path.Combine(SoundsDir(), name), true);
            return name;
        }

        public static void Play(string id, string customFile)
        {
            try
            {
                if (id == "file" && !string.IsNullOrEmpty(customFile))
                {
                    // имя файла → местный путь: из своей папки, а после синхронизации в ней уже его
                    // раньше воспроизводился путь, который прислал другой компьютер — MCI его не найдёт
                    string local = Path.Combine(SoundsDir(), Path.GetFileName(customFile));
                    // The custom sound is played only if the file exists in this machine's sounds
                    // folder; otherwise the code switches to the built-in bell.
                    if (File.Exists(local)) { PlayFile(local); return; }
                    id = "bell";
                }
                // Stopping the previous player first keeps two built-in sounds from overlapping;
                // any error from Stop is ignored.
                if (player != null) { try { player.Stop(); } catch { } }
                // A null id becomes the pip; the WAV is rebuilt from scratch on every call.
                player = new SoundPlayer(new MemoryStream(Wav(id ?? "pip")));
                player.Play();
            }
            catch { }
        }

        // свой файл: winmm проигрывает сам во всё подряд — и WAV, и MP3, и WMA
        static void PlayFile(string path)
        {
            // Closing the fixed alias first means only one custom sound plays at a time; closing
            // an alias that is not open just returns an error code, which is ignored.
            mciSendString("close trimboard_snd", null, 0, IntPtr.Zero);
            // Only ".wav", in any case, uses the waveaudio device; MP3 and WMA go to mpegvideo.
            string type = path.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) ? "waveaudio" : "mpegvideo";
            // The path is quoted so that spaces survive; play is sent only when open returns 0.
            if (mciSendString("open \"" + path + "\" type " + type + " alias trimboard_snd", null, 0, IntPtr.Zero) == 0)
                mciSendString("play trimboard_snd", null, 0, IntPtr.Zero);
        }
    }

    // Доска задач — актуальные записи шлются серверу, тот кладёт их участникам в Telegram.
    public class BoardLink
    {
        public const string DefaultApi = "https://reminders.example/board/api";
        public const string BotName = "example_reminder_bot";
        const string UA = "TrimBoard/1.4.5";
        /// <summary>
        /// Length of the occurrence window in BuildItems: each reminder is expanded from one minute
        /// ago to this many days ahead.
        /// </summary>
        public const int HorizonDays = 7;
        /// <summary>
        /// Upper limit on the list BuildItems returns, applied after sorting, so the latest
        /// occurrences are the ones dropped.
        /// </summary>
        public const int MaxItems = 1200;

        string file;
        string api;
        /// <summary>
        /// Public fields, filled by Load in the constructor before any server call uses them
        /// through Body.
        /// </summary>
        public string BoardId = "";
        public string Secret = "";

        public BoardLink(string dir, string apiBase)
        {
            file = Path.Combine(dir, "board.json");
            // A null base falls back to the default. Trailing slashes are removed so Post can
            // always join base and method with a single "/".
            api = (apiBase ?? DefaultApi).TrimEnd('/');
            Load();
        }

        /// <summary>
        /// Tells whether credentials were saved in dir, without constructing a BoardLink, which
        /// would create them.
        /// </summary>
        public static bool Exists(string dir) { return File.Exists(Path.Combine(dir, "board.json")); }

        // запасной способ (если когда-то понадобится иметь на ПК тестовый сервер):
        // переменная TRIMBOARD_BOARD_API, например http://127.0.0.1:8645
        public static string ApiFromEnvironment()
        {
            // An empty or missing variable counts as unset.
            string over = Environment.GetEnvironmentVariable("TRIMBOARD_BOARD_API");
            if (!string.IsNullOrEmpty(over)) return over;
            return DefaultApi;
        }

        void Load()
        {
            // A missing or unreadable file presumably yields null, leaving both fields empty so
            // that the check below creates fresh values.
            var d = Util.LoadJsonFile(file);
            if (d != null)
            {
                BoardId = Json.GetString(d, "board_id") ?? "";
                Secret = Json.GetString(d, "secret") ?? "";
            }
            // The id must be exactly 32 characters and the secret at least 32; anything else,
            // including a half-written file, is replaced by a new random pair.
            if (BoardId.Length != 32 || Secret.Length < 32)
            {
                BoardId = RandomHex(16); Secret = RandomHex(24);
                var o = new Dictionary<string, object> { { "board_id", BoardId }, { "secret", Secret } };
                // If saving fails, the new pair exists only in memory, and the next start will not
                // find it and will create another.
                try { Util.SaveJsonFile(Path.GetDirectoryName(file), file, o); } catch { }
            }
        }

        static string RandomHex(int bytes)
        {
            var b = new byte[bytes];
            // Values come from the cryptographic random generator rather than System.Random.
            using (var r = System.Security.Cryptography.RandomNumberGenerator.Create()) r.GetBytes(b);
            return Util.Hex(b);
        }

        Dictionary<string, object> Body()
        {
            // A new dictionary each time, so a caller can add its own keys without changing any
            // other request.
            return new Dictionary<string, object> { { "board_id", BoardId }, { "secret", Secret } };
        }

        Dictionary<string, object> Post(string method, Dictionary<string, object> body)
        {
            // Every operation below goes through this one call, so the URL, user agent and the
            // 12000 argument are the same for all of them.
            return Http.PostJson(api + "/" + method, body, UA, 12000);
        }

        // ---------------- операции ----------------

        /// Код для привязки. null — провал, error подскажет почему.
        public string Pair(out string error)
        {
            error = null;
            try
            {
                // The machine name goes with the pairing request alongside the board credentials.
                var b = Body(); b["pc"] = Environment.MachineName;
                var r = Post("pair", b);
                string code = Json.GetString(r, "code");
                // An empty code is treated as failure; the server's own error text is used when it
                // sends one.
                if (string.IsNullOrEmpty(code)) { error = Json.GetString(r, "error") ?? "сервер не выдал код"; return null; }
                return code;
            }
            catch (Exception ex) { error = "нет связи с сервером: " + ex.Message; return null; }
        }

        /// Сколько телефонов привязано. -1 — провал.
        public int Phones(out string error)
        {
            // Built on PhoneNames, so the count is the same padded or trimmed length that
            // PhoneNames returns.
            var names = PhoneNames(out error);
            return names == null ? -1 : names.Count;
        }

        /// Привязанные телефоны по именам (по порядку привязки; без имени — пустая строка).
        /// null — провал, error подскажет почему.
        public List<string> PhoneNames(out string error)
        {
            error = null;
            try
            {
                var r = Post("status", Body());
                // The response counts only if "chats" is present and is an integer; otherwise it
                // falls through to the error path below.
                if (r != null && r.ContainsKey("chats") && Util.IsInt(r["chats"], out long n))
                {
                    var list = new List<string>();
                    var names = Json.Get(r, "names") as List<object>;
                    if (names != null) foreach (var x in names) list.Add(x == null ? "" : x.ToString().Trim());
                    while (list.Count < n) list.Add("");                 // имён меньше, чем телефонов
                    // With chats = 1 and names ["A", "B"], the extra name is cut off, giving
                    // ["A"].
                    if (list.Count > n) list.RemoveRange((int)n, list.Count - (int)n);
                    return list;
                }
                error = Json.GetString(r, "error") ?? "неожиданный ответ сервера";
                return null;
            }
            catch (Exception ex) { error = "нет связи с сервером: " + ex.Message; return null; }
        }

        /// Привязанные телефоны по id — чтобы отключить ОДИН из них, не трогая остальные.
        public List<KeyValuePair<long, string>> PhoneList(out string error)
        {
            error = null;
            try
            {
                var r = Post("status", Body());
                var list = r == null ? null : Json.Get(r, "phones") as List<object>;
                if (list == null) { error = Json.GetString(r, "error") ?? "сервер не прислал список телефонов"; return null; }
                var res = new List<KeyValuePair<long, string>>();
                foreach (var o in list)
                {
                    var d = o as Dictionary<string, object>;
                    // Entries that are not objects or have no integer id are skipped silently; the
                    // rest keep the server's order.
                    if (d == null || !Util.IsInt(Json.Get(d, "id"), out long id)) continue;
                    res.Add(new KeyValuePair<long, string>(id, (Json.GetString(d, "name") ?? "").Trim()));
                }
                return res;
            }
            catch (Exception ex) { error = "нет связи с сервером: " + ex.Message; return null; }
        }

        /// Отключить ОДИН телефон по его id.
        public bool UnlinkOne(long chatId, out string error)
        {
            error = null;
            try
            {
                // Unlike Unlink, this request carries a chat_id, so only that phone is removed.
                var b = Body(); b["chat_id"] = chatId;
                var r = Post("unlink", b);
                // Success depends only on a truthy "ok"; a reply without it falls back to an error
                // message.
                if (Json.Truthy(Json.Get(r, "ok"))) return true;
                error = Json.GetString(r, "error") ?? "не удалось отключить";
                return false;
            }
            catch (Exception ex) { error = "нет связи с сервером: " + ex.Message; return false; }
        }

        /// Список телефонов в одну строку с именами: "Дом, Работа, ещё 2"
        /// (сначала именованные, без имени — в конце).
        public static string PhoneSummary(List<string> names)
        {
            if (names == null || names.Count == 0) return "";
            // Named phones keep their order; unnamed ones are only counted.
            var list = new List<string>(); int noname = 0;
            foreach (var n in names) { if (n.Length > 0) list.Add(n); else noname++; }
            // A single unnamed phone with no named ones shows as "без имени". Otherwise the
            // unnamed count is appended: ["", ""] gives "ещё 2", and ["Дом", "", "Работа", ""]
            // gives "Дом, Работа, ещё 2".
            if (noname > 0) list.Add(noname == 1 && list.Count == 0 ? "без имени" : "ещё " + noname);
            return string.Join(", ", list.ToArray());
        }

        /// Тестовая отправка. true — сервер принял ("sent":0 — значит нет телефонов).
        public bool Test(out string error)
        {
            error = null;
            try
            {
                var r = Post("test", Body());
                // Any reply containing "sent" counts as success, even a zero count.
                if (r != null && r.ContainsKey("sent")) return true;
                error = Json.GetString(r, "error") ?? "не удалось отправить";
                return false;
            }
            catch (Exception ex) { error = "нет связи с сервером: " + ex.Message; return false; }
        }

        public bool Unlink(out string error)
        {
            error = null;
            try
            {
                // The same endpoint as UnlinkOne but with no chat_id.
                var r = Post("unlink", Body());
                if (Json.Truthy(Json.Get(r, "ok"))) return true;
                error = Json.GetString(r, "error") ?? "не удалось отключить";
                return false;
            }
            catch (Exception ex) { error = "нет связи с сервером: " + ex.Message; return false; }
        }

        ///  Синхронизация: items — полный желаемый список (пустой — убрать всё).
        public bool Sync(List<Dictionary<string, object>> items, out string error)
        {
            error = null;
            try
            {
                var b = Body();
                // Each item is copied as-is into a List<object> for the "items" field; an empty
                // list asks the server to clear everything.
                var list = new List<object>(); foreach (var it in items) list.Add(it);
                b["items"] = list;
                var r = Post("sync", b);
                // Only the presence of "accepted" matters, not its value.
                if (r != null && r.ContainsKey("accepted")) return true;
                error = Json.GetString(r, "error") ?? "сервер отклонил список";
                return false;
            }
            catch (Exception ex) { error = "нет связи с сервером: " + ex.Message; return false; }
        }

        /// Отправка состояния. state — полный снимок, acked — подтверждённые pid.
        public bool PushState(Dictionary<string, object> state, List<long> acked, out string error)
        {
            error = null;
            try
            {
                var b = Body(); b["state"] = state;
                // Acknowledged ids are boxed one by one into a List<object>, in their given order.
                var list = new List<object>(); foreach (long pid in acked) list.Add(pid);
                b["acked"] = list;
                var r = Post("state", b);
                if (r != null && Json.Truthy(Json.Get(r, "ok"))) return true;
                error = Json.GetString(r, "error") ?? "сервер не принял данные";
                return false;
            }
            catch (Exception ex) { error = "нет связи с сервером: " + ex.Message; return false; }
        }

        /// Программа закрывается: сообщает серверу, что ПК выключен.
        public bool PushOff(out string error)
        {
            error = null;
            try
            {
                // Posts to the same "state" method as PushState, but with only the "off" flag and
                // no snapshot.
                var b = Body(); b["off"] = true;
                var r = Post("state", b);
                if (r != null && Json.Truthy(Json.Get(r, "ok"))) return true;
                error = Json.GetString(r, "error") ?? "сервер не принял данные";
                return false;
            }
            catch (Exception ex) { error = "нет связи с сервером: " + ex.Message; return false; }
        }

        // ---------------- согласия и настройки привязки (phone_options.txt) ----------------

        public static bool Consent(string dir) { return ReadOption(dir, "consent"); }
        /// <summary>
        /// Like Consent, this reads a single flag; a missing file or a read error counts as false.
        /// </summary>
        public static bool Control(string dir) { return ReadOption(dir, "control"); }
        public static bool HasOptions(string dir) { return File.Exists(Path.Combine(dir, "phone_options.txt")); }

        static bool ReadOption(string dir, string name)
        {
            try
            {
                string fp = Path.Combine(dir, "phone_options.txt");
                if (!File.Exists(fp)) return false;
                foreach (var line in File.ReadAllLines(fp))
                    if (line.Trim() == name + "=1") return true;
            }
            catch { }
            return false;
        }

        public static void SaveOptions(string dir, bool consent, bool control)
        {
            try
            {
                Directory.CreateDirectory(dir);
                // Rewrites the whole file with both flags on every call, using CRLF endings; any
                // I/O error is ignored and leaves the old file untouched.
                File.WriteAllText(Path.Combine(dir, "phone_options.txt"),
                    "consent=" + (consent ? "1" : "0") + "\r\ncontrol=" + (control ? "1" : "0") + "\r\n");
            }
            catch { }
        }

        /// Накопленные с телефонов команды ({cmd, ...}). null — провал.
        public List<Dictionary<string, object>> Pull(out string error)
        {
            error = null;
            try
            {
                var r = Post("pull", Body());
                var list = r == null ? null : Json.Get(r, "cmds") as List<object>;
                if (list == null) { error = Json.GetString(r, "error") ?? "неожиданный ответ сервера"; return null; }
                var res = new List<Dictionary<string, object>>();
                // Non-object entries are dropped; the commands keep the order the server sent them
                // in.
                foreach (var o in list) { var d = o as Dictionary<string, object>; if (d != null) res.Add(d); }
                return res;
            }
            catch (Exception ex) { error = "нет связи с сервером: " + ex.Message; return null; }
        }

        // ---------------- сборка пунктов из набора задач ----------------

        /// Пункты для телефонов: каждое срабатывание записи на HorizonDays вперёд,
        /// по времени, не больше MaxItems.
        public static List<Dictionary<string, object>> BuildItems(IEnumerable<Reminder> all, DateTime now, Quiet quiet)
        {
            // Pairs each occurrence time with its item, so the list can be sorted by time before
            // it is cut to MaxItems.
            var items = new List<KeyValuePair<DateTime, Dictionary<string, object>>>();
            foreach (var r in all)
            {
                // Only active reminders marked for phones that also have an id are sent; the id is
                // what ties an item back to its reminder.
                if (r.Done || !r.ViaPhone) continue;
                if (string.IsNullOrEmpty(r.Id)) continue;
                // The window opens one minute before now, so an occurrence that has only just
                // passed is still sent.
                foreach (var at in Recur.Occurrences(r, now.AddMinutes(-1), now.AddDays(HorizonDays), 300))
                {
                    // повторяющиеся в тихие часы не шлём; разовые звучат всегда
                    if (r.IsRepeating && quiet != null && quiet.Covers(at)) continue;
                    var d = new Dictionary<string, object>();
                    d["rid"] = r.Id;
                    // The time goes out in UTC Unix seconds, while the label below uses local
                    // time.
                    d["at"] = Util.UnixSeconds(at.ToUniversalTime());
                    d["title"] = r.Title ?? "";
                    d["desc"] = r.Desc ?? "";
                    // Occurrences today show only the time, such as "14:05"; any other day shows
                    // day and month first, in "dd.MM HH:mm".
                    d["label"] = at.Date == now.Date ? at.ToString("HH:mm") : at.ToString("dd.MM HH:mm");
                    // "to" is left out when Phones is empty, which PhoneSet.Has treats as every
                    // phone.
                    if (!string.IsNullOrEmpty(r.Phones)) d["to"] = PhoneSet.ToJson(r.Phones);
                    items.Add(new KeyValuePair<DateTime, Dictionary<string, object>>(at, d));
                }
            }
            // OrderBy is stable, so occurrences at the same moment keep their reminder order
            // before Take cuts at MaxItems.
            return items.OrderBy(x => x.Key).Take(MaxItems).Select(x => x.Value).ToList();
        }
    }
}
