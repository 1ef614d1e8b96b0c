/*
 * Checks that every reminder sound, including the "file" id and null, comes out as a well-formed
 * WAV, and that importing rejects bad files before the sounds folder is created. It also covers
 * the edges of the shared helpers for base64url, time stamps, integer checks and JSON files. Each
 * test stands alone: the import test points the data folder at a fresh temporary directory through
 * an environment variable before it calls into the sound kit.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using MyTaskTracker;
using ObveMex;
using Xunit;

namespace TrimBoard.Tests
{
    // Jobs 6–7: reminder sounds; and ObveMex's Util that the licence and update state rest on.
    public class SoundUtilTests
    {
        [Fact]
        public void EverySoundIsAValidWave()
        {
            // The ids beyond the known list are exercised too: "file" and null must still produce
            // a valid clip.
            foreach (string id in SoundKit.Ids.Concat(new[] { "file", null }))
            {
                byte[] w = SoundKit.Wav(id);
                Assert.Equal("RIFF", Encoding.ASCII.GetString(w, 0, 4));
                // The RIFF size counts everything after its own 8-byte header, so a 4,052-byte
                // file must hold 4,044 here.
                Assert.Equal(w.Length - 8, BitConverter.ToInt32(w, 4));
                Assert.Equal("WAVEfmt ", Encoding.ASCII.GetString(w, 8, 8));
                // Offset 24 of the standard 44-byte header holds the sample rate.
                Assert.Equal(22050, BitConverter.ToInt32(w, 24));
                Assert.Equal("data", Encoding.ASCII.GetString(w, 36, 4));
                // The data size must be the whole file minus the 44-byte header, so no other chunk
                // may sit between fmt and data.
                Assert.Equal(w.Length - 44, BitConverter.ToInt32(w, 40));
                // Every clip needs more than 4000 bytes of samples, so no id may yield a
                // near-empty sound; the id becomes the failure message.
                Assert.True(w.Length > 44 + 4000, id);
            }
            // The bell and soft clips must differ in length, and "file" must give exactly the pip
            // bytes.
            Assert.NotEqual(SoundKit.Wav("bell").Length, SoundKit.Wav("soft").Length);
            Assert.Equal(SoundKit.Wav("pip"), SoundKit.Wav("file"));
        }

        [Fact]
        public void ImportFileKeepsOnlyGoodFilesUnderANewName()
        {
            // Separate folders keep the source files apart from the sounds folder created under
            // the data folder.
            string data = Kit.TempDir(), src = Kit.TempDir();
            Environment.SetEnvironmentVariable("TRIMBOARD_DATA_DIR", data);
            // The good source has a Cyrillic name and an upper-case extension, yet it must be
            // accepted and stored under a new name.
            string txt = Path.Combine(src, "a.txt"), big = Path.Combine(src, "big.mp3"), good = Path.Combine(src, "Звонок.WAV");
            File.WriteAllText(txt, "x");
            // This file is one byte over 5 MiB and must be refused.
            File.WriteAllBytes(big, new byte[5 * 1024 * 1024 + 1]);
            File.WriteAllBytes(good, SoundKit.Wav("bell"));

            Assert.Throws<InvalidOperationException>(() => SoundKit.ImportFile(txt));
            Assert.Throws<FileNotFoundException>(() => SoundKit.ImportFile(Path.Combine(src, "нет.wav")));
            Assert.Throws<InvalidOperationException>(() => SoundKit.ImportFile(big));
            // None of the failed imports may create the sounds folder.
            Assert.False(Directory.Exists(SoundKit.SoundsDir()));

            string name = SoundKit.ImportFile(good);
            // The stored name is ten lower-case hex characters plus .wav, whatever the source file
            // was called.
            Assert.Matches("^[0-9a-f]{10}\\.wav$", name);
            Assert.Equal(Path.Combine(data, "sounds"), SoundKit.SoundsDir());
            Assert.Equal(SoundKit.Wav("bell"), File.ReadAllBytes(Path.Combine(SoundKit.SoundsDir(), name)));
        }

        [Fact]
        public void Base64UrlStampsAndIntegers()
        {
            // Standard base64 of 0xFB 0xFF is "+/8=". Base64url swaps + and / for - and _ and
            // drops the padding, which gives "-_8".
            Assert.Equal("-_8", Util.B64Url(new byte[] { 0xFB, 0xFF }));
            // Lengths 0 to 3 cover every padding remainder, and 10 covers a longer run.
            foreach (int n in new[] { 0, 1, 2, 3, 10 })
            {
                byte[] b = Enumerable.Range(0, n).Select(i => (byte)(i * 37)).ToArray();
                Assert.Equal(b, Util.UnB64Url(Util.B64Url(b)));
            }
            // Five characters leave a remainder of 1 modulo 4, which no byte count can encode, so
            // decoding must fail.
            Assert.Throws<FormatException>(() => Util.UnB64Url("abcde"));

            DateTime t;
            Assert.True(Util.TryParseStamp("2026-03-01T12:30:00Z", out t));
            Assert.Equal(new DateTime(2026, 3, 1, 12, 30, 0, DateTimeKind.Utc), t);
            Assert.Equal(DateTimeKind.Utc, t.Kind);
            // A space instead of T and a missing Z are refused, so only the strict UTC form
            // parses.
            Assert.False(Util.TryParseStamp("2026-03-01 12:30:00", out t));
            // A value that is not a string is refused rather than converted.
            Assert.False(Util.TryParseStamp(1234L, out t));

            long v;
            Assert.True(Util.IsInt(5L, out v) && v == 5);
            Assert.True(Util.IsInt(7, out v) && v == 7);
            // Only integral values pass: a double equal to 1 and a numeric string are both
            // rejected.
            Assert.False(Util.IsInt(1.0, out v));
            Assert.False(Util.IsInt("5", out v));
            // Half a second before the epoch gives -1, not 0, so the seconds round down rather
            // than toward zero.
            Assert.Equal(-1, Util.UnixSeconds(Util.Epoch.AddMilliseconds(-500)));
        }

        [Fact]
        public void JsonFilesLoadEmptyWhenBrokenAndSaveOverOld()
        {
            string dir = Kit.TempDir(), path = Path.Combine(dir, "state.json");
            // A missing file, unparsable text and a JSON array all load as an empty object rather
            // than throwing.
            Assert.Empty(Util.LoadJsonFile(path));
            File.WriteAllText(path, "{broken");
            Assert.Empty(Util.LoadJsonFile(path));
            File.WriteAllText(path, "[1]");
            Assert.Empty(Util.LoadJsonFile(path));

            Util.SaveJsonFile(dir, path, Kit.Obj("a", 1L));
            // The second save replaces the whole file, so only key b remains.
            Util.SaveJsonFile(dir, path, Kit.Obj("b", "два"));
            var d = Util.LoadJsonFile(path);
            Assert.Equal(new[] { "b" }, d.Keys);
            Assert.Equal("два", d["b"]);
            // The save leaves no extra temporary or backup file in the folder.
            Assert.Equal(new[] { path }, Directory.GetFiles(dir));
        }
    }
}
