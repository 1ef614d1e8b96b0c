/*
 * Shared test helpers: unique temporary folders, Ed25519 signing with a fixed test seed in the
 * same payload.signature base64url form that the client checks, key-value dictionaries, finding
 * files in the repository, and reading required environment variables. Further helpers call the
 * phone endpoints of the board server that the build script starts, and serve a byte array over
 * local HTTP for the download tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using ObveMex;

namespace TrimBoard.Tests
{
    // Общие мелочи тестов: временные папки, подпись тестовым ключом, вызовы стендов.
    static class Kit
    {
        /// <summary>
        /// A fixed 32-byte seed, filled in the static constructor, so keys and signatures are the
        /// same on every run.
        /// </summary>
        public static readonly byte[] TestSeed = new byte[32];
        static Kit() { for (int i = 0; i < 32; i++) TestSeed[i] = (byte)(i * 7 + 1); }

        public static string TempDir()
        {
            // Each call makes a new GUID-named folder under the system temp path, so tests never
            // share files.
            string d = Path.Combine(Path.GetTempPath(), "trimboard-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        public static string PublicB64(byte[] seed)
        {
            byte[] pk = new byte[32];
            // Derives the public key from a seed, so a test can give the client the key that
            // matches its signatures.
            Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.GeneratePublicKey(seed, 0, pk, 0);
            return Convert.ToBase64String(pk);
        }

        /// <summary>Token "payload.signature" in base64url, as the vendor's server signs it.</summary>
        public static string Sign(byte[] seed, Dictionary<string, object> payload)
        {
            // The signed bytes are exactly the compact JSON that is sent as the first part, so the
            // receiver checks the very text it decodes.
            byte[] data = Encoding.UTF8.GetBytes(Json.Write(payload, false));
            byte[] sig = new byte[64];
            Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.Sign(seed, 0, data, 0, data.Length, sig, 0);
            return Util.B64Url(data) + "." + Util.B64Url(sig);
        }

        public static Dictionary<string, object> Obj(params object[] kv)
        {
            var d = new Dictionary<string, object>(StringComparer.Ordinal);
            // Arguments alternate key and value; a repeated key keeps its last value, and an odd
            // count throws on the missing value.
            for (int i = 0; i < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
            return d;
        }

        public static string RepoFile(string relative)
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "build.sh"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return Path.Combine(dir, relative);
        }

        public static string Env(string name)
        {
            string v = Environment.GetEnvironmentVariable(name);
            // Fails with a hint when the tests were not started through the build script that sets
            // these variables.
            if (string.IsNullOrEmpty(v)) throw new InvalidOperationException(name + " is not set: run the tests with ./build.sh test");
            return v;
        }

        /// <summary>Extra endpoints of the board stand-in: what Telegram and the phone would do.</summary>
        public static Dictionary<string, object> Phone(string method, Dictionary<string, object> body)
        {
            return Http.PostJson(Env("TRIMBOARD_BOARD_API") + "/phone/" + method, body, "tests", 5000);
        }

        public const string NoServer = "http://127.0.0.1:9";

        /// <summary>Serves one file over local HTTP for as long as the returned listener lives.</summary>
        public static HttpListener Serve(byte[] content, out string url)
        {
            // Tries ports upward from 18700 until one starts; a busy port throws
            // HttpListenerException and the next port is tried.
            for (int port = 18700; ; port++)
            {
                var l = new HttpListener();
                l.Prefixes.Add("http://127.0.0.1:" + port + "/");
                try { l.Start(); }
                catch (HttpListenerException) { continue; }
                // The URL ends in a setup file name followed by a query string, so download code
                // must take the name from the path alone.
                url = "http://127.0.0.1:" + port + "/files/TrimBoard-1.5.0-setup.exe?x=1";
                // A background thread answers every request with the full content until the
                // listener stops; GetContext then throws, and the catch ends the thread quietly.
                new Thread(delegate ()
                {
                    try
                    {
                        while (l.IsListening)
                        {
                            var ctx = l.GetContext();
                            ctx.Response.ContentLength64 = content.Length;
                            ctx.Response.OutputStream.Write(content, 0, content.Length);
                            ctx.Response.Close();
                        }
                    }
                    catch { }
                }) { IsBackground = true }.Start();
                // Disposing the returned listener stops the server.
                return l;
            }
        }
    }
}
