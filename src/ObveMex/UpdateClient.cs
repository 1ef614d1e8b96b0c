/*
 * Checks a remote feed for a newer build of one product, downloads the installer it names and
 * starts it silently. FetchUpdateInfo makes the HTTP request and passes the body to
 * ParseUpdateAnswer, which accepts it only if a signed manifest verifies against PublicKey and is
 * for this product and key. Check then compares the offered version with Current, honours a
 * skipped version and accepts only a URL under DownloadPrefix with a 64-hex SHA-256. It also
 * writes last_check to update.json, which CheckDue reads back to limit background checks to one a
 * day. Download streams to a .part file while hashing, and only a matching file is renamed and
 * handed to Install.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace ObveMex
{
    // Клиент ленты обновлений для GUI-программ: приложение спрашивает obvemex.ru, что новее его версии,
    // качает новый установщик, сверяет SHA-256 и запускает его тихо.
    // Версии в этом файле сравниваются числом, не строкой: "1.10" новее "1.4".
    public class UpdateClient
    {
        /// <summary>
        /// 86400 seconds, one day; CheckDue compares the seconds since the stored last_check
        /// against this.
        /// </summary>
        public const int CheckEverySeconds = 24 * 60 * 60;
        // Куда программа вправе пойти за файлом — все установщики obvemex.ru лежат под этим префиксом.
        public const string DownloadPrefix = "https://obvemex.ru/download/";

        private const string UserAgent = "ObveMex update client";
        /// <summary>
        /// The lock is static, so every instance in the process shares it, even for different
        /// products. Monitor locks are re-entrant, so Skip and Check can call Load and Save while
        /// already holding it.
        /// </summary>
        private static readonly object FileLock = new object();

        public string Api = Http.ApiFromEnvironment();
        // Вшитый публичный ключ — нужен только чтобы проверить, что пришло с нашего сервера.
        public string PublicKey = "Iv1FAQ2ezv/04u3VYORjKdj22RpgvhH/nw9HbDdTn8s=";
        /// <summary>
        /// Replaceable clock; CheckDue and Check read time only through it.
        /// </summary>
        public Func<DateTime> UtcNow = () => DateTime.UtcNow;
        public string DownloadDir = Path.Combine(Path.GetTempPath(), "ObveMex-updates");

        public readonly string Product;
        public readonly string Current;
        public readonly string Dir;
        public readonly string FilePath;

        /// <summary>
        /// Without stateDir, state goes to ApplicationData\ObveMex\&lt;product&gt;, falling back
        /// to the user profile when ApplicationData is unavailable.
        /// </summary>
        public UpdateClient(string product, string currentVersion, string stateDir = null)
        {
            Product = product;
            Current = currentVersion;
            if (string.IsNullOrEmpty(stateDir))
            {
                var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                if (string.IsNullOrEmpty(appData)) appData = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                stateDir = Path.Combine(Path.Combine(appData, "ObveMex"), product);
            }
            Dir = stateDir;
            FilePath = Path.Combine(Dir, "update.json");
        }

        // ---- чистая логика -------------------------------------------------------

        // Разбор версии для сравнения: "1.2" > "1.1.9". Хвостовые нули отбрасываются: "1.4.0" и "1.4" — равны.
        // Что не версия (пусто, буквы, больше четырёх частей), — [0].
        public static int[] ParseVersion(string s)
        {
            // One to four dot-separated numbers pass. Anything else, including null, becomes [0],
            // so it never counts as newer than a real version such as "1.0".
            if (s == null || !Regex.IsMatch(s.Trim(), @"^\d+(\.\d+){0,3}$")) return new[] { 0 };
            var parts = new List<int>();
            foreach (var x in s.Trim().Split('.'))
            {
                int v;
                // NumberStyles.None и инвариантная культура — только цифры 0-9 без знака
                // (\d в Regex пропускает и другие цифры Юникода).
                if (!int.TryParse(x, System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out v)) return new[] { 0 };
                parts.Add(v);
            }
            while (parts.Count > 1 && parts[parts.Count - 1] == 0) parts.RemoveAt(parts.Count - 1);
            return parts.ToArray();
        }

        public static int CompareVersions(string a, string b)
        {
            var pa = ParseVersion(a);
            var pb = ParseVersion(b);
            // When one version is a prefix of the other, the longer one wins. For example, [1,4,1]
            // against [1,4] returns 1 by length. Trailing zeros are already gone, so "1.4.0" and
            // "1.4" tie.
            for (int i = 0; i < Math.Min(pa.Length, pb.Length); i++)
                if (pa[i] != pb[i]) return pa[i] < pb[i] ? -1 : 1;
            return pa.Length.CompareTo(pb.Length);
        }

        /// <summary>
        /// Takes object because the JSON value may not be a string; any non-string gives false.
        /// </summary>
        public static bool IsOurs(object url) { var s = url as string; return s != null && s.StartsWith(DownloadPrefix, StringComparison.Ordinal); }

        public static Dictionary<string, object> ParseUpdateAnswer(string body, string product, string key, string publicB64)
        {
            var info = Json.ParseObject(body);
            if (info == null) return null;
            object manifest = Json.Get(info, "manifest");
            // A missing manifest is passed on as an empty string, and a null result from Verify
            // rejects the whole answer.
            string manifestStr = manifest == null ? "" : Json.PyStr(manifest);
            var data = Activation.Verify(manifestStr, publicB64);
            if (data == null) return null;
            if (Json.GetString(data, "kind") != "obvemex-updates" || Json.GetString(data, "product") != product) return null;
            string keyUp = (key ?? "").Trim().ToUpperInvariant();
            object forKey = Json.Get(data, "key");
            // A manifest without "key" applies to every caller. With one, it must equal the
            // caller's trimmed, upper-cased key, and an empty caller key never matches.
            bool keyMatch = forKey == null || (keyUp.Length > 0 && (forKey as string) == keyUp);
            if (!keyMatch) return null;
            return Json.Get(data, "update") as Dictionary<string, object>;
        }

        // ---- сеть ----------------------------------------------------------------

        public Dictionary<string, object> FetchUpdateInfo(string key, int timeoutMs = 10000)
        {
            string url = Api + "/updates?product=" + Uri.EscapeDataString(Product);
            if (!string.IsNullOrEmpty(key)) url = url + "&key=" + Uri.EscapeDataString(key);
            string body;
            try
            {
                int status;
                body = Http.Request("GET", url, null, UserAgent, timeoutMs, out status);
                // A non-2xx status, an exception and a rejected manifest all give null. Callers
                // tell them apart only by asking ServerReachable afterwards.
                if (status < 200 || status >= 300) return null;
            }
            catch { return null; }

            return ParseUpdateAnswer(body, Product, key, PublicKey);
        }

        public bool ServerReachable(int timeoutMs = 10000)
        {
            try { return Json.Truthy(Json.Get(Http.GetJson(Api + "/health", UserAgent, timeoutMs), "ok")); }
            catch { return false; }
        }

        // ---- локальное состояние -------------------------------------------------

        public Dictionary<string, object> Load()
        {
            lock (FileLock) { return Util.LoadJsonFile(FilePath); }
        }

        private void Save(Dictionary<string, object> data)
        {
            lock (FileLock) { Util.SaveJsonFile(Dir, FilePath, data); }
        }

        public bool CheckDue()
        {
            // Seconds since Util.Epoch, the same scale as the last_check value that Check stores.
            double now = (UtcNow() - Util.Epoch).TotalSeconds;
            object last = Json.Get(Load(), "last_check");
            double lastV;
            if (last is long) lastV = (long)last;
            else if (last is double) lastV = (double)last;
            else if (last == null) lastV = 0;
            else return true;
            // Due when a full day has passed or the clock has moved behind the stored time. A
            // missing last_check counts as 0 and is due, and a value of an unexpected type also
            // returns true above.
            return (now - lastV) >= CheckEverySeconds || now < lastV;
        }

        public void Skip(string version)
        {
            // Load, change and Save happen under one lock, so a concurrent Check cannot overwrite
            // the skipped field with stale state.
            lock (FileLock) { var st = Load(); st["skipped"] = version; Save(st); }
        }

        public UpdateInfo Check(string key, Dictionary<string, object> info, bool respectSkip)
        {
            if (info == null) info = FetchUpdateInfo(key, 10000);
            Dictionary<string, object> st;
            lock (FileLock)
            {
                st = Load();
                // Stored before info is examined, so a failed fetch also postpones the next
                // background check by a day.
                st["last_check"] = Util.UnixSeconds(UtcNow()); // дату проверки пишем всегда, даже без ответа и без обновления
                Save(st);
            }
            if (info == null) return null;
            string version = (Json.Get(info, "version") == null) ? "" : Json.PyStr(Json.Get(info, "version"));
            // Only a strictly newer version passes. A missing version becomes "", which parses to
            // [0] and is never newer.
            if (CompareVersions(version, Current) <= 0) return null;
            if (respectSkip)
            {
                object sk = Json.Get(st, "skipped");
                // Only CheckQuietly passes respectSkip as true; CheckNow passes false, so a
                // skipped version still appears there.
                if (sk is string && (string)sk == version) return null;
            }
            object urlObj = Json.Get(info, "url");
            object shaObj = Json.Get(info, "sha256");
            string shaStr = shaObj == null ? "" : Json.PyStr(shaObj);
            // Rejects any URL outside DownloadPrefix and any checksum that is not exactly 64 hex
            // digits. The checksum is stored lower-cased for the case-sensitive comparison in
            // Download.
            if (!IsOurs(urlObj) || !Regex.IsMatch(shaStr, "^[0-9a-fA-F]{64}$")) return null;
            return new UpdateInfo {
                Product = Product, Current = Current, Version = version,
                Url = (string)urlObj, Sha256 = shaStr.ToLowerInvariant(),
                Changes = Json.GetString(info, "changes") ?? ""
            };
        }

        public static readonly string NoConnectionMessage =
            "Не удалось проверить обновления: нет связи с сервером obvemex.ru. Проверьте интернет и попробуйте ещё раз.";

        public UpdateCheckResult CheckNow(string key)
        {
            var r = new UpdateCheckResult();
            try
            {
                var info = FetchUpdateInfo(key, 10000);
                if (info == null)
                {
                    // Only a fetch failure combined with an unreachable health check is reported
                    // as a connection problem.
                    if (!ServerReachable(10000)) { r.Error = NoConnectionMessage; return r; }
                    // An empty answer still goes through Check, so last_check is written, and its
                    // empty version yields no update.
                    info = new Dictionary<string, object>(StringComparer.Ordinal); // «обновлений нет»
                }
                r.Update = Check(key, info, false);
            }
            catch (Exception ex)
            {
                r.Error = "Не удалось проверить обновления: " + ex.Message;
            }
            return r;
        }

        // Фоновый вариант: ничего не кидает.
        public UpdateInfo CheckQuietly(string key)
        {
            try
            {
                var info = FetchUpdateInfo(key, 10000);
                if (info == null)
                {
                    if (!ServerReachable(10000)) return null;
                    info = new Dictionary<string, object>(StringComparer.Ordinal); // «обновлений нет»
                }
                return Check(key, info, true);
            }
            catch { return null; }
        }

        // ---- загрузка ------------------------------------------------------------

        // progress(received, total); total бывает 0, если сервер не сказал размер.
        public string Download(UpdateInfo update, Action<long, long> progress, Func<bool> cancelled, int timeoutMs = 30000)
        {
            Directory.CreateDirectory(DownloadDir);
            // The name is taken from the last path segment, without the query. For example,
            // ".../download/app-1.2.exe?x=1" gives "app-1.2.exe", while an empty or invalid name
            // falls back to product + "-setup.exe".
            string name = update.Url.Split('?')[0];
            int slash = name.LastIndexOf('/');
            name = slash >= 0 ? name.Substring(slash + 1) : name;
            if (name.Length == 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name == "." || name == "..")
                name = Product + "-setup.exe";
            string final = Path.Combine(DownloadDir, name);
            // The download goes to a .part file, and only a verified file is renamed to the final
            // name.
            string part = final + ".part";
            string actual;

            try
            {
                Http.EnableModernTls();
                var req = (HttpWebRequest)WebRequest.Create(update.Url);
                req.UserAgent = UserAgent;
                req.Timeout = timeoutMs;
                req.ReadWriteTimeout = timeoutMs;
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var stream = resp.GetResponseStream())
                using (var outFile = new FileStream(part, FileMode.Create, FileAccess.Write))
                using (var digest = SHA256.Create())
                {
                    // ContentLength is -1 when the server sends no length, and it is reported as 0
                    // here.
                    long total = resp.ContentLength > 0 ? resp.ContentLength : 0;
                    long received = 0;
                    var buf = new byte[256 * 1024];
                    while (true)
                    {
                        // Cancellation is checked before each chunk. UpdateError is rethrown
                        // unchanged below, while any other failure becomes a generic download
                        // error, and both delete the partial file.
                        if (cancelled != null && cancelled())
                            throw new UpdateError("Загрузка отменена.");
                        int n = ReadChunk(stream, buf);
                        if (n <= 0) break;
                        outFile.Write(buf, 0, n);
                        digest.TransformBlock(buf, 0, n, null, 0);
                        received += n;
                        if (progress != null) progress(received, total);
                    }
                    // The hash is completed only after the whole stream has gone through
                    // TransformBlock.
                    digest.TransformFinalBlock(new byte[0], 0, 0);
                    actual = Util.Hex(digest.Hash);
                }
            }
            catch (UpdateError) { Remove(part); throw; }
            catch { Remove(part); throw new UpdateError("Не удалось скачать обновление. Проверьте интернет и попробуйте ещё раз."); }

            if (actual != update.Sha256)
            {
                Remove(part);
                throw new UpdateError("Скачанный файл повреждён или подменён — установка отменена. Попробуйте позже или скачайте программу с obvemex.ru.");
            }
            // File.Move fails when the destination exists, so any earlier installer with the same
            // name is removed first.
            Remove(final);
            File.Move(part, final);
            return final;
        }

        // Stream.Read может вернуть меньше запрошенного — дочитываем буфер целиком (кроме конца потока).
        private static int ReadChunk(Stream s, byte[] buf)
        {
            int got = 0;
            while (got < buf.Length)
            {
                // Keeps reading until the buffer is full or Read returns 0, so only the final
                // chunk is short.
                int r = s.Read(buf, got, buf.Length - got);
                if (r <= 0) break;
                got += r;
            }
            return got;
        }

        public static readonly string[] SilentArgs = { "/VERYSILENT", "/SUPPRESSMSGBOXES", "/NORESTART", "/CLOSEAPPLICATIONS" };

        public static void Install(string installerPath)
        {
            var psi = new ProcessStartInfo(installerPath, string.Join(" ", SilentArgs));
            // The installer is started directly rather than through the shell, with its own folder
            // as working directory, and nothing waits for it to finish.
            psi.UseShellExecute = false;
            psi.WorkingDirectory = Path.GetDirectoryName(installerPath);
            Process.Start(psi);
        }

        private static void Remove(string path)
        {
            // Errors while deleting are ignored, so cleanup never hides the error that triggered
            // it.
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }
    }
}
