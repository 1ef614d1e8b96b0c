/*
 * Exercises LicenseClient against a movable clock. The client reads time through UtcNow, and each
 * test shifts the now field to walk the trial through its days. Every test uses a fresh temp
 * folder and a fresh reg path, so first-run data never leaks between tests. Signed activation
 * tokens are written straight into the licence file to test Status offline. Activate, Deactivate,
 * Recheck and CheckClaim run against the server named by OBVEMEX_LICENSE_API, or against
 * Kit.NoServer to get the connection-failure path.
 */
using System;
using System.IO;
using MyTaskTracker;
using ObveMex;
using Xunit;

namespace TrimBoard.Tests
{
    // Job 12: trial and licence, against the licence server stand-in.
    public class LicenseTests
    {
        /// <summary>
        /// A fixed UTC start; every time in these tests is an offset from it.
        /// </summary>
        static readonly DateTime T0 = new DateTime(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// xUnit builds a new instance for each test, so this clock starts at T0 in every test.
        /// </summary>
        DateTime now = T0;

        LicenseClient Client(string dir, string reg, string product = "TrimBoard", string machine = "machine-1")
        {
            var c = new LicenseClient(product, null, dir, reg, machine);
            c.UtcNow = () => now;
            return c;
        }

        /// <summary>
        /// A new GUID per call gives each test its own reg path, so a first run recorded by one
        /// test never shortens another's trial.
        /// </summary>
        static string Reg() { return @"Software\TrimBoardTests\" + Guid.NewGuid().ToString("N"); }

        [Fact]
        public void TrialRunsFourteenDaysThenEnds()
        {
            var c = Client(Kit.TempDir(), Reg());
            var st = c.Status();
            Assert.True(st.IsTrial);
            // A day count of 14 at the start and 1 at 13.9 days means partial days round up. At
            // exactly 14 days the trial is over.
            Assert.Equal(14, st.DaysLeft);
            now = T0.AddDays(13.9);
            Assert.Equal(1, c.Status().DaysLeft);
            now = T0.AddDays(14);
            st = c.Status();
            Assert.True(st.IsExpired);
            Assert.Equal(LicenseStatus.ReasonTrialOver, st.Reason);
        }

        [Fact]
        public void ClockSetBackMoreThanTwoDaysEndsTrial()
        {
            var c = Client(Kit.TempDir(), Reg());
            now = T0.AddDays(5);
            Assert.True(c.Status().IsTrial);
            // Going back 47 hours from the latest time seen is tolerated; going back 49 hours ends
            // the trial.
            now = T0.AddDays(5).AddHours(-47);
            Assert.True(c.Status().IsTrial);
            now = T0.AddDays(5).AddHours(-49);
            var st = c.Status();
            Assert.True(st.IsExpired);
            Assert.Equal(LicenseStatus.ReasonTrialOver, st.Reason);
        }

        [Fact]
        public void DeletingLicenseFileDoesNotRestartTrial()
        {
            string reg = Reg();
            var c = Client(Kit.TempDir(), reg);
            // The first Status call records the first run.
            c.Status();
            File.Delete(c.FilePath);
            now = T0.AddDays(20);
            Assert.True(c.Status().IsExpired);
            // The first run survives deleting FilePath as long as the reg path is kept, and
            // FirstRun reports it as Unix seconds of T0.
            Assert.Equal(Util.UnixSeconds(T0), c.FirstRun());
        }

        [Fact]
        public void ActivationIsRefusedByTheStandInAndStoresNothing()
        {
            var c = Client(Kit.TempDir(), Reg());
            c.Api = Kit.Env("OBVEMEX_LICENSE_API");
            // A whitespace-only key is refused with the prompt to enter a key.
            var empty = c.Activate("  ");
            Assert.False(empty.Ok);
            Assert.Equal("Введите ключ.", empty.Message);

            var o = c.Activate("ABCD-EFGH-IJKL-MNOP");
            Assert.False(o.Ok);
            Assert.Equal("Ключ не найден.", o.Message);
            // A refused activation stores no key in the file.
            Assert.Null(Json.Get(c.Load(), "key"));
            Assert.Null(c.ActivatedKey());

            c.Api = Kit.NoServer;
            o = c.Activate("ABCD-EFGH-IJKL-MNOP");
            Assert.False(o.Ok);
            Assert.StartsWith("Не удалось связаться с сервером", o.Message);
        }

        /// <summary>
        /// Builds a token carrying product, machine, key, expiry and recheck time in UTC ISO form.
        /// It is signed with Kit.TestSeed, so only a client whose PublicKey is Kit.PublicB64 of
        /// that seed accepts it.
        /// </summary>
        string Activation(string product, string machine, DateTime expires, DateTime recheck)
        {
            return Kit.Sign(Kit.TestSeed, Kit.Obj("product", product, "machine", machine, "key", "ABCD-EFGH-IJKL-MNOP",
                "expires", expires.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"), "recheck", recheck.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'")));
        }

        /// <summary>
        /// Writes the key and token straight into the licence file, bypassing Activate. It starts
        /// from Load so the fields already stored are kept.
        /// </summary>
        void Store(LicenseClient c, string token)
        {
            var data = c.Load();
            data["key"] = "ABCD-EFGH-IJKL-MNOP";
            data["activation"] = token;
            Util.SaveJsonFile(c.Dir, c.FilePath, data);
        }

        [Fact]
        public void StoredActivationCountsOnlyForItsProductMachineAndTime()
        {
            string dir = Kit.TempDir(), reg = Reg();
            var c = Client(dir, reg);
            c.PublicKey = Kit.PublicB64(Kit.TestSeed);
            Store(c, Activation("TrimBoard", "machine-1", T0.AddDays(30), T0.AddDays(7)));
            var st = c.Status();
            Assert.True(st.IsLicensed);
            Assert.Equal("ABCD-EFGH-IJKL-MNOP", st.Key);
            // Recheck is due 7 days after T0, so it is false now and true at day 8.
            Assert.False(st.Recheck);
            now = T0.AddDays(8);
            Assert.True(c.Status().Recheck);

            // The built-in key does not accept the test's signature.
            var builtIn = Client(dir, reg);
            // Same folder and reg path but the default PublicKey, so the test signature is
            // rejected.
            Assert.False(builtIn.Status().IsLicensed);

            var otherMachine = Client(dir, reg, "TrimBoard", "machine-2");
            otherMachine.PublicKey = c.PublicKey;
            Assert.False(otherMachine.Status().IsLicensed);

            Store(c, Activation("Other", "machine-1", T0.AddDays(30), T0.AddDays(7)));
            Assert.False(c.Status().IsLicensed);

            Store(c, Activation("TrimBoard", "machine-1", T0.AddDays(30), T0.AddDays(7)));
            now = T0.AddDays(30);
            // At the exact expiry instant the licence no longer counts.
            Assert.False(c.Status().IsLicensed);
        }

        [Fact]
        public void RecheckRefusedRevokesAndDeactivateRefusedKeepsActivation()
        {
            var c = Client(Kit.TempDir(), Reg());
            c.PublicKey = Kit.PublicB64(Kit.TestSeed);
            c.Api = Kit.Env("OBVEMEX_LICENSE_API");
            // The recheck time equals now, so a recheck is already due.
            Store(c, Activation("TrimBoard", "machine-1", T0.AddDays(30), T0));
            Assert.True(c.Status().IsLicensed);

            var off = c.Deactivate();
            Assert.False(off.Ok);
            Assert.Equal("Ключ не найден.", off.Message);
            // A refused deactivation leaves the stored activation in place.
            Assert.True(c.Status().IsLicensed);

            c.Api = Kit.NoServer;
            // An unreachable server leaves the licence as it is; only a refusal from the server
            // revokes it.
            c.Recheck();
            Assert.True(c.Status().IsLicensed);

            c.Api = Kit.Env("OBVEMEX_LICENSE_API");
            c.Recheck();
            var st = c.Status();
            Assert.True(st.IsRevoked);
            Assert.Equal("Ключ не найден.", st.Message);
            // Revocation also clears the activated key.
            Assert.Null(c.ActivatedKey());
        }

        [Fact]
        public void PurchaseClaimIsPendingAtTheStandIn()
        {
            var c = Client(Kit.TempDir(), Reg());
            c.Api = Kit.Env("OBVEMEX_LICENSE_API");
            string claim = LicenseClient.NewClaim(), key;
            // A claim is 32 lowercase hex characters, and PurchaseUrl ends with it as the c
            // parameter.
            Assert.Matches("^[0-9a-f]{32}$", claim);
            Assert.EndsWith("&c=" + claim, c.PurchaseUrl(claim));
            Assert.Equal("pending", c.CheckClaim(claim, out key));
            Assert.Null(key);
            c.Api = Kit.NoServer;
            Assert.Equal("error", c.CheckClaim(claim, out key));
        }

        [Fact]
        public void NoticeTextsFollowTheState()
        {
            Func<int, string> trial = n => LicenseTexts.BannerText(new LicenseStatus { State = LicenseStatus.Trial, DaysLeft = n });
            Assert.Equal("", LicenseTexts.BannerText(new LicenseStatus { State = LicenseStatus.Licensed }));
            // Russian plural forms: 1 takes день, 3 takes дня, and 11 to 14 take дней even though
            // they end in 1 to 4.
            Assert.Contains("осталось 1 день", trial(1));
            Assert.Contains("осталось 3 дня", trial(3));
            Assert.Contains("осталось 11 дней", trial(11));
            Assert.Contains("осталось 14 дней", trial(14));
            Assert.Contains("закончился", LicenseTexts.BannerText(new LicenseStatus { Reason = LicenseStatus.ReasonTrialOver }));
            Assert.Contains("Ключ не найден.", LicenseTexts.BannerText(new LicenseStatus { Reason = LicenseStatus.ReasonRevoked, Message = "Ключ не найден." }));
            // Masking keeps only the first and last groups of four.
            Assert.Equal("ABCD-••••-••••-MNOP", LicenseTexts.MaskKey("ABCD-EFGH-IJKL-MNOP"));
        }
    }
}
