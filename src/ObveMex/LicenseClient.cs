/*
 * Decides whether the program may run on this machine and talks to the license server. State is
 * kept in a JSON file under the user's application data, and the first-run time is mirrored in the
 * current user's registry. Status combines these with a signed activation token to report
 * licensed, trial or expired. Activate and Recheck post the key and a machine hash and store the
 * signed activation the server returns. Deactivate releases the machine, and CheckClaim fetches a
 * key bought through a purchase link. Every file read and write goes through one static lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Microsoft.Win32;

namespace ObveMex
{
    /// <summary>
    /// Состояние лицензии на этом компьютере.
    /// </summary>
    public class LicenseStatus
    {
        public const string Licensed = "licensed";
        public const string Trial = "trial";
        public const string Expired = "expired";
        public const string ReasonRevoked = "revoked";
        public const string ReasonTrialOver = "trial_over";
        /// <summary>
        /// A status built without setting State reports expired.
        /// </summary>
        public string State = Expired; // LicenseStatus.Licensed / Trial / Expired

        public string Key;
        /// <summary>
        /// DaysLeft is null for licensed, the remaining days for trial and 0 for both expired
        /// cases.
        /// </summary>
        public int? DaysLeft;
        /// <summary>
        /// Set only for a licensed status whose activation carries a "recheck" stamp that has now
        /// passed.
        /// </summary>
        public bool Recheck;
        public string Reason; // только для expired: revoked | trial_over
        /// <summary>
        /// Status fills this only for a revoked key, with the stored revocation text.
        /// </summary>
        public string Message;

        public bool IsLicensed { get { return State == Licensed; } }
        public bool IsTrial { get { return State == Trial; } }
        public bool IsExpired { get { return State == Expired; } }
        /// <summary>
        /// Revoked is a kind of expired, so IsExpired is true as well.
        /// </summary>
        public bool IsRevoked { get { return State == Expired && Reason == ReasonRevoked; } }
    }

    /// <summary>
    /// Result of Activate or Deactivate: a success flag plus text meant for the user.
    /// </summary>
    public class Outcome
    {
        public bool Ok;
        public string Message;

        public Outcome(bool ok, string message)
        {
            Ok = ok;
            Message = message;
        }
    }

    /// <summary>
    /// Лицензирование: испытательный срок, активация ключа на сервере, проверка
    /// подписи активации и освобождение компьютера. Продукт задаётся строкой.
    /// </summary>
    public class LicenseClient
    {
        public readonly string Product;
        public readonly string AppName;
        public readonly string Dir;
        public readonly string FilePath;
        public readonly string RegistryPath;
        public readonly string Machine;
        /// <summary>
        /// Read from the environment once per instance. Because it is a public field, it can be
        /// replaced before any network call.
        /// </summary>
        public string Api = Http.ApiFromEnvironment();
        public string PublicKey = PublicKeyB64;
        /// <summary>
        /// FirstRun and Status both read time only through this delegate, so replacing it shifts
        /// trial, cutback and expiry checks together.
        /// </summary>
        public Func<DateTime> UtcNow = () => DateTime.UtcNow;

        public const string BuyUrlFormat = "https://obvemex.example/buy/?p={0}"; // продукт
        public const string BuyUrlClaimFormat = "https://obvemex.example/buy/?p={0}&c={1}"; // продукт, связка покупки с программой (claim)
        public const int TrialDays = 14;
        public const string PublicKeyB64 = "Iv1FAQ2ezv/04u3VYORjKdj22RpgvhH/nw9HbDdTn8s=";

        /// <summary>
        /// The lock is static, so all instances in the process serialise file access, even for
        /// different products. Monitor locks are reentrant, which lets Status call FirstRun and
        /// Load while already holding it.
        /// </summary>
        private static readonly object FileLock = new object();

        /// <summary>
        /// The data folder falls back from appDataDir to roaming ApplicationData to the user
        /// profile. For product "X" the file is ...\ObveMex\X\license.json and the registry key is
        /// Software\ObveMex\X. The machine hash is computed here unless one is passed in.
        /// </summary>
        public LicenseClient(string product, string appName = null, string appDataDir = null, string registryPath = null, string machine = null)
        {
            Product = product;
            AppName = appName ?? product;
            string dataDir = appDataDir;
            if (string.IsNullOrEmpty(dataDir))
            {
                dataDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            }
            if (string.IsNullOrEmpty(dataDir))
            {
                dataDir = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            }
            Dir = Path.Combine(Path.Combine(dataDir, "ObveMex"), product);
            FilePath = Path.Combine(Dir, "license.json");
            RegistryPath = registryPath ?? (@"Software\ObveMex\" + product);
            Machine = machine ?? MachineId(product);
        }

        /// <summary>
        /// Идентификатор компьютера: хеш от 'obvemex|ПРОДУКТ|MachineGuid'; если
        /// MachineGuid прочитать нельзя — от имени компьютера и пользователя.
        /// </summary>
        public static string MachineId(string product)
        {
            string mg;
            try
            {
                // The 64-bit view is opened explicitly so a 32-bit process reads the same
                // MachineGuid. A missing key or a non-string value throws inside the try and falls
                // back like a missing value.
                using (RegistryKey b = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    using (RegistryKey k = b.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    {
                        mg = (string)k.GetValue("MachineGuid");
                        if (mg == null)
                        {
                            throw new InvalidOperationException();
                        }
                    }
                }
            }
            catch
            {
                // The fallback joins the computer and user names with no separator. Renaming
                // either one changes the hash.
                mg = (Environment.GetEnvironmentVariable("COMPUTERNAME") ?? "") + (Environment.GetEnvironmentVariable("USERNAME") ?? "");
            }
            // The product is part of the hashed text, so each product gets a different
            // 64-character lowercase hex ID on the same machine.
            return Util.Sha256Hex(System.Text.Encoding.UTF8.GetBytes("obvemex|" + product + "|" + mg));
        }

        /// <summary>
        /// Сетевое имя компьютера для показа на сайте (не длиннее 80 символов).
        /// </summary>
        public static string ComputerName()
        {
            string n = Environment.GetEnvironmentVariable("COMPUTERNAME") ?? "";
            if (n.Length <= 80)
            {
                return n;
            }
            // Truncated to the first 80 characters.
            return n.Substring(0, 80);
        }

        /// <summary>
        /// Проверка подписи активации открытым ключом PublicKey.
        /// Возвращает содержимое активации или null.
        /// </summary>
        public Dictionary<string, object> VerifyActivation(string token)
        {
            return Activation.Verify(token, PublicKey);
        }

        // ---------------------------------------------------------------------
        // Состояние (license.json) и первый запуск.
        // ---------------------------------------------------------------------

        public Dictionary<string, object> Load()
        {
            lock (FileLock)
            {
                // Util.LoadJsonFile returns an empty dictionary for a missing or unreadable file,
                // so callers never get null and can add keys directly.
                return Util.LoadJsonFile(FilePath);
            }
        }

        private void Save(Dictionary<string, object> data)
        {
            lock (FileLock)
            {
                // Util.SaveJsonFile writes a .tmp file first and then replaces license.json with
                // it, creating the folder if needed. Exceptions propagate to the caller.
                Util.SaveJsonFile(Dir, FilePath, data);
            }
        }

        /// <summary>
        /// Дата первого запуска, сохранённая в реестре, или null.
        /// </summary>
        private long? RegFirstRun()
        {
            try
            {
                // A missing key, a missing value or a value Convert cannot turn into a long all
                // give null.
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RegistryPath))
                {
                    if (k == null)
                    {
                        return null;
                    }
                    object v = k.GetValue("ts");
                    if (v == null)
                    {
                        return null;
                    }
                    return Convert.ToInt64(v, CultureInfo.InvariantCulture);
                }
            }
            catch
            {
                return null;
            }
        }

        private void SetRegFirstRun(long value)
        {
            try
            {
                // Failures are swallowed, and the file's first_run still keeps the date.
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RegistryPath))
                {
                    k.SetValue("ts", value, RegistryValueKind.QWord);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Дата первого запуска в секундах Unix: самая ранняя из файла состояния и
        /// реестра (или сейчас); обе копии приводятся к ней.
        /// </summary>
        public long FirstRun()
        {
            lock (FileLock)
            {
                Dictionary<string, object> data = Load();
                long now = Util.UnixSeconds(UtcNow());
                // Только целые (строки и вещественные не сравнимы с целыми).
                List<long> seen = new List<long>();
                long stored;
                bool hasStored = Util.IsInt(Json.Get(data, "first_run"), out stored);
                if (hasStored)
                {
                    seen.Add(stored);
                }
                long? reg = RegFirstRun();
                if (reg.HasValue)
                {
                    seen.Add(reg.Value);
                }
                // Taking the minimum means removing either copy, or raising one of them, cannot
                // move the first run later. Example: file 1000, registry 900, now 5000 gives 900,
                // so the file is rewritten to 900 and the registry is left as is. With neither
                // copy present the result is now, written to both, which starts the trial.
                long result = now;
                if (seen.Count > 0)
                {
                    result = seen[0];
                    foreach (long x in seen)
                    {
                        if (x < result)
                        {
                            result = x;
                        }
                    }
                }
                // The file is written only when first_run is missing or differs from the result.
                if (!hasStored || stored != result)
                {
                    data["first_run"] = result;
                    Save(data);
                }
                // The registry is re-read and written only if it differs. If the write fails, the
                // next call tries again.
                long? reg2 = RegFirstRun();
                if (reg2 != result)
                {
                    SetRegFirstRun(result);
                }
                return result;
            }
        }

        // ---------------------------------------------------------------------
        // Статус.
        // ---------------------------------------------------------------------

        /// <summary>
        /// Состояние лицензии: действующая активация, иначе отзыв, испытание или
        /// окончание испытательного срока.
        /// </summary>
        public LicenseStatus Status()
        {
            lock (FileLock)
            {
                // FirstRun goes first because it may rewrite the file, so the Load that follows
                // sees its first_run.
                long first = FirstRun();
                Dictionary<string, object> data = Load();
                DateTime now = UtcNow();

                // Откат часов больше чем на двое суток прекращает испытание.
                double nowSecs = (now - Util.Epoch).TotalSeconds;
                long ts; // если не число, то 0
                if (!Util.IsInt(Json.Get(data, "last_seen"), out ts))
                {
                    ts = 0;
                }
                // The limit is 172,800 seconds. Example: last_seen 1,000,000 and a clock reading
                // 800,000 sets cutback. This ends a trial but does not affect a valid activation
                // or a revocation, which are decided first.
                bool cutback = nowSecs < ts - 2 * 24 * 3600;

                // Отметка последнего запуска двигается только вперёд.
                if (nowSecs > ts)
                {
                    data["last_seen"] = Util.UnixSeconds(now);
                    Save(data);
                }

                string token = Json.GetString(data, "activation");
                Dictionary<string, object> payload = string.IsNullOrEmpty(token) ? null : VerifyActivation(token);
                DateTime exp;
                DateTime rec;
                // A token counts only if its signature checks, it names this product and this
                // machine hash, and its "expires" stamp parses and lies in the future. A token
                // from another machine fails the machine match and falls through to the revocation
                // and trial checks.
                if (payload != null
                    && Json.GetString(payload, "product") == Product
                    && Json.GetString(payload, "machine") == Machine
                    && Util.TryParseStamp(Json.Get(payload, "expires"), out exp) && now < exp)
                {
                    LicenseStatus licensed = new LicenseStatus();
                    licensed.State = LicenseStatus.Licensed;
                    licensed.Key = Json.GetString(payload, "key");
                    licensed.Recheck = Util.TryParseStamp(Json.Get(payload, "recheck"), out rec) && now >= rec;
                    return licensed;
                }

                DateTime firstUtc = Util.FromUnix(first);
                // Whole days used are rounded down. Example: 13.9 days gives 13, leaving 1. At
                // exactly 14 days, left is 0 and the trial is over. If the clock is behind
                // first_run, daysUsed is negative and left exceeds TrialDays.
                int daysUsed = (int)Math.Floor((now - firstUtc).TotalSeconds / 86400.0);
                int left = TrialDays - daysUsed;

                // Revocation comes after the activation check, so a valid token still wins. It
                // comes before the trial check, so a revoked key cannot fall back to trial days.
                if (Json.Truthy(Json.Get(data, "revoked")))
                {
                    LicenseStatus revoked = new LicenseStatus();
                    revoked.State = LicenseStatus.Expired;
                    revoked.Key = Json.GetString(data, "key");
                    revoked.DaysLeft = 0;
                    revoked.Reason = LicenseStatus.ReasonRevoked;
                    revoked.Message = Json.PyStr(Json.Get(data, "revoked"));
                    return revoked;
                }
                if (left > 0 && !cutback)
                {
                    LicenseStatus trial = new LicenseStatus();
                    trial.State = LicenseStatus.Trial;
                    trial.DaysLeft = left;
                    return trial;
                }
                LicenseStatus expired = new LicenseStatus();
                expired.State = LicenseStatus.Expired;
                expired.Key = Json.GetString(data, "key");
                expired.DaysLeft = 0;
                // trial_over covers both used-up days and a clock cutback.
                expired.Reason = LicenseStatus.ReasonTrialOver;
                return expired;
            }
        }

        /// <summary>
        /// Активированный ключ из файла состояния без обращения к серверу, или null.
        /// </summary>
        public string ActivatedKey()
        {
            Dictionary<string, object> data = Load();
            // Key and activation are taken from the file without checking the token's signature,
            // product, machine or expiry. The key is returned trimmed and upper-cased.
            string key = (Json.GetString(data, "key") ?? "").Trim().ToUpperInvariant();
            if (key.Length == 0 || !Json.Truthy(Json.Get(data, "activation")))
            {
                return null;
            }
            return key;
        }

        // ---------------------------------------------------------------------
        // Страничка покупки у поставщика.
        // ---------------------------------------------------------------------

        public string BuyUrl()
        {
            return string.Format(CultureInfo.InvariantCulture, BuyUrlFormat, Product);
        }

        /// <summary>
        /// Случайный код связки покупки с этим компьютером (16 байт в hex).
        /// </summary>
        public static string NewClaim()
        {
            // 16 bytes from a cryptographic generator give a 32-character hex code.
            byte[] b = new byte[16];
            using (System.Security.Cryptography.RandomNumberGenerator rng = System.Security.Cryptography.RandomNumberGenerator.Create())
            {
                rng.GetBytes(b);
            }
            return Util.Hex(b);
        }

        /// <summary>
        /// Страница покупки с кодом связки.
        /// </summary>
        public string PurchaseUrl(string claim)
        {
            // The claim is inserted unescaped. NewClaim's hex output needs no URL escaping.
            return string.Format(CultureInfo.InvariantCulture, BuyUrlClaimFormat, Product, claim);
        }

        /// <summary>
        /// Получение ключа по коду покупки: возвращает статус от сервера или "error".
        /// </summary>
        public string CheckClaim(string claim, out string key, int timeoutMs = 10000)
        {
            key = null;
            // Network errors, non-2xx answers, an unparsed body and a missing status all become
            // "error". Otherwise the server's status text is returned, and key is set whenever the
            // answer has one.
            try
            {
                Dictionary<string, object> r = Http.GetJson(
                    Api + "/claim?c=" + Uri.EscapeDataString(claim) + "&product=" + Uri.EscapeDataString(Product),
                    AppName + " license client",
                    timeoutMs);
                if (r == null)
                {
                    return "error";
                }
                key = Json.Get(r, "key") == null ? null : Json.PyStr(Json.Get(r, "key"));
                object status = Json.Get(r, "status");
                return status == null ? "error" : Json.PyStr(status);
            }
            catch
            {
                return "error";
            }
        }

        // ---------------------------------------------------------------------
        // Активация и освобождение.
        // ---------------------------------------------------------------------

        private Dictionary<string, object> Post(string method, Dictionary<string, object> body, int timeoutMs = 20000)
        {
            // A network failure throws from PostJson. HTTP error codes come back as a dictionary
            // with ok false.
            return Http.PostJson(Api + "/" + method, body, AppName + " license client", timeoutMs);
        }

        /// <summary>
        /// Activate and Recheck share this body, so the server always gets the product, key,
        /// machine hash and display name.
        /// </summary>
        private Dictionary<string, object> ActivateBody(string key)
        {
            Dictionary<string, object> body = new Dictionary<string, object>(StringComparer.Ordinal);
            body["product"] = Product;
            body["key"] = key;
            body["machine"] = Machine;
            body["name"] = ComputerName();
            return body;
        }

        /// <summary>
        /// Привязка ключа к этому компьютеру.
        /// </summary>
        public Outcome Activate(string key)
        {
            // The trimmed key is sent as typed and stored upper-cased after success.
            key = (key ?? "").Trim();
            if (key.Length == 0)
            {
                return new Outcome(false, "Введите ключ.");
            }
            Dictionary<string, object> r;
            try
            {
                r = Post("activate", ActivateBody(key), 20000);
            }
            catch
            {
                return new Outcome(false, "Не удалось связаться с сервером obvemex.example. Проверьте интернет и попробуйте ещё раз.");
            }
            string act = Json.GetString(r, "activation") ?? "";
            // Success needs both the server's ok flag and a token whose signature checks with
            // PublicKey. Status checks product, machine and expiry later.
            if (Json.Truthy(Json.Get(r, "ok")) && VerifyActivation(act) != null)
            {
                // The read and the write happen under one lock, so a concurrent Status or Recheck
                // cannot overwrite this update between them.
                lock (FileLock)
                {
                    Dictionary<string, object> data = Load();
                    data["key"] = key.ToUpperInvariant();
                    data["activation"] = act;
                    // Removing revoked lets a re-activated key leave the revoked state.
                    data.Remove("revoked");
                    Save(data);
                }
                return new Outcome(true, "Лицензия активирована. Спасибо за покупку!");
            }
            string msg = Json.GetString(r, "message");
            return new Outcome(false, string.IsNullOrEmpty(msg) ? "Ключ не принят." : msg);
        }

        /// <summary>
        /// Проверка сохранённой связки и состояния отзыва.
        /// </summary>
        public void Recheck()
        {
            string key = Json.GetString(Load(), "key");
            if (string.IsNullOrEmpty(key))
            {
                return;
            }
            Dictionary<string, object> r;
            try
            {
                // This repeats the activate call with the stored key, upper-cased by Activate, to
                // get a fresh token or learn of a revocation.
                r = Post("activate", ActivateBody(key), 20000);
            }
            catch
            {
                return; // нет сети — работаем как есть
            }
            string act = Json.GetString(r, "activation") ?? "";
            lock (FileLock)
            {
                // The file is reloaded under the lock after the network call, so changes made
                // while waiting are kept.
                Dictionary<string, object> data = Load();
                if (Json.Truthy(Json.Get(r, "ok")) && VerifyActivation(act) != null)
                {
                    data["activation"] = act;
                    Save(data);
                }
                else
                {
                    string err = Json.GetString(r, "error");
                    // Only "revoked" and "key" errors revoke locally, and the key stays so Status
                    // can report it. Other errors, such as "http502" from PostJson, leave the
                    // activation untouched.
                    if (err == "revoked" || err == "key")
                    {
                        data.Remove("activation");
                        string why = Json.GetString(r, "message");
                        data["revoked"] = string.IsNullOrEmpty(why) ? "Ключ отозван." : why;
                        Save(data);
                    }
                }
            }
        }

        /// <summary>
        /// Освобождение этого компьютера от ключа на сервере.
        /// </summary>
        public Outcome Deactivate()
        {
            string key = Json.GetString(Load(), "key");
            if (string.IsNullOrEmpty(key))
            {
                // Without a stored key nothing is sent, and the result counts as success.
                return new Outcome(true, "Лицензия на этом компьютере не активирована.");
            }
            Dictionary<string, object> r;
            try
            {
                Dictionary<string, object> body = new Dictionary<string, object>(StringComparer.Ordinal);
                body["key"] = key;
                body["machine"] = Machine;
                r = Post("deactivate", body, 20000);
            }
            catch
            {
                return new Outcome(false, "Не удалось связаться с сервером obvemex.example.");
            }
            // Only the activation is removed. The key stays, so Status falls back to trial or
            // trial_over, and Recheck would activate this machine again with that key.
            if (Json.Truthy(Json.Get(r, "ok")))
            {
                lock (FileLock)
                {
                    Dictionary<string, object> data = Load();
                    data.Remove("activation");
                    Save(data);
                }
                return new Outcome(true, "Компьютер освобождён. Теперь ключ можно активировать на другом компьютере.");
            }
            string msg = Json.GetString(r, "message");
            return new Outcome(false, string.IsNullOrEmpty(msg) ? "Не получилось освободить компьютер." : msg);
        }
    }
}
