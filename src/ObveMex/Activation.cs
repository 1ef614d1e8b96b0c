/*
 * Checks a server-signed token of the form payload.signature. Both halves are base64url-decoded,
 * the signature is checked with Ed25519 against a base64 public key, and the payload is parsed as
 * a JSON object. Any failure, thrown exceptions included, gives null.
 */
using System;
using System.Collections.Generic;

namespace ObveMex
{
    /// <summary>
    /// Проверка подписи ключа сервера.
    /// </summary>
    public static class Activation
    {
        /// <summary>
        /// Проверка токена вида "payload.signature" (Ed25519) открытым ключом publicB64.
        /// Возвращает payload как словарь или null.
        /// </summary>
        public static Dictionary<string, object> Verify(string token, string publicB64)
        {
            try
            {
                if (string.IsNullOrEmpty(token))
                {
                    return null;
                }
                // Only the first dot splits the token, so any later dot stays in the signature
                // text and makes its decoding throw, which returns null.
                int dot = token.IndexOf('.');
                if (dot < 0)
                {
                    return null;
                }
                byte[] payload = Util.UnB64Url(token.Substring(0, dot));
                byte[] sig = Util.UnB64Url(token.Substring(dot + 1));
                byte[] pub = Convert.FromBase64String(publicB64 ?? "Iv1FAQ2ezv/04u3VYORjKdj22RpgvhH/nw9HbDdTn8s=");
                if (!Ed25519.Verify(pub, payload, sig))
                {
                    return null;
                }
                // The strict UTF-8 decoder throws on invalid bytes, and the catch turns that into
                // null.
                return Json.ParseObject(new System.Text.UTF8Encoding(false, true).GetString(payload));
            }
            catch
            {
                return null;
            }
        }
    }
}
