/*
 * Tests the update client against the licence server that the build starts, first with its
 * built-in key and then with the key from the repository file. It also covers an unreachable
 * server, the check interval, and the manifest checks on kind, product, licence key and signature.
 * Further cases refuse foreign URLs, bad hashes and versions that are not newer, compare versions
 * numerically, and download with a hash check and cancellation from a local HTTP server. Each
 * client has its own temporary state folder and a clock that the test sets through UtcNow.
 */
using System;
using System.IO;
using System.Linq;
using ObveMex;
using Xunit;

namespace TrimBoard.Tests
{
    // Job 13: updates, against the update feed of the licence server stand-in.
    public class UpdateTests
    {
        /// <summary>
        /// The test clock: Client wires UtcNow to read this field, so changing it moves the
        /// client's time.
        /// </summary>
        DateTime now = new DateTime(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);

        UpdateClient Client()
        {
            var u = new UpdateClient("TrimBoard", "1.4.5", Kit.TempDir());
            u.UtcNow = () => now;
            return u;
        }

        static string StandInKey()
        {
            return Json.GetString(Json.ParseObject(File.ReadAllText(Kit.RepoFile("stubs/update_key.json"))), "public");
        }

        [Fact]
        public void BuiltInKeyFindsNoUpdateAndStandInKeyFindsTheOffer()
        {
            var u = Client();
            u.Api = Kit.Env("OBVEMEX_LICENSE_API");
            // With its built-in key, the client finds no offer and reports that it is up to date.
            Assert.True(u.CheckNow(null).Latest);

            // With the key from the repository file, the signed offer is found.
            u.PublicKey = StandInKey();
            var r = u.CheckNow("ABCD");
            Assert.Null(r.Error);
            Assert.Equal("1.5.0", r.Update.Version);
            Assert.Equal("1.4.5", r.Update.Current);
            // The offer must point under the fixed download prefix and carry a 64-character
            // lower-case hex SHA-256.
            Assert.StartsWith(UpdateClient.DownloadPrefix, r.Update.Url);
            Assert.Matches("^[0-9a-f]{64}$", r.Update.Sha256);

            // A skipped version is not offered quietly, but a manual check still offers it.
            u.Skip("1.5.0");
            // A quiet check hides the skipped version, while a manual check still returns it.
            Assert.Null(u.CheckQuietly(null));
            Assert.Equal("1.5.0", u.CheckNow(null).Update.Version);

            var newer = new UpdateClient("TrimBoard", "1.10", Kit.TempDir());
            newer.PublicKey = StandInKey();
            // Current version 1.10 is numerically above 1.5.0, so nothing is offered even though a
            // text comparison would order them the other way.
            Assert.True(newer.CheckNow(null).Latest);
        }

        [Fact]
        public void NoServerGivesNoConnection()
        {
            var u = Client();
            u.Api = Kit.NoServer;
            // An unreachable server gives the no-connection message on a manual check and null on
            // a quiet one.
            Assert.Equal(UpdateClient.NoConnectionMessage, u.CheckNow(null).Error);
            Assert.Null(u.CheckQuietly(null));
        }

        [Fact]
        public void CheckDueFollowsTheInterval()
        {
            var u = Client();
            // A new state folder has no recorded check, so a check is due.
            Assert.True(u.CheckDue());
            // Any check writes its time, even one without an answer.
            Assert.Null(u.Check(null, Kit.Obj(), true));
            Assert.False(u.CheckDue());
            // A check is due only once a full CheckEverySeconds has passed: one second short is
            // not due, and the exact interval is.
            now = now.AddSeconds(UpdateClient.CheckEverySeconds - 1);
            Assert.False(u.CheckDue());
            now = now.AddSeconds(1);
            Assert.True(u.CheckDue());
            // A clock set back three days before the last check also counts as due, so a backward
            // clock does not stop checks.
            now = now.AddDays(-3);
            Assert.True(u.CheckDue());
        }

