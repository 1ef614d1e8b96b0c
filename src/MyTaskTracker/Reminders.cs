using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;

namespace MyTaskTracker
{
    // ---- модель -------------------------------------------------------------
    [DataContract]
    public class Reminder
    {
        [DataMember] public string Id;
        [DataMember] public string Title;
        [DataMember] public string Desc;
        [DataMember] public string When;        // "yyyy-MM-dd HH:mm", локальное
        [DataMember] public bool Done;
        [DataMember] public bool Expanded;
        [DataMember] public bool Notified;      // разовое напоминание уже сработало
        [DataMember] public string Repeat;      // null | "minutes" | "hours" | "days" | "week" | "month"
        [DataMember] public int RepeatN;        // каждые N минут/часов/дней; 0, если не задано
        [DataMember] public string Days;        // "1,3,5": 1 = понедельник ... 7 = воскресенье
        [DataMember] public string Via;         // каналы: подмножество {"pc","phone"}, запятые, порядок pc,phone
        [DataMember] public string Alert;       // сигнал на компьютере: "window" | "sound" | "both"; "none" = беззвучно
        [DataMember] public string SoundId;     // id сигнала на телефоне
        [DataMember] public string SoundFile;   // свой файл для колонки, путь без кавычек
        [DataMember] public bool Lit;           // подсвечено в списке после срабатывания
        [DataMember] public string Phones;      // кому звонить на этот раз: подмножество «Моих номеров» через ';', null — всем включённым
        [DataMember] public int MonthDay;       // «раз в месяц»: нужный день, когда в When он обрезан коротким месяцем; 0 — день из When

        /// <summary>
        /// MinValue means "no valid date" and is checked for throughout Recur and Fire.
        /// </summary>
        public DateTime At()
        {
            DateTime d;
            return !string.IsNullOrEmpty(When) && DateTime.TryParseExact(When, TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out d) ? d : DateTime.MinValue;
        }
        public bool IsRepeating { get { return !string.IsNullOrEmpty(Repeat); } }
        /// <summary>
        /// Null Via means the default: computer only, no phone.
        /// </summary>
        public bool ViaPc { get { return Via == null || Via.Split(',').Contains("pc"); } }
        public bool ViaPhone { get { return Via != null && Via.Split(',').Contains("phone"); } }
        public bool AlertSound { get { return Alert == "sound" || Alert == "both"; } }
        /// <summary>
        /// Null Alert defaults to a window only; "none" gives neither sound nor window.
        /// </summary>
        public bool AlertWindow { get { return Alert == null || Alert == "window" || Alert == "both"; } }
        /// <summary>
        /// RepeatN of 0 or less is treated as 1, so a step is never zero; Stepped divides by it.
        /// </summary>
        public int Step { get { return RepeatN >= 1 ? RepeatN : 1; } }

        public static string MakeVia(bool pc, bool phone) { return pc && phone ? "pc,phone" : pc ? "pc" : phone ? "phone" : ""; }
        public static string MakeAlert(bool sound, bool window) { return sound && window ? "both" : sound ? "sound" : window ? "window" : "none"; }

        public const string TimeFormat = "yyyy-MM-dd HH:mm";
    }

    // Тихое время: чистое правило попадания момента в окно.
    public class Quiet
    {
        // По умолчанию 23:00–08:00.
        public bool On = true;
        public int FromMin = 23 * 60;
        public int ToMin = 8 * 60;

        public static int ParseMinutes(string hhmm, int fallback) // ЧЧ:ММ -> минуты; с мусором — fallback
        {
            var p = string.IsNullOrEmpty(hhmm) ? null : hhmm.Split(':');
            int h, m;
            // "7:5" is accepted as 07:05; hours 0–23 and minutes 0–59, otherwise fallback.
            return p == null || p.Length != 2 || !int.TryParse(p[0], out h) || !int.TryParse(p[1], out m) || h < 0 || h > 23 || m < 0 || m > 59 ? fallback : h * 60 + m;
        }
        public static string Format(int minutes) { return (minutes / 60).ToString("00") + ":" + (minutes % 60).ToString("00"); }

        // Попадает ли момент в окно; выключенное или пустое окно не покрывает ничего.
        public bool Covers(DateTime t)
        {
            if (!On || FromMin == ToMin) return false;
            int mm = t.Hour * 60 + t.Minute;
            // When FromMin > ToMin the window crosses midnight: with 23:00–08:00, 23:30 and 07:59
            // are covered, 08:00 is not. The end is exclusive.
            return FromMin < ToMin ? mm >= FromMin && mm < ToMin : mm >= FromMin || mm < ToMin;
        }
    }

    // Разворачивание повтора в даты.
    public static class Recur
    {
        private const int MaxScan = 400;

