/*
 * Runs BoardLink against the board server named by Kit.Env. It covers the identity kept in a data
 * folder, linking, listing and unlinking phones, error text for a wrong secret or an unreachable
 * server, saved options, the reminder schedule sent to phones, pushing state and pulling phone
 * commands, and the phones dialog. Redeem pairs a board and hands the code to Kit.Phone's redeem
 * call, returning the new phone id; Held fetches what the server holds for a board. Each board
 * without a given folder gets a new temporary one, so tests share no identity.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MyTaskTracker;
using ObveMex;
using Xunit;

namespace TrimBoard.Tests
{
    // Jobs 14 and 15: phone link and phone sync, against the board server stand-in.
    public class BoardTests
    {
        /// <summary>
        /// Passing dir reopens the identity saved there; without it a new temporary folder yields a
        /// new board.
        /// </summary>
        static BoardLink Board(string dir = null) { return new BoardLink(dir ?? Kit.TempDir(), Kit.Env("TRIMBOARD_BOARD_API")); }

        static long Redeem(BoardLink b, string name)
        {
            string err, code = b.Pair(out err);
            Assert.Null(err);
            var r = Kit.Phone("redeem", Kit.Obj("code", code, "name", name));
            return (long)r["id"];
        }

        static Dictionary<string, object> Held(BoardLink b) { return Kit.Phone("board", Kit.Obj("board_id", b.BoardId)); }

        [Fact]
        public void IdentityIsKeptAndABrokenOneReplaced()
        {
            string dir = Kit.TempDir();
            Assert.False(BoardLink.Exists(dir));
            var a = Board(dir);
            Assert.True(BoardLink.Exists(dir));
            Assert.Equal(32, a.BoardId.Length);
            Assert.True(a.Secret.Length >= 32);
            var again = Board(dir);
            Assert.Equal(a.BoardId, again.BoardId);
            Assert.Equal(a.Secret, again.Secret);

            // Truncated JSON cannot be parsed, so opening the folder again creates a new
            // 32-character identity, and the following open reads that same identity back.
            File.WriteAllText(Path.Combine(dir, "board.json"), "{\"board_id\": \"short\"");
            var fresh = Board(dir);
            Assert.Equal(32, fresh.BoardId.Length);
            Assert.NotEqual(a.BoardId, fresh.BoardId);
            Assert.Equal(fresh.BoardId, Board(dir).BoardId);
        }

        [Fact]
        public void LinkListTestAndUnlinkPhones()
        {
            var b = Board();
            string err;
            Assert.Empty(b.PhoneNames(out err));
            // The name is stored trimmed and an empty name stays "", as the list below shows in
            // link order.
            long home = Redeem(b, " Дом ");
            long other = Redeem(b, "");
            long work = Redeem(b, "Работа");

            Assert.Equal(new[] { "Дом", "", "Работа" }, b.PhoneNames(out err));
            Assert.Equal(3, b.Phones(out err));
            Assert.Equal(new[] { home, other, work }, b.PhoneList(out err).Select(p => p.Key));
            // Named phones are listed and unnamed ones only counted as "ещё N".
            Assert.Equal("Дом, Работа, ещё 1", BoardLink.PhoneSummary(b.PhoneNames(out err)));
            Assert.True(b.Test(out err));

            Assert.True(b.UnlinkOne(other, out err));
            Assert.Equal(new[] { "Дом", "Работа" }, b.PhoneNames(out err));
            Assert.True(b.Unlink(out err));
            Assert.Equal(0, b.Phones(out err));
        }

        [Fact]
        public void PhoneSummaryPutsNamedPhonesFirst()
        {
            // Empty list gives ""; one unnamed phone gives "без имени"; only unnamed phones give a
            // count; otherwise names come first, then the count.
            Assert.Equal("", BoardLink.PhoneSummary(new List<string>()));
            Assert.Equal("без имени", BoardLink.PhoneSummary(new List<string> { "" }));
            Assert.Equal("ещё 2", BoardLink.PhoneSummary(new List<string> { "", "" }));
            Assert.Equal("А, Б, ещё 1", BoardLink.PhoneSummary(new List<string> { "", "А", "Б" }));
        }

        [Fact]
        public void ServerErrorsAndNoServerAreReported()
        {
            var b = Board();
            Assert.NotNull(b.Pair(out string _));
            var stranger = Board();
            // The stranger has its own secret but the other board's id, so the server refuses it
            // with the secret error.
            stranger.BoardId = b.BoardId;
            string err;
            Assert.Null(stranger.PhoneNames(out err));
            Assert.Equal("неверный секрет доски", err);

            // With no server every call fails with the connection prefix; Phones reports -1
            // instead of a count.
            var off = new BoardLink(Kit.TempDir(), Kit.NoServer);
            Assert.Null(off.Pair(out err)); Assert.StartsWith("нет связи с сервером", err);
            Assert.Null(off.PhoneNames(out err)); Assert.StartsWith("нет связи с сервером", err);
            Assert.Equal(-1, off.Phones(out err));
            Assert.Null(off.PhoneList(out err)); Assert.StartsWith("нет связи с сервером", err);
            Assert.False(off.Test(out err)); Assert.StartsWith("нет связи с сервером", err);
            Assert.False(off.UnlinkOne(1, out err)); Assert.StartsWith("нет связи с сервером", err);
            Assert.False(off.Unlink(out err)); Assert.StartsWith("нет связи с сервером", err);
            Assert.False(off.Sync(new List<Dictionary<string, object>>(), out err)); Assert.StartsWith("нет связи с сервером", err);
            Assert.False(off.PushOff(out err)); Assert.StartsWith("нет связи с сервером", err);
            Assert.Null(off.Pull(out err)); Assert.StartsWith("нет связи с сервером", err);
        }

        [Fact]
        public void OptionsReadBackWhatWasSaved()
        {
            string dir = Kit.TempDir();
            Assert.False(BoardLink.HasOptions(dir));
            Assert.False(BoardLink.Consent(dir));
            BoardLink.SaveOptions(dir, true, false);
            Assert.True(BoardLink.HasOptions(dir));
            Assert.True(BoardLink.Consent(dir));
            // SaveOptions stores consent and control as separate flags, read back by Consent and
            // Control.
            Assert.False(BoardLink.Control(dir));
            BoardLink.SaveOptions(dir, true, true);
            Assert.True(BoardLink.Control(dir));
        }

        static Reminder Rem(string id, string when, string via = "phone", string repeat = null, int n = 0)
        {
            return new Reminder { Id = id, Title = "T" + id, When = when, Via = via, Repeat = repeat, RepeatN = n };
        }

        [Fact]
        public void ScheduleTakesOpenPhoneRemindersForSevenDaysAndSyncs()
        {
            var now = new DateTime(2026, 3, 2, 10, 0, 30);
            // Quiet hours run from 22:00 to 08:00, crossing midnight.
            var quiet = new Quiet { On = true, FromMin = 22 * 60, ToMin = 8 * 60 };
            var list = new List<Reminder>
            {
                Rem("late", "2026-03-08 10:00"),
                Rem("soon", "2026-03-02 11:00"),
                Rem("now", "2026-03-02 10:00"),
                Rem("past", "2026-03-02 09:59"),
                Rem("far", "2026-03-09 10:01"),
                Rem("night", "2026-03-02 23:00"),
                Rem("pc", "2026-03-02 12:00", "pc"),
                Rem("", "2026-03-02 12:00"),
                Rem("hourly", "2026-03-02 20:00", "pc,phone", "hours", 1),
            };
            // The phone list "3,1" comes out as the sorted list 1, 3 in the item's "to" field.
            list[1].Phones = "3,1";
            list.Add(new Reminder { Id = "done", When = "2026-03-02 12:00", Via = "phone", Done = true });

            var items = BoardLink.BuildItems(list, now, quiet);
            var rids = items.Select(i => (string)i["rid"]).ToList();
            // "now" at 10:00 is kept although it is 30 seconds past and "past" at 09:59 is
            // dropped. A one-off reminder inside quiet hours, "night" at 23:00, still appears.
            // Reminders only for pc, done ones and the one with an empty id are left out.
            Assert.Equal(new[] { "now", "soon", "hourly", "hourly", "night", "hourly" }, rids.Take(6));
            Assert.Contains("late", rids);
            Assert.DoesNotContain("past", rids);
            Assert.DoesNotContain("far", rids);
            Assert.DoesNotContain("pc", rids);
            Assert.DoesNotContain("done", rids);
            Assert.DoesNotContain("", rids);
            // Hourly occurrences skip quiet hours: 20:00, 21:00, then 08:00 … 21:00 each day up to 7 days on.
            var hourly = items.Where(i => (string)i["rid"] == "hourly").Select(i => (string)i["label"]).ToList();
            Assert.Equal(new[] { "20:00", "21:00", "03.03 08:00" }, hourly.Take(3));
            // The window ends seven days after now (10:00:30), so the first day gives 2, six full
            // days give 14 each, and the last day gives 08:00, 09:00 and 10:00, while "far" at
            // 10:01 falls outside.
            Assert.Equal(2 + 14 * 6 + 3, hourly.Count);
            var soon = items[1];
            Assert.Equal(new List<object> { 1L, 3L }, soon["to"]);
            // "at" holds Unix seconds of the local time converted to UTC.
            Assert.Equal(Util.UnixSeconds(new DateTime(2026, 3, 2, 11, 0, 0).ToUniversalTime()), soon["at"]);
            Assert.Equal("11:00", soon["label"]);
            Assert.False(items[0].ContainsKey("to"));
            var times = items.Select(i => (long)i["at"]).ToList();
            // Items come out in ascending time order.
            Assert.Equal(times.OrderBy(t => t), times);

            var b = Board();
            string err;
            Assert.True(b.Sync(items, out err));
            Assert.Equal(items.Count, ((List<object>)Held(b)["items"]).Count);
        }

        [Fact]
        public void ScheduleIsCappedAtMaxItems()
        {
            // Five every-minute reminders would exceed the cap, so BuildItems stops at MaxItems; a
            // null quiet setting is accepted.
            var list = Enumerable.Range(0, 5).Select(i => Rem("m" + i, "2026-03-02 10:00", "phone", "minutes", 1)).ToList();
            var items = BoardLink.BuildItems(list, new DateTime(2026, 3, 2, 10, 0, 0), null);
            Assert.Equal(BoardLink.MaxItems, items.Count);
        }

        [Fact]
        public void CommandsFromThePhoneArePulledAppliedAndAcknowledged()
        {
            var b = Board();
            Redeem(b, "Дом");
            var groups = new List<TaskGroup> { new TaskGroup { Id = "g1", Name = "Мои", Tasks = new List<TaskItem>
                { new TaskItem { Id = "t1", Title = "Отчёт", Status = "work" }, new TaskItem { Id = "t0", Title = "Старое", Archived = true } } } };
            var reminders = new List<Reminder> { Rem("r1", "2026-03-02 11:00") };
            string err;
            var state = PhoneControl.BuildState(groups, reminders, new Quiet(), DateTime.Now);
            Assert.True(b.PushState(state, new List<long>(), out err));
            var held = (Dictionary<string, object>)Held(b)["state"];
            var tasks = (List<object>)held["tasks"];
            // The archived task is left out of the pushed state.
            Assert.Single(tasks);
            Assert.Equal("work", ((Dictionary<string, object>)tasks[0])["st"]);
            Assert.Single((List<object>)held["reminders"]);

            // The title command carries extra spaces, which Apply trims and collapses into single
            // spaces.
            long cid = (long)Kit.Phone("command", Kit.Obj("board_id", b.BoardId, "kind", "task_title", "data", Kit.Obj("id", "t1", "title", "  Годовой   отчёт ")))["id"];
            var cmds = b.Pull(out err);
            var cmd = cmds.Single();
            Assert.Equal(cid, cmd["id"]);
            Assert.True(PhoneControl.Apply(groups, reminders, Json.GetString(cmd, "kind"), (Dictionary<string, object>)cmd["data"]));
            Assert.Equal("Годовой отчёт", groups[0].Tasks[0].Title);

            state = PhoneControl.BuildState(groups, reminders, new Quiet(), DateTime.Now);
            // Listing the command's id as acknowledged makes the next Pull return nothing.
            Assert.True(b.PushState(state, new List<long> { cid }, out err));
            Assert.Empty(b.Pull(out err));
            Assert.Equal("Годовой отчёт", ((Dictionary<string, object>)((List<object>)((Dictionary<string, object>)Held(b)["state"])["tasks"])[0])["title"]);

            Assert.True(b.PushOff(out err));
            // PushOff leaves the board marked off on the server.
            Assert.Equal(true, Held(b)["off"]);
        }

        [Fact]
        public void PhonesDialogListsTheLinkedPhonesOnceShown()
        {
            var b = Board();
            Redeem(b, "Home");
            Redeem(b, "Work");
            using (var d = new PhonesDialog(b))
            {
                d.Show();
                Func<string[]> names = () => d.Controls.OfType<System.Windows.Forms.Label>().Select(l => l.Text).Where(t => t == "Home" || t == "Work").ToArray();
                var until = DateTime.Now.AddSeconds(10);
                // Linked names appear only some time after Show, so the test pumps messages for up
                // to ten seconds until both labels exist.
                while (names().Length < 2 && DateTime.Now < until) { System.Windows.Forms.Application.DoEvents(); System.Threading.Thread.Sleep(20); }
                Assert.Equal(new[] { "Home", "Work" }, names());
            }
        }
    }
}
