/*
 * Moves data between the desktop's task and reminder lists and a phone. BuildState flattens
 * groups, tasks, reminders and quiet hours into nested dictionaries of strings, longs, bools and
 * lists. Apply takes one phone command, picked by its kind string, with a payload dictionary. It
 * changes only the fields that command names, editing the lists in place, and returns false when
 * it rejects the command. The reminders list is kept ordered by At() through Reinsert, so adding a
 * reminder or moving its time keeps that order. Ids sent by the phone are kept if they are unique;
 * a missing id gets a generated one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MyTaskTracker
{
    public static class PhoneControl
    {
        /// <summary>
        /// Clean applies this cap to every incoming title, and also to incoming reminder
        /// descriptions in rem_add.
        /// </summary>
        public const int MaxTitle = 300;
        /// <summary>
        /// Only outgoing descriptions in BuildState are cut to this length.
        /// </summary>
        public const int MaxDesc = 400;

        /// <summary>
        /// Used to check incoming times and to stamp archive times: four-digit year, 24-hour clock,
        /// no seconds and no zone.
        /// </summary>
        const string Fmt = "yyyy-MM-dd HH:mm";

        // Схлопывает пробелы и обрезает до MaxTitle.
        static string Clean(string s)
        {
            if (s == null) return "";
            // A null separator splits on any whitespace, and RemoveEmptyEntries drops the empty
            // pieces, so "  a \t b " becomes "a b" before the length cap.
            string r = string.Join(" ", s.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
            return r.Length <= MaxTitle ? r : r.Substring(0, MaxTitle);
        }

        /// <summary>Состояние, которое телефон получает и по которому рисуется.</summary>
        public static Dictionary<string, object> BuildState(IEnumerable<TaskGroup> groups, IEnumerable<Reminder> reminders, Quiet quiet, DateTime now)
        {
            // Keys are tz, groups, tasks, reminders, and quiet only when quiet is non-null.
            Dictionary<string, object> st = new Dictionary<string, object>();
            // Смещение часового пояса ПК в минутах — это и есть часовой пояс пользователя. Телефон рисует
            // напоминания по нему: дата/время хранятся без пояса. Отрицательное — на запад от Гринвича.
            st["tz"] = (long)TimeZoneInfo.Local.GetUtcOffset(now).TotalMinutes;
            // The three lists are flat: a task points to its group through "g" instead of sitting
            // inside it.
            List<object> gs = new List<object>();
            List<object> ts = new List<object>();
            List<object> rs = new List<object>();
            foreach (TaskGroup g in groups)
            {
                Dictionary<string, object> go = new Dictionary<string, object>();
                go["id"] = g.Id ?? "";
                go["name"] = g.Name ?? "";
                // A group is sent even when it has no tasks or all of them are archived.
                gs.Add(go);
                if (g.Tasks == null) continue;
                foreach (TaskItem t in g.Tasks)
                {
                    // Archived tasks and tasks without an id are left out, since phone commands
                    // find tasks by id.
                    if (t.Archived || string.IsNullOrEmpty(t.Id)) continue;
                    Dictionary<string, object> o = new Dictionary<string, object>();
                    o["id"] = t.Id;
                    o["g"] = g.Id ?? "";
                    o["title"] = t.Title ?? "";
                    string desc = t.Desc ?? "";
                    // Only a copy is cut: a 450-character description goes out as its first 400
                    // characters.
                    o["desc"] = desc.Length > MaxDesc ? desc.Substring(0, MaxDesc) : desc;
                    // Any other status, null included, is sent as "new".
                    o["st"] = t.Status == "work" || t.Status == "done" ? t.Status : "new";
                    // The "to" key appears only when the task has phones.
                    if (!string.IsNullOrEmpty(t.Phones)) o["to"] = PhoneSet.ToJson(t.Phones);
                    ts.Add(o);
                }
            }
            foreach (Reminder r in reminders)
            {
                // Reminders that are done, have no id, or whose At() gives DateTime.MinValue are
                // not sent.
                if (r.Done || string.IsNullOrEmpty(r.Id) || r.At() == DateTime.MinValue) continue;
                Dictionary<string, object> o = new Dictionary<string, object>();
                o["id"] = r.Id;
                o["title"] = r.Title ?? "";
                string desc = r.Desc ?? "";
                o["desc"] = desc.Length > MaxDesc ? desc.Substring(0, MaxDesc) : desc;
                // When is sent as the stored string, not reparsed.
                o["when"] = r.When;
                o["rk"] = r.Repeat ?? "";
                o["rn"] = (long)r.RepeatN;
                o["days"] = r.Days ?? "";
                // A null Via goes out as "pc" here, while rem_add defaults it to "pc,phone".
                o["via"] = r.Via ?? "pc";
                // Always false, because done reminders were skipped above.
                o["done"] = false;
                if (!string.IsNullOrEmpty(r.Phones)) o["to"] = PhoneSet.ToJson(r.Phones);
                rs.Add(o);
            }
            st["groups"] = gs;
            st["tasks"] = ts;
            st["reminders"] = rs;
            if (quiet != null)
            {
                Dictionary<string, object> q = new Dictionary<string, object>();
                q["on"] = quiet.On;
                q["from"] = (long)quiet.FromMin;
                q["to"] = (long)quiet.ToMin;
                st["quiet"] = q;
            }
            return st;
        }

        // Задача с этим Id. owner — группа, в которой она лежит (нужна для удаления).
        static TaskItem FindTask(IEnumerable<TaskGroup> groups, string id, out TaskGroup owner)
        {
            owner = null;
            if (string.IsNullOrEmpty(id)) return null;
            foreach (TaskGroup g in groups)
                if (g.Tasks != null) foreach (TaskItem t in g.Tasks) if (t.Id == id) { owner = g; return t; }
            return null;
        }

        /// <summary>
        /// Linear search that returns the first match; an empty id finds nothing.
        /// </summary>
        static Reminder FindReminder(List<Reminder> list, string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            foreach (Reminder r in list) if (r.Id == id) return r;
            return null;
        }

        /// <summary>
        /// The string must match Fmt exactly; null becomes "" and fails.
        /// </summary>
        static bool ValidWhen(string when)
        {
            DateTime d;
            return DateTime.TryParseExact(when ?? "", Fmt, CultureInfo.InvariantCulture, DateTimeStyles.None, out d);
        }

        /// <summary>
        /// Remove does nothing if r is not in the list yet. Insertion goes before the first
        /// reminder whose At() is strictly later, so a reminder with the same time lands after the
        /// existing ones. The list stays sorted only if it was sorted before.
        /// </summary>
        static void Reinsert(List<Reminder> list, Reminder r)
        {
            list.Remove(r);
            int i = list.FindIndex(delegate(Reminder x) { return x.At() > r.At(); });
            if (i < 0) list.Add(r); else list.Insert(i, r);
        }

        /// <summary>
        /// Unknown or null kinds become "", meaning no repeat.
        /// </summary>
        static string RepeatKind(string k)
        {
            return k == "minutes" || k == "hours" || k == "days" || k == "week" || k == "month" ? k : "";
        }

        /// <summary>
        /// Применяет команду телефона к спискам задач и напоминаний. Команды — дельты: меняется только
        /// то, что в команде указано. Возвращает false, если команду выполнить нельзя (нет объекта,
        /// пустой текст, неверная дата, занятый Id).
        /// </summary>
        public static bool Apply(List<TaskGroup> groups, List<Reminder> reminders, string kind, Dictionary<string, object> d)
        {
            // A missing id becomes "", which FindTask and FindReminder treat as not found.
            string id = ObveMex.Json.GetString(d, "id") ?? "";

            if (kind == "task_add" || kind == "task_status" || kind == "task_title" || kind == "task_archive"
                || kind == "task_delete" || kind == "task_to")
            {
                TaskGroup owner;
                TaskItem t = FindTask(groups, id, out owner);

                // An edit command for a missing task is rejected. task_add always enters this
                // branch, even when t was found.
                if (t == null || kind == "task_add")
                {
                    if (kind != "task_add") return false;

                    string title = Clean(ObveMex.Json.GetString(d, "title"));
                    string gid = ObveMex.Json.GetString(d, "g") ?? "";
                    // The target group must exist; an empty or missing "g" matches only a group
                    // whose Id is "".
                    TaskGroup g = groups.FirstOrDefault(delegate(TaskGroup x) { return x.Id == gid; });
                    if (title.Length == 0 || g == null) return false;
                    // Id уже занят — отказ, иначе две задачи с одним Id.
                    if (id.Length > 0 && FindTask(groups, id, out owner) != null) return false;

                    TaskItem nt = new TaskItem();
                    // The "N" format gives 32 hex digits, and the first 12 are kept.
                    nt.Id = id.Length > 0 ? id : Guid.NewGuid().ToString("N").Substring(0, 12);
                    nt.Title = title;
                    nt.Desc = "";
                    nt.Status = "new";
                    nt.Phones = PhoneSet.FromJson(ObveMex.Json.Get(d, "to"));
                    if (g.Tasks == null) g.Tasks = new List<TaskItem>();
                    // The task goes to the top, and the group is expanded so the new task shows.
                    g.Tasks.Insert(0, nt);
                    g.Collapsed = false;
                    return true;
                }

                if (kind == "task_to") t.Phones = PhoneSet.FromJson(ObveMex.Json.Get(d, "to"));
                else if (kind == "task_status")
                {
                    string st = ObveMex.Json.GetString(d, "st");
                    // Only these exact strings are accepted; null or any other value rejects the
                    // command.
                    if (st != "new" && st != "work" && st != "done") return false;
                    t.Status = st;
                }
                else if (kind == "task_title")
                {
                    string title = Clean(ObveMex.Json.GetString(d, "title"));
                    if (title.Length == 0) return false;
                    t.Title = title;
                }
                else if (kind == "task_archive")
                {
                    t.Archived = true;
                    // Local time as an Fmt string; from now on BuildState leaves this task out.
                    t.ArchivedAt = DateTime.Now.ToString(Fmt, CultureInfo.InvariantCulture);
                }
                else
                {
                    // What is left here is task_delete. owner is non-null because FindTask sets it
                    // together with t.
                    owner.Tasks.Remove(t);
                }
                return true;
            }

            if (kind == "rem_add")
            {
                string title = Clean(ObveMex.Json.GetString(d, "title"));
                string when = ObveMex.Json.GetString(d, "when");
                if (title.Length == 0 || !ValidWhen(when)) return false;
                // A phone-given id that is already used by a reminder is refused.
                if (id.Length > 0 && FindReminder(reminders, id) != null) return false;

                Reminder nr = new Reminder();
                nr.Id = id.Length > 0 ? id : Guid.NewGuid().ToString("N").Substring(0, 12);
                nr.Title = title;
                // The description goes through Clean as well, so its whitespace is collapsed and
                // it is capped at MaxTitle (300), not MaxDesc.
                nr.Desc = Clean(ObveMex.Json.GetString(d, "desc"));
                nr.When = when;
                nr.Repeat = RepeatKind(ObveMex.Json.GetString(d, "rk"));
                long rn;
                // rn is clamped to 0..1000: 5000 gives 1000, -3 gives 0, and a non-integer gives
                // 0.
                nr.RepeatN = ObveMex.Util.IsInt(ObveMex.Json.Get(d, "rn"), out rn) ? (int)Math.Max(0, Math.Min(1000, rn)) : 0;
                // Days is stored as sent, without checks.
                nr.Days = ObveMex.Json.GetString(d, "days") ?? "";
                string via = ObveMex.Json.GetString(d, "via");
                // A missing or unknown via falls back to both targets.
                nr.Via = via == "pc" || via == "phone" || via == "pc,phone" ? via : "pc,phone";
                nr.Phones = PhoneSet.FromJson(ObveMex.Json.Get(d, "to"));
                // The new reminder is not in the list yet, so Reinsert only places it by time.
                Reinsert(reminders, nr);
                return true;
            }

            // Every remaining command must be a reminder edit on an existing reminder; rem_add has
            // already been handled.
            if (!kind.StartsWith("rem_")) return false;
            Reminder r = FindReminder(reminders, id);
            if (r == null) return false;

            if (kind == "rem_to")
            {
                r.Phones = PhoneSet.FromJson(ObveMex.Json.Get(d, "to"));
                return true;
            }
            if (kind == "rem_done")
            {
                // The reminder stays in the list, but BuildState no longer sends it.
                r.Done = true;
                return true;
            }
            if (kind == "rem_delete")
            {
                reminders.Remove(r);
                return true;
            }
            if (kind == "rem_title")
            {
                string title = Clean(ObveMex.Json.GetString(d, "title"));
                if (title.Length == 0) return false;
                r.Title = title;
                return true;
            }
            if (kind == "rem_when")
            {
                // Перенести на «позже»: новое время, повтор не трогаем.
                string when = ObveMex.Json.GetString(d, "when");
                if (!ValidWhen(when)) return false;
                r.When = when;
                // Done, Notified, Lit and MonthDay are all reset so the reminder starts from the
                // new time. Reinsert then moves it to its new place.
                r.Done = false;
                r.Notified = false;
                r.Lit = false;
                r.MonthDay = 0;
                Reinsert(reminders, r);
                return true;
            }
            if (kind == "rem_repeat")
            {
                // When does not change here, so the list order is still valid and no Reinsert is
                // needed.
                r.Repeat = RepeatKind(ObveMex.Json.GetString(d, "rk"));
                long rn;
                r.RepeatN = ObveMex.Util.IsInt(ObveMex.Json.Get(d, "rn"), out rn) ? (int)Math.Max(0, Math.Min(1000, rn)) : 0;
                // Days is stored without checks, as in rem_add.
                r.Days = ObveMex.Json.GetString(d, "days") ?? "";
                // "По дням недели" без дней = по всем дням; сохраняем явный выбор.
                if (r.Repeat == "week" && r.Days.Length == 0) r.Days = "1,2,3,4,5,6,7";
                return true;
            }
            if (kind == "rem_via")
            {
                string via = ObveMex.Json.GetString(d, "via");
                // Unlike rem_add, an invalid via here rejects the command instead of falling back.
                if (via != "pc" && via != "phone" && via != "pc,phone") return false;
                r.Via = via;
                return true;
            }
            // A rem_ kind that is not listed above is rejected.
            return false;
        }
    }
}