        /// <summary>
        /// A start still in the future is returned as-is, so the first occurrence is At() itself.
        /// </summary>
        public static DateTime NextAfter(Reminder r, DateTime after) // строго ПОСЛЕ after; MinValue — дат больше нет
        {
            var at = r.At();
            if (at == DateTime.MinValue || !r.IsRepeating) return DateTime.MinValue;
            if (at > after) return at;
            switch (r.Repeat)
            {
                case "minutes":
                    return Stepped(at, after, TimeSpan.FromMinutes(r.Step));
                case "hours":
                    return Stepped(at, after, TimeSpan.FromHours(r.Step));
                case "days":
                {
                    // Jumps to the whole number of steps in the date difference: with a start of
                    // Jan 1, Step 3 and after Jan 10, it jumps 9 days to Jan 10, then the loop
                    // adds 3 while c ≤ after.
                    long done = (long)Math.Floor((after.Date - at.Date).TotalDays) / r.Step * r.Step;
                    var c = at.AddDays(done);
                    while (c <= after) c = c.AddDays(r.Step);
                    return c;
                }
                case "week":
                {
                    var wanted = DaySet(r.Days);
                    if (wanted.Count == 0) return DateTime.MinValue;
                    var d = after.Date;
                    // Nine consecutive days always include every weekday plus the current day's
                    // later time, so any non-empty set gets a match.
                    const int plus = 9;
                    for (int i = 0; i < plus; i++)
                    {
                        if (wanted.Contains(IsoDay(d)))
                        {
                            var c = d.Add(at.TimeOfDay);
                            // c >= at stops the weekly series from producing dates before its
                            // first occurrence.
                            if (c > after && c >= at) return c;
                        }
                        d = d.AddDays(1);
                    }
                    return DateTime.MinValue;
                }
                case "month":
                {
                    // Starts at the month offset of after, never below 0. Fourteen months are
                    // enough, because clamping to the month length never pushes a date past the
                    // following month.
                    int from = (after.Year - at.Year) * 12 + after.Month - at.Month;
                    var skipped = Math.Max(0, from);
                    const int plus = 14;
                    for (int i = skipped; i < from + plus; i++)
                    {
                        var c = MonthPlus(at, i, r.MonthDay);
                        if (c > after) return c;
                    }
                    return DateTime.MinValue;
                }
            }
            return DateTime.MinValue;
        }

        // Первый момент anchor + k*step строго после after: k = floor((after - anchor)/step) + 1.
        private static DateTime Stepped(DateTime anchor, DateTime after, TimeSpan step)
        {
            // The quotient is floored, so for after < anchor k can be ≤ 0. Example: anchor 10:00,
            // step 15 min, after 10:20 → k = 2 → 10:30.
            var q = Math.Floor((after - anchor).Ticks / (double)step.Ticks) + 1;
            return anchor.AddTicks((long)q * step.Ticks);
        }

        // Тот же день (или wanted, если он больше) и время через months месяцев; день обрезается до конца короткого месяца.
        private static DateTime MonthPlus(DateTime a, int months, int wanted)
        {
            // Month arithmetic runs from the 1st so AddMonths itself never clamps; the day is
            // clamped afterwards. Jan 31 plus 1 month gives Feb 28 or 29.
            var first = new DateTime(a.Year, a.Month, 1).AddMonths(months);
            int day = Math.Min(Math.Max(a.Day, wanted), DateTime.DaysInMonth(first.Year, first.Month));
            return new DateTime(first.Year, first.Month, day, a.Hour, a.Minute, 0);
        }

        public static int IsoDay(DateTime d) { int x = (int)d.DayOfWeek; return x == 0 ? 7 : x; } // ISO 1..7 (DayOfWeek Вс=0)

        // Номера дней 1..7 из строки через запятую; мусор пропускается.
        public static HashSet<int> DaySet(string days)
        {
            var res = new HashSet<int>();
            if (string.IsNullOrEmpty(days)) return res;
            foreach (var part in days.Split(','))
            {
                int d;
                if (int.TryParse(part.Trim(), out d) && d >= 1 && d <= 7) res.Add(d);
            }
            return res;
        }

        // Все наступления в интервале [from, to] включительно, не больше max.
        // Без повтора — сам At(), если он попадает в интервал; без даты — пустой список.
        public static List<DateTime> Occurrences(Reminder r, DateTime from, DateTime to, int max)
        {
            var res = new List<DateTime>();
            var at = r.At();
            if (at == DateTime.MinValue) return res;
            if (!r.IsRepeating) { if (at >= from && at <= to) res.Add(at); return res; }
            // from minus one tick makes NextAfter include an occurrence exactly at from.
            var c = at >= from ? at : NextAfter(r, from.AddTicks(-1));
            // Предохранитель от бесконечного перебора.
            int guard = 0;
            for (; c != DateTime.MinValue && c <= to && res.Count < max && guard++ < 5000; c = NextAfter(r, c)) res.Add(c);
            return res;
        }

