/*
 * Exercises the task store through a temporary data folder made for each test. It covers seeding
 * at first start, the round trip of every saved field, encryption of data values in the file,
 * missing or broken files, migration of older flat layouts, section counts, phone-id sets,
 * secret-name detection and theme fallback. xUnit builds a new instance for each test, so the
 * constructor gives each test an empty folder of its own through the environment variable that the
 * store paths follow.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MyTaskTracker;
using Xunit;

namespace TrimBoard.Tests
{
    // Jobs 1–5, 9 and 10: storage, sections, my data and themes.
    public class StoreTests
    {
        /// <summary>
        /// A new folder per instance, since xUnit constructs the class once for each test.
        /// </summary>
        readonly string dir = Kit.TempDir();

        public StoreTests() { Environment.SetEnvironmentVariable("TRIMBOARD_DATA_DIR", dir); }

        [Fact]
        public void FirstStartSeedsSampleDataAndSavesIt()
        {
            // Creating the main form seeds the sample data and saves it, so the store can load it
            // back at once.
            using (var f = new MainForm())
            {
                var d = Store.Load();
                Assert.Equal("Мои задачи", d.Groups.Single().Name);
                Assert.Equal(new[] { "Разобрать почту", "Подготовить отчёт" }, d.Groups[0].Tasks.Select(t => t.Title));
                var creds = d.DataGroups.Single().Items;
                Assert.Equal(3, creds.Count);
                // The third sample entry is marked secret and holds the placeholder value.
                Assert.True(creds[2].Secret);
                Assert.Equal("замените-меня", creds[2].Value);
                Assert.True(d.Seeded);
                Assert.Equal("obvemex", Theme.Cur.Id);
                // Even the sample secret value must not appear in the saved file as plain text.
                Assert.DoesNotContain("замените-меня", File.ReadAllText(Store.FilePath()));
            }
        }

        [Fact]
        public void SaveThenLoadKeepsEverythingAndEncryptsValues()
        {
            var d = AppData.Fresh();
            d.Groups.Add(new TaskGroup { Id = "g1", Name = "Работа", Collapsed = true, Tasks = new List<TaskItem>
            {
                new TaskItem { Id = "t1", Title = "Отчёт", Desc = "к пятнице", Status = "work", Folder = "/tmp", Phones = "1,2" },
                new TaskItem { Id = "t2", Title = "Старое", Archived = true, ArchivedAt = "2026-03-01 10:00" },
            } });
            d.Reminders.Add(new Reminder { Id = "r1", Title = "Звонок", When = "2026-03-02 09:00", Repeat = "week", Days = "1,3", Via = "pc,phone", Alert = "both", SoundId = "bell" });
            d.DataGroups.Add(new DataGroup { Id = "d1", Name = "Банк", Items = new List<CredItem>
            {
                new CredItem { Id = "c1", Name = "Пароль", Value = "секрет-123", Secret = true },
                new CredItem { Id = "c2", Name = "Пусто", Value = "" },
            } });
            // Window position, size and the quiet-hours settings are set as well, so the round
            // trip covers the scalar fields too.
            d.ThemeId = "sky"; d.TopMost = false; d.X = 10; d.Y = 20; d.W = 300; d.H = 500;
            d.ColRem = true; d.QuietOff = true; d.QuietFrom = "23:30"; d.QuietTo = "07:00";
            Store.Save(d);

            string text = File.ReadAllText(Store.FilePath());
            Assert.DoesNotContain("секрет-123", text);
            // Values are written with an enc: prefix instead of clear text.
            Assert.Contains("\"Value\":\"enc:", text);
            // Saving leaves the value in memory readable.
            Assert.Equal("секрет-123", d.DataGroups[0].Items[0].Value);

            var l = Store.Load();
            Assert.Equal("Работа", l.Groups[0].Name);
            Assert.True(l.Groups[0].Collapsed);
            var t = l.Groups[0].Tasks[0];
            Assert.Equal(new[] { "t1", "Отчёт", "к пятнице", "work", "/tmp", "1,2" }, new[] { t.Id, t.Title, t.Desc, t.Status, t.Folder, t.Phones });
            Assert.True(l.Groups[0].Tasks[1].Archived);
            var r = l.Reminders.Single();
            Assert.Equal(new[] { "Звонок", "2026-03-02 09:00", "week", "1,3", "pc,phone", "both", "bell" }, new[] { r.Title, r.When, r.Repeat, r.Days, r.Via, r.Alert, r.SoundId });
            Assert.Equal("секрет-123", l.DataGroups[0].Items[0].Value);
            Assert.True(l.DataGroups[0].Items[0].Secret);
            // An empty value stays empty after the round trip.
            Assert.Equal("", l.DataGroups[0].Items[1].Value);
            Assert.Equal(new object[] { "sky", false, 10, 20, 300, 500, true, true, "23:30", "07:00" },
                new object[] { l.ThemeId, l.TopMost, l.X, l.Y, l.W, l.H, l.ColRem, l.QuietOff, l.QuietFrom, l.QuietTo });

            // A value that cannot be decrypted here, as under another account, is saved back as it was.
            File.WriteAllText(Store.FilePath(), "{\"DataGroups\":[{\"Id\":\"d\",\"Name\":\"Банк\",\"Items\":[{\"Id\":\"c\",\"Name\":\"Пароль\",\"Value\":\"enc:AAAA\"}]}]}");
            // Loading and saving again must leave the undecryptable value exactly as it was in the
            // file.
            Store.Save(Store.Load());
            Assert.Contains("\"Value\":\"enc:AAAA\"", File.ReadAllText(Store.FilePath()));
        }

        [Fact]
        public void MissingOrBrokenFileLoadsAsNull()
        {
            // Both a missing file and truncated JSON load as null, not as empty data.
            Assert.Null(Store.Load());
            File.WriteAllText(Store.FilePath(), "{\"Groups\": [");
            Assert.Null(Store.Load());
        }

        [Fact]
        public void LegacyFilesMigrateAndSaveEmpty()
        {
            // The old layout has a flat Tasks list, Creds tagged with an often or main group, and
            // a ColOften collapse flag.
            File.WriteAllText(Store.FilePath(), "{\"Tasks\":[{\"Id\":\"a\",\"Title\":\"Старая\"}],\"Creds\":[" +
                "{\"Id\":\"c1\",\"Name\":\"Часто\",\"Value\":\"v1\",\"Group\":\"often\"},{\"Id\":\"c2\",\"Name\":\"Главное\",\"Value\":\"v2\",\"Group\":\"main\"}],\"ColOften\":true}");
            var d = Store.Load();
            // A legacy file without a theme gets graphite, which is not the theme chosen at first
            // start.
            Assert.Equal("graphite", d.ThemeId);
            Assert.Equal("Мои", d.Groups.Single().Name);
            Assert.Equal("Старая", d.Groups[0].Tasks.Single().Title);
            // Main entries go to the first section and often entries to the second, whatever their
            // order in the file; ColOften becomes the second section's collapsed flag.
            Assert.Equal(new[] { "Основное", "Часто используемое" }, d.DataGroups.Select(g => g.Name));
            Assert.Equal("v2", d.DataGroups[0].Items.Single().Value);
            Assert.Equal("v1", d.DataGroups[1].Items.Single().Value);
            Assert.True(d.DataGroups[1].Collapsed);
            // The flat lists are emptied once their items have moved, so a later load cannot move
            // them a second time.
            Assert.Empty(d.Tasks);
            Assert.Empty(d.Creds);

            Store.Save(d);
            string text = File.ReadAllText(Store.FilePath());
            // The emptied lists are written as empty arrays, and a fresh load still finds exactly
            // two sections, with no duplicates.
            Assert.Contains("\"Tasks\":[]", text);
            Assert.Contains("\"Creds\":[]", text);
            Assert.Equal(2, Store.Load().DataGroups.Count);

            // Flat tasks go to the top of an existing first group.
            File.WriteAllText(Store.FilePath(), "{\"Tasks\":[{\"Id\":\"a\",\"Title\":\"Старая\"}],\"Groups\":[{\"Id\":\"g\",\"Name\":\"Есть\",\"Tasks\":[{\"Id\":\"b\",\"Title\":\"Новая\"}]}],\"ThemeId\":\"mocha\"}");
            d = Store.Load();
            // Migrated flat tasks go before the group's existing tasks, and a theme present in the
            // file is kept.
            Assert.Equal(new[] { "Старая", "Новая" }, d.Groups.Single().Tasks.Select(t => t.Title));
            Assert.Equal("mocha", d.ThemeId);
        }

        [Fact]
        public void SectionCountsMatchWhatIsShown()
        {
            var d = AppData.Fresh();
            d.Groups.Add(new TaskGroup { Tasks = new List<TaskItem> { new TaskItem(), new TaskItem { Archived = true } } });
            d.Groups.Add(new TaskGroup { Tasks = new List<TaskItem> { new TaskItem(), new TaskItem { Archived = true }, new TaskItem { Archived = true } } });
            d.DataGroups.Add(new DataGroup { Items = new List<CredItem> { new CredItem(), new CredItem() } });
            d.DataGroups.Add(new DataGroup { Items = new List<CredItem>() });
            // Only unarchived tasks are counted across groups (1 + 1 = 2) and archived ones
            // separately (1 + 2 = 3); fields count every item in every data section, an empty one
            // included (2 + 0 = 2).
            Assert.Equal(2, d.TaskCount());
            Assert.Equal(3, d.ArchivedCount());
            Assert.Equal(2, d.FieldCount());
        }

        [Fact]
        public void PhoneSetParsesJoinsAndMatches()
        {
            // Parse skips blanks and non-numbers, removes duplicates and sorts, so " 7, 1,x,3,1 "
            // becomes 1, 3, 7.
            Assert.Equal(new List<long> { 1, 3, 7 }, PhoneSet.Parse(" 7, 1,x,3,1 "));
            Assert.Empty(PhoneSet.Parse(null));
            // Join also removes duplicates and sorts: 3, 1, 3 gives "1,3".
            Assert.Equal("1,3", PhoneSet.Join(new long[] { 3, 1, 3 }));
            // Duplicates collapse and the result is sorted, so 5, "2", 2, 2.0 and 5 end as "2,5";
            // null adds nothing.
            Assert.Equal("2,5", PhoneSet.FromJson(new List<object> { 5L, "2", 2, 2.0, null, 5L }));
            // A plain string in place of a list gives an empty set.
            Assert.Equal("", PhoneSet.FromJson("1,2"));
            // An empty set matches every phone, while a non-empty set matches only the ids it
            // lists.
            Assert.True(PhoneSet.Has("", 9));
            Assert.True(PhoneSet.Has("1,9", 9));
            Assert.False(PhoneSet.Has("1,2", 9));
        }

        [Fact]
        public void SecretNamesAreRecognised()
        {
            // Matching ignores case and knows both Russian and English words.
            Assert.True(CredItem.LooksSecret("Пароль от почты"));
            Assert.True(CredItem.LooksSecret("API Key"));
            Assert.True(CredItem.LooksSecret("ТОКЕН бота"));
            Assert.True(CredItem.LooksSecret("PIN-код карты"));
            // A name with no secret word, the empty string and null are all not secret.
            Assert.False(CredItem.LooksSecret("ИНН"));
            Assert.False(CredItem.LooksSecret(""));
            Assert.False(CredItem.LooksSecret(null));
        }

        [Fact]
        public void UnknownThemeFallsBackToTheFirst()
        {
            Theme.Apply("sky");
            Assert.Equal("sky", Theme.Cur.Id);
            // An unknown id or null selects the first theme rather than keeping the previous one.
            Theme.Apply("нет-такой");
            Assert.Same(Theme.All[0], Theme.Cur);
            Theme.Apply(null);
            Assert.Same(Theme.All[0], Theme.Cur);
            // There are eight themes, and no two share an id.
            Assert.Equal(8, Theme.All.Select(p => p.Id).Distinct().Count());
        }
    }
}
