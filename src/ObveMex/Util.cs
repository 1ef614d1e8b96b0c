using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace ObveMex
{
    /// <summary>
    /// Общие мелочи: время Unix, base64url, hex-хеш, безопасное чтение/запись JSON-файлов.
    /// </summary>
    public static class Util
    {
        public static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Кол-во секунд с 1970-01-01 в формате Unix, округляется вниз.
        /// </summary>
        public static long UnixSeconds(DateTime utc)
        {
            // Math.Floor rounds toward the earlier second for instants before the epoch too, so
            // -0.5 s gives -1 rather than 0.
            return (long)Math.Floor((utc - Epoch).TotalSeconds);
        }

        public static DateTime FromUnix(long ts)
        {
            return Epoch.AddSeconds(ts);
        }

        /// <summary>
        /// Строковая метка времени в формате yyyy-MM-ddTHH:mm:ssZ → UTC или ложь,
        /// если это не строка нужного вида.
        /// </summary>
        public static bool TryParseStamp(object v, out DateTime utc)
        {
            // On a false return, utc holds DateTime.MinValue and must not be used.
            utc = DateTime.MinValue;
            string s = v as string;
            if (s == null)
            {
                return false;
            }
            return DateTime.TryParseExact(
                s,
                "yyyy-MM-dd'T'HH:mm:ss'Z'",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                out utc);
        }

        /// <summary>
        /// base64url → байты. Поле дополняется '=' до кратности четырём.
        /// </summary>
        public static byte[] UnB64Url(string s)
        {
            string t = s.Replace('-', '+').Replace('_', '/');
            // Restores the padding that B64Url strips. A length of 10 gives pad 2 and a length of
            // 12 gives 0. A remainder of 1 can never be valid, so FromBase64String throws.
            int pad = (4 - (t.Length % 4)) % 4;
            return Convert.FromBase64String(t + new string('=', pad));
        }

        public static string B64Url(byte[] b)
        {
            string t = Convert.ToBase64String(b);
            // Unpadded URL-safe form. The bytes {0xFB, 0xFF} encode to "+/8=" and come out as
            // "-_8".
            return t.TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public static string Sha256Hex(byte[] b)
        {
            using (System.Security.Cryptography.SHA256 h = System.Security.Cryptography.SHA256.Create())
            {
                return Hex(h.ComputeHash(b));
            }
        }

        public static string Hex(byte[] b)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder(b.Length * 2);
            foreach (byte x in b)
            {
                // Lowercase and two digits per byte, so a 32-byte SHA-256 digest gives 64
                // characters.
                sb.Append(x.ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Строгое целое из разбора: только long или int.
        /// </summary>
        public static bool IsInt(object v, out long value)
        {
            value = 0;
            // Only boxed long and int count. Doubles, strings and other numeric types are
            // rejected, so 1.0 or "5" are never read as a timestamp.
            if (v is long)
            {
                value = (long)v;
                return true;
            }
            if (v is int)
            {
                value = (int)(v);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Файл состояния как словарь; при ошибке — пустой.
        /// </summary>
        public static Dictionary<string, object> LoadJsonFile(string path)
        {
            // A missing file, an unreadable file or broken JSON all look like an empty state.
            // Callers then treat it as a first run with no key.
            try
            {
                Dictionary<string, object> d = Json.ParseObject(System.IO.File.ReadAllText(path, System.Text.Encoding.UTF8));
                // The parser can return null for valid JSON that is not an object, so an empty
                // dictionary stands in.
                return d ?? new Dictionary<string, object>(StringComparer.Ordinal);
            }
            catch
            {
                return new Dictionary<string, object>(StringComparer.Ordinal);
            }
        }

        /// <summary>
        /// Запись файла состояния через временный файл и File.Replace; если замена
        /// не удалась — удаление старого файла и File.Move.
        /// </summary>
        public static void SaveJsonFile(string dir, string path, Dictionary<string, object> data)
        {
            System.IO.Directory.CreateDirectory(dir);
            // Writing to a side file first means a crash during the write leaves the previous
            // state file intact.
            string tmp = path + ".tmp";
            System.IO.File.WriteAllText(tmp, Json.Write(data, true), new System.Text.UTF8Encoding(false));
            if (System.IO.File.Exists(path))
            {
                try
                {
                    System.IO.File.Replace(tmp, path, null);
                }
                catch
                {
                    // Fallback when Replace fails. There is a short window between Delete and Move
                    // in which no state file exists.
                    System.IO.File.Delete(path);
                    System.IO.File.Move(tmp, path);
                }
            }
            else
            {
                System.IO.File.Move(tmp, path);
            }
        }
    }
}