        // Последнее наступление не позже now; MinValue — ещё ни одного не было.
        public static DateTime LastDue(Reminder r, DateTime now)
        {
            var at = r.At();
            // For a non-repeating reminder, the answer is At() once it has passed.
            if (at == DateTime.MinValue || at > now || !r.IsRepeating) return r.IsRepeating ? DateTime.MinValue : (at <= now ? at : DateTime.MinValue);
            // One step before the next occurrence after now is the last one at or before now. An
            // occurrence exactly at now gives next = now + step, so it returns now.
            if (r.Repeat == "minutes") { var q = Stepped(at, now, TimeSpan.FromMinutes(r.Step)); return q - TimeSpan.FromMinutes(r.Step); }
            if (r.Repeat == "hours") { var q = Stepped(at, now, TimeSpan.FromHours(r.Step)); return q - TimeSpan.FromHours(r.Step); }
            var last = DateTime.MinValue;
            var c = at;
            int guard = 0;
            // For days, weeks and months it walks forward from the start; the guard caps the walk
            // at 200000 steps.
            for (; c != DateTime.MinValue && c <= now && guard++ < 200000; c = NextAfter(r, c)) last = c;
            return last;
        }

        // Описание повтора словами: как часто или по каким дням.
        public static string Describe(Reminder r)
        {
            if (!r.IsRepeating) return "";
            switch (r.Repeat)
            {
                case "minutes": return r.Step == 1 ? "каждую минуту" : "каждые " + r.Step + " мин";
                case "hours": return r.Step == 1 ? "каждый час" + (r.At().Minute == 0 ? " в :00" : "") : "каждые " + r.Step + " ч";
                case "days": return r.Step == 1 ? "каждый день" : "каждые " + r.Step + " дн.";
                case "month": return "каждый месяц";
                case "week":
                {
                    string[] names = { "", "пн", "вт", "ср", "чт", "пт", "сб", "вс" };
                    var set = DaySet(r.Days).OrderBy(x => x).ToList();
                    if (set.Count == 7) return "каждый день";
                    // Exactly {1..5} after sorting means Monday through Friday.
                    if (set.Count == 5 && set[0] == 1 && set[4] == 5) return "по будням";
                    return string.Join(", ", set.Select(x => names[x]).ToArray());
                }
            }
            return "";
        }
    }

    // ---- срабатывание -------------------------------------------------------
    public class FireResult
    {
        public bool Fired, Quiet, Missed;
        public DateTime Due;
    }

    public static class Fire
    {
        public static readonly TimeSpan Grace = TimeSpan.FromMinutes(5);

        // Один такт для напоминания; changed — напоминание изменилось и его надо сохранить.
        public static FireResult Tick(Reminder r, DateTime now, Quiet quiet, out bool changed)
        {
            var res = new FireResult();
            changed = false;
            // Done reminders never fire and are never modified.
            if (r.Done) return res;
            var at = r.At();
            if (at == DateTime.MinValue || at > now) return res;

            if (!r.IsRepeating)
            {
                // Тихое время разовое напоминание не откладывает.
                if (r.Notified) return res;
                r.Notified = true;
                r.Lit = true;
                changed = true;
                res.Fired = true;
                res.Due = at;
                return res;
            }

            // Both dates are taken from the current When before it is moved forward below.
            var last = Recur.LastDue(r, now);
            var nextAt = Recur.NextAfter(r, now);
            int want = r.Repeat == "month" ? Math.Max(r.MonthDay, at.Day) : 0;
            res.Due = last;
            // An occurrence more than 5 minutes old is not signalled. This also covers catching up
            // after the program was off.
            var missedWindow = (now - last) > Grace;
            if (missedWindow)
            {
                // Окно упущено: переходим к следующему наступлению.
                // Пропуском считается только для повторов по дням, неделям и месяцам.
                res.Missed = r.Repeat == "days" || r.Repeat == "week" || r.Repeat == "month";
            }
            else if (quiet != null && quiet.Covers(last))
            {
                // В тихое время срабатывание засчитывается, но без сигнала.
                res.Quiet = true;
                res.Fired = true;
                r.Lit = true;
            }
            else
            {
                res.Fired = true;
                r.Lit = true;
            }

            // When moves to the next occurrence after now on every tick past due, even a missed
            // one, so the same occurrence is never handled twice. A monthly day cut short by a
            // shorter month stays in MonthDay, so the months after it get the day back.
            if (nextAt != DateTime.MinValue) r.When = nextAt.ToString(Reminder.TimeFormat, CultureInfo.InvariantCulture);
            r.MonthDay = want > nextAt.Day ? want : 0;
            r.Notified = false;
            changed = true;
            return res;
        }
    }
}
