/*
 * Sends JSON requests to the license API with one timeout and returns each answer as a dictionary.
 * Request always yields a status and a body when the server answered, error codes included, and
 * throws only when no response arrived. PostJson turns a non-2xx answer into an object with ok
 * false. GetJson throws on any non-2xx.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace ObveMex
{
    /// <summary>
    /// HTTPS-вызовы с тайм-аутом и разбором JSON в словарь.
    /// </summary>
    public static class Http
    {
        public const string DefaultApi = "https://obvemex.example/shop/api";

        /// <summary>
        /// Адрес API из переменной OBVEMEX_LICENSE_API (хвостовой / срезается)
        /// или адрес по умолчанию.
        /// </summary>
        public static string ApiFromEnvironment()
        {
            string env = Environment.GetEnvironmentVariable("OBVEMEX_LICENSE_API");
            if (!string.IsNullOrEmpty(env))
            {
                // Callers append "/" plus a method name, so a value ending in "api/" is cut to
                // "api" to avoid a double slash.
                return env.TrimEnd('/');
            }
            return DefaultApi;
        }

        public static void EnableModernTls()
        {
            // tlsReady latches on the first call, so the protocol set is changed once per process.
            // TLS 1.1 and 1.2 are OR-ed into the current set rather than replacing it, and a
            // platform refusal is ignored.
            if (tlsReady)
            {
                return;
            }
            tlsReady = true;
            try
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            }
            catch
            {
            }
        }

        private static bool tlsReady;

        /// <summary>
        /// Возвращает тело ответа и HTTP-код; сервер даёт JSON и на ошибки.
        /// Если ответа нет совсем, исключение летит вызывающему.
        /// </summary>
        public static string Request(string method, string url, string jsonBody, string userAgent, int timeoutMs, out int status)
        {
            // Every request enables TLS itself, so callers need no separate setup call.
            EnableModernTls();
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = method;
            req.UserAgent = userAgent;
            req.Timeout = timeoutMs;
            // The same limit applies to getting the response and to each stream read or write.
            req.ReadWriteTimeout = timeoutMs;
            // A null body, as GetJson passes, sends no content at all. Any other body goes out as
            // UTF-8 JSON with its exact byte length.
            if (jsonBody != null)
            {
                byte[] data = Encoding.UTF8.GetBytes(jsonBody);
                req.ContentType = "application/json";
                req.ContentLength = data.Length;
                using (System.IO.Stream s = req.GetRequestStream())
                {
                    s.Write(data, 0, data.Length);
                }
            }
            try
            {
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    status = (int)resp.StatusCode;
                    return ReadAll(resp);
                }
            }
            catch (WebException ex)
            {
                // GetResponse throws WebException for 4xx and 5xx codes. When a response exists,
                // its status and body are returned like a success, because the server sends JSON
                // on errors too. DNS, connection and timeout failures carry no response and are
                // rethrown.
                HttpWebResponse resp = ex.Response as HttpWebResponse;
                if (resp == null)
                {
                    throw;
                }
                using (resp)
                {
                    status = (int)resp.StatusCode;
                    return ReadAll(resp);
                }
            }
        }

        private static string ReadAll(HttpWebResponse resp)
        {
            // The body is always decoded as UTF-8, whatever charset the response declares.
            using (System.IO.Stream s = resp.GetResponseStream())
            using (System.IO.StreamReader r = new System.IO.StreamReader(s, Encoding.UTF8))
            {
                return r.ReadToEnd();
            }
        }

        /// <summary>
        /// Вызов API методом POST с телом JSON; возвращает ответ-объект. Сетевая
        /// ошибка летит вызывающему; если успешный ответ сервера не разбирается
        /// в объект, бросает FormatException.
        /// </summary>
        public static Dictionary<string, object> PostJson(string url, Dictionary<string, object> body, string userAgent, int timeoutMs)
        {
            int status;
            string text = Request("POST", url, Json.Write(body, false), userAgent, timeoutMs, out status);
            Dictionary<string, object> doc = Json.ParseObject(text);
            if (status >= 200 && status < 300)
            {
                if (doc == null)
                {
                    throw new FormatException("Сервер вернул неразборчивый ответ.");
                }
                return doc;
            }
            // A non-2xx answer with a parsable object is passed on as is, so the server's ok,
            // error and message fields reach the caller.
            if (doc != null)
            {
                return doc;
            }
            Dictionary<string, object> fallback = new Dictionary<string, object>(StringComparer.Ordinal);
            fallback["ok"] = false;
            fallback["error"] = "http" + status;
            return fallback;
        }

        /// <summary>
        /// Вызов API по GET: при не-2xx бросает WebException.
        /// </summary>
        public static Dictionary<string, object> GetJson(string url, string userAgent, int timeoutMs)
        {
            int status;
            string text = Request("GET", url, null, userAgent, timeoutMs, out status);
            // A non-2xx answer throws before parsing, so its JSON error body is dropped. A 2xx
            // body is returned as Json.ParseObject gives it, without the null check PostJson
            // makes.
            if (status < 200 || status >= 300)
            {
                throw new WebException("HTTP " + status);
            }
            Dictionary<string, object> doc = Json.ParseObject(text);
            return doc;
        }
    }
}
