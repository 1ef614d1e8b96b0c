/*
 * Sends phone commands through PhoneControl.Apply against one in-memory group and two reminders. A
 * command built from key-value pairs must either return true and change the lists, or return false
 * and leave them as they were. BuildState is checked for which items it exports. Each test gets
 * fresh fields, so the edits made in one test never reach another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MyTaskTracker;
using Xunit;

namespace TrimBoard.Tests
{
    // Job 15: commands from the phone change the lists, bad ones are refused.
    public class PhoneControlTests
    {
        /// <summary>
        /// The group starts collapsed, so task_add can show that adding a task expands it.
        /// </summary>
        readonly List<TaskGroup> groups = new List<TaskGroup>
        {
            new TaskGroup { Id = "g1", Name = "Мои", Collapsed = true, Tasks = new List<TaskItem> { new TaskItem { Id = "t1", Title = "Отчёт", Status = "new" } } },
        };
        /// <summary>
        /// The reminders are kept in When order, 09:00 before 19:00; the ordering asserts below
        /// depend on this.
        /// </summary>
        readonly List<Reminder> reminders = new List<Reminder>
        {
            new Reminder { Id = "r1", Title = "Утро", When = "2026-03-02 09:00" },
            new Reminder { Id = "r2", Title = "Вечер", When = "2026-03-02 19:00" },
        };

        /// <summary>
        /// kv is written as alternating keys and values in every call below.
        /// </summary>
        bool Apply(string kind, params object[] kv) { return PhoneControl.Apply(groups, reminders, kind, Kit.Obj(kv)); }
        TaskItem Task(string id) { return groups[0].Tasks.FirstOrDefault(t => t.Id == id); }

        [Fact]
        public void TaskCommandsChangeTasks()
        {
            // The new task goes to the top of the group and its inner whitespace is collapsed. The
            // "to" list keeps only numbers, drops duplicates and sorts them, so [2, "x", 1, 2]
            // becomes "1,2".
            Assert.True(Apply("task_add", "id", "t2", "g", "g1", "title", " Новая \t задача ", "to", new List<object> { 2L, "x", 1L, 2L }));
            Assert.Equal("t2", groups[0].Tasks[0].Id);
            Assert.Equal("Новая задача", Task("t2").Title);
            Assert.Equal("1,2", Task("t2").Phones);
            Assert.False(groups[0].Collapsed);
            Assert.True(Apply("task_add", "g", "g1", "title", "Без id"));
            // With no id given, one of 12 characters is generated.
            Assert.Equal(12, groups[0].Tasks[0].Id.Length);

            Assert.True(Apply("task_status", "id", "t1", "st", "done"));
            Assert.Equal("done", Task("t1").Status);
            Assert.True(Apply("task_title", "id", "t1", "title", "Годовой отчёт"));
            Assert.Equal("Годовой отчёт", Task("t1").Title);
            Assert.True(Apply("task_to", "id", "t1", "to", new List<object> { 3L }));
            Assert.Equal("3", Task("t1").Phones);
            Assert.True(Apply("task_archive", "id", "t1"));
            Assert.True(Task("t1").Archived);
            Assert.False(string.IsNullOrEmpty(Task("t1").ArchivedAt));
            Assert.True(Apply("task_delete", "id", "t2"));
            Assert.Null(Task("t2"));
        }

        [Fact]
        public void BadTaskCommandsAreRefused()
        {
            Assert.False(Apply("task_status", "id", "nope", "st", "done"));
            // Apply refuses an unknown id or a status outside the allowed set.
            Assert.False(Apply("task_status", "id", "t1", "st", "later"));
            Assert.False(Apply("task_title", "id", "t1", "title", "   "));
            // Also refused: a duplicate task id, an unknown group, an empty title and an unknown
            // command kind.
            Assert.False(Apply("task_add", "id", "t1", "g", "g1", "title", "Дубль"));
            Assert.False(Apply("task_add", "g", "nope", "title", "Куда?"));
            Assert.False(Apply("task_add", "g", "g1", "title", ""));
            Assert.False(Apply("task_fly", "id", "t1"));
            // None of the refused commands touched the existing task or added one.
            Assert.Equal("Отчёт", Task("t1").Title);
            Assert.Single(groups[0].Tasks);
        }

        [Fact]
        public void ReminderCommandsChangeReminders()
        {
            // rn 5000 is capped at 1000, and an unknown via falls back to "pc,phone". The new
            // 13:00 reminder is inserted by time between r1 and r2.
            Assert.True(Apply("rem_add", "id", "r3", "title", "Обед", "when", "2026-03-02 13:00", "rk", "days", "rn", 5000L, "via", "bogus", "desc", " a  b "));
            Assert.Equal(new[] { "r1", "r3", "r2" }, reminders.Select(r => r.Id));
            var r3 = reminders[1];
            Assert.Equal("days", r3.Repeat);
            Assert.Equal(1000, r3.RepeatN);
            Assert.Equal("pc,phone", r3.Via);
            Assert.Equal("a b", r3.Desc);

            // All three flags are set so the next assert can show that rem_when clears them.
            reminders[0].Done = true; reminders[0].Notified = true; reminders[0].Lit = true;
            Assert.True(Apply("rem_when", "id", "r1", "when", "2026-03-02 20:00"));
            // Moving r1 to 20:00 sorts it to the end.
            Assert.Equal(new[] { "r3", "r2", "r1" }, reminders.Select(r => r.Id));
            var r1 = reminders[2];
            Assert.False(r1.Done || r1.Notified || r1.Lit);

            // A weekly repeat with no days listed becomes all seven days, and a non-numeric rn
            // becomes 0.
            Assert.True(Apply("rem_repeat", "id", "r1", "rk", "week", "rn", "x"));
            Assert.Equal("1,2,3,4,5,6,7", r1.Days);
            Assert.Equal(0, r1.RepeatN);
            // The unknown kind "yearly" is accepted but leaves the reminder non-repeating.
            Assert.True(Apply("rem_repeat", "id", "r1", "rk", "yearly"));
            Assert.False(r1.IsRepeating);
            Assert.True(Apply("rem_via", "id", "r1", "via", "phone"));
            Assert.Equal("phone", r1.Via);
            Assert.True(Apply("rem_title", "id", "r1", "title", "Ночь"));
            Assert.Equal("Ночь", r1.Title);
            Assert.True(Apply("rem_to", "id", "r1", "to", new List<object> { 7L }));
            Assert.Equal("7", r1.Phones);
            Assert.True(Apply("rem_done", "id", "r1"));
            Assert.True(r1.Done);
            Assert.True(Apply("rem_delete", "id", "r1"));
            Assert.Equal(2, reminders.Count);
        }

        [Fact]
        public void BadReminderCommandsAreRefused()
        {
            // The time must be HH:mm with padding, so "9:00" is refused. A blank title and a
            // duplicate id are refused too.
            Assert.False(Apply("rem_add", "title", "Когда?", "when", "2026-03-02 9:00"));
            Assert.False(Apply("rem_add", "title", " ", "when", "2026-03-02 09:00"));
            Assert.False(Apply("rem_add", "id", "r1", "title", "Дубль", "when", "2026-03-02 09:00"));
            // A non-date time, an unknown channel and the unknown command rem_snooze are all
            // refused.
            Assert.False(Apply("rem_when", "id", "r1", "when", "завтра"));
            Assert.False(Apply("rem_via", "id", "r1", "via", "email"));
            Assert.False(Apply("rem_title", "id", "r1", "title", ""));
            Assert.False(Apply("rem_done", "id", "nope"));
            Assert.False(Apply("rem_snooze", "id", "r1"));
            Assert.Equal(2, reminders.Count);
            Assert.Equal("2026-03-02 09:00", reminders[0].When);
        }

        [Fact]
        public void StateLeavesOutArchivedDoneAndUndatedItems()
        {
            // Adds one of each item that BuildState must leave out: an archived task, a task
            // without an id, a done reminder and an undated reminder.
            groups[0].Tasks.Add(new TaskItem { Id = "t9", Title = "Архив", Archived = true });
            groups[0].Tasks.Add(new TaskItem { Title = "Без id" });
            reminders.Add(new Reminder { Id = "r9", Title = "Готово", When = "2026-03-02 10:00", Done = true });
            reminders.Add(new Reminder { Id = "r8", Title = "Без даты" });
            var st = PhoneControl.BuildState(groups, reminders, new Quiet { On = false, FromMin = 60, ToMin = 120 }, DateTime.Now);
            Assert.Equal(new[] { "t1" }, ((List<object>)st["tasks"]).Select(o => ((Dictionary<string, object>)o)["id"]));
            Assert.Equal(new[] { "r1", "r2" }, ((List<object>)st["reminders"]).Select(o => ((Dictionary<string, object>)o)["id"]));
            // r1 has no Via set and is exported with "pc".
            Assert.Equal("pc", ((Dictionary<string, object>)((List<object>)st["reminders"])[0])["via"]);
            var q = (Dictionary<string, object>)st["quiet"];
            Assert.Equal(false, q["on"]);
            // Quiet minutes are exported as long.
            Assert.Equal(60L, q["from"]);
        }
    }
}