        [Fact]
        public void ManifestForAnotherProductOrKeyIsIgnored()
        {
            string pub = Kit.PublicB64(Kit.TestSeed);
            var update = Kit.Obj("version", "2.0");
            // Wraps a token as the manifest field of a compact JSON answer.
            Func<object, string> body = m => Json.Write(Kit.Obj("manifest", m), false);
            string forAll = Kit.Sign(Kit.TestSeed, Kit.Obj("kind", "obvemex-updates", "product", "TrimBoard", "update", update));
            // The update object is returned only when kind, product and signature all match.
            Assert.Equal("2.0", UpdateClient.ParseUpdateAnswer(body(forAll), "TrimBoard", null, pub)["version"]);
            Assert.Null(UpdateClient.ParseUpdateAnswer(body(forAll), "Other", null, pub));
            // Without a public key, no manifest is accepted.
            Assert.Null(UpdateClient.ParseUpdateAnswer(body(forAll), "TrimBoard", null, null));

            string wrongKind = Kit.Sign(Kit.TestSeed, Kit.Obj("kind", "other", "product", "TrimBoard", "update", update));
            Assert.Null(UpdateClient.ParseUpdateAnswer(body(wrongKind), "TrimBoard", null, pub));

            string forKey = Kit.Sign(Kit.TestSeed, Kit.Obj("kind", "obvemex-updates", "product", "TrimBoard", "key", "K1", "update", update));
            // A manifest bound to a key matches the licence key after trimming and ignoring case;
            // a different key, or no key, is refused.
            Assert.NotNull(UpdateClient.ParseUpdateAnswer(body(forKey), "TrimBoard", " k1 ", pub));
            Assert.Null(UpdateClient.ParseUpdateAnswer(body(forKey), "TrimBoard", "K2", pub));
            Assert.Null(UpdateClient.ParseUpdateAnswer(body(forKey), "TrimBoard", null, pub));
        }

        [Fact]
        public void CheckRefusesForeignUrlBadHashAndOldVersion()
        {
            var u = Client();
            string sha = new string('a', 64);
            // Version 1.5 above the current 1.4.5 passes only with a URL under the download prefix
            // and a 64-character hex hash.
            Assert.NotNull(u.Check(null, Kit.Obj("version", "1.5", "url", UpdateClient.DownloadPrefix + "a.exe", "sha256", sha), false));
            Assert.Null(u.Check(null, Kit.Obj("version", "1.5", "url", "https://example.org/a.exe", "sha256", sha), false));
            Assert.Null(u.Check(null, Kit.Obj("version", "1.5", "url", UpdateClient.DownloadPrefix + "a.exe", "sha256", "abc"), false));
            Assert.Null(u.Check(null, Kit.Obj("version", "1.4.5.0", "url", UpdateClient.DownloadPrefix + "a.exe", "sha256", sha), false));
        }

        [Fact]
        public void CompareVersionsIsNumeric()
        {
            // Parts compare as numbers and missing parts count as zero; the result is always -1, 0
            // or 1.
            Assert.Equal(1, UpdateClient.CompareVersions("1.10", "1.4"));
            Assert.Equal(0, UpdateClient.CompareVersions("1.4.0", "1.4"));
            Assert.Equal(-1, UpdateClient.CompareVersions("1.4", "1.4.1"));
            // Text that is not a number counts as 0.
            Assert.Equal(0, UpdateClient.CompareVersions("beta", "0"));
        }

        [Fact]
        public void DownloadChecksTheHashAndCanBeCancelled()
        {
            // 300,000 bytes in a repeating 0 to 255 pattern.
            byte[] content = Enumerable.Range(0, 300000).Select(i => (byte)i).ToArray();
            string url;
            using (var server = Kit.Serve(content, out url))
            {
                var u = Client();
                u.DownloadDir = Kit.TempDir();
                var info = new UpdateInfo { Version = "1.5.0", Url = url, Sha256 = Util.Sha256Hex(content) };
                long seen = 0;
                // The progress callback's last call must report every byte.
                string path = u.Download(info, (got, total) => seen = got, null);
                // The file name comes from the URL path, without the query string.
                Assert.Equal(Path.Combine(u.DownloadDir, "TrimBoard-1.5.0-setup.exe"), path);
                Assert.Equal(content, File.ReadAllBytes(path));
                Assert.Equal(content.Length, seen);
                Assert.Single(Directory.GetFiles(u.DownloadDir));

                u.DownloadDir = Kit.TempDir();
                // A wrong hash throws and leaves no file behind.
                info.Sha256 = new string('0', 64);
                Assert.Throws<UpdateError>(() => u.Download(info, null, null));
                Assert.Empty(Directory.GetFiles(u.DownloadDir));

                info.Sha256 = Util.Sha256Hex(content);
                // A cancel callback that always returns true stops the download with the
                // cancellation message and also leaves no file behind.
                var ex = Assert.Throws<UpdateError>(() => u.Download(info, null, () => true));
                Assert.Equal("Загрузка отменена.", ex.Message);
                Assert.Empty(Directory.GetFiles(u.DownloadDir));
            }
        }
    }
}
