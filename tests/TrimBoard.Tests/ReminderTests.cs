/*
 * Covers reminder scheduling. Recur works out the next, last and listed occurrences from When,
 * Repeat, RepeatN and Days, and Describe turns a repeat into Russian text. Fire.Tick decides on
 * each tick whether a reminder fires, is missed or is silenced, and moves a repeat's When on.
 * Quiet parses and checks quiet-hour windows, and AppData.QuietRule builds a Quiet from the
 * settings. DateTime.MinValue stands for "no occurrence" throughout.
 */
using System;
using System.Linq;
using MyTaskTracker;
using Xunit;

namespace TrimBoard.Tests
{
    // Jobs 6–8: reminder repeats, firing and quiet hours.
    public class ReminderTests
    {
        /// <summary>
        /// Parsing with Reminder.TimeFormat keeps the expected values in the same form a reminder
        /// stores.
        /// </summary>
        static DateTime T(string s) { return DateTime.ParseExact(s, Reminder.TimeFormat, null); }
        static Reminder R(string when, string repeat = null, int n = 0, string days = null)
        {
            return new Reminder { Title = "R", When = when, Repeat = repeat, RepeatN = n, Days = days };
        }

        [Fact]
        public void NextAfterForEachRepeatKind()
        {
            // Steps are counted from the start time, and the next one is strictly after the given
            // moment: after 10:20 comes 10:30, but after 10:30 comes 10:45.
            Assert.Equal(T("2026-03-02 10:30"), Recur.NextAfter(R("2026-03-02 10:00", "minutes", 15), T("2026-03-02 10:20")));
            Assert.Equal(T("2026-03-02 10:45"), Recur.NextAfter(R("2026-03-02 10:00", "minutes", 15), T("2026-03-02 10:30")));
            // A minute step of 0 is treated as 1.
            Assert.Equal(T("2026-03-02 10:01"), Recur.NextAfter(R("2026-03-02 10:00", "minutes", 0), T("2026-03-02 10:00")));
            // Every 3 hours from 10:00 gives 13:00 and 16:00, so after 14:59 comes 16:00.
            Assert.Equal(T("2026-03-02 16:00"), Recur.NextAfter(R("2026-03-02 10:00", "hours", 3), T("2026-03-02 14:59")));
            // Every 3 days from the start lands on days 0, 3, 6, 9 and 12 after it. From 12:00 on
            // day 9 the next is day 12, but from 08:00 on day 9 the 09:00 run that same day still
            // comes first.
            Assert.Equal(T("2026-01-13 09:00"), Recur.NextAfter(R("2026-01-01 09:00", "days", 3), T("2026-01-10 12:00")));
            Assert.Equal(T("2026-01-10 09:00"), Recur.NextAfter(R("2026-01-01 09:00", "days", 3), T("2026-01-10 08:00")));
            // 2026-03-02 is a Monday; days 1 and 3 are Monday and Wednesday.
            Assert.Equal(T("2026-03-04 09:00"), Recur.NextAfter(R("2026-03-02 09:00", "week", 0, "1,3"), T("2026-03-02 09:00")));
            Assert.Equal(T("2026-03-09 09:00"), Recur.NextAfter(R("2026-03-02 09:00", "week", 0, "1,3"), T("2026-03-04 09:00")));
            // Days with no valid weekday means there is never a next date.
            Assert.Equal(DateTime.MinValue, Recur.NextAfter(R("2026-03-02 09:00", "week", 0, "x"), T("2026-03-04 09:00")));
            // A monthly repeat from the 31st falls on the last day of shorter months but returns
            // to the 31st afterwards, and in a leap year it lands on the 29th.
            Assert.Equal(T("2026-02-28 10:00"), Recur.NextAfter(R("2026-01-31 10:00", "month"), T("2026-02-01 00:00")));
            Assert.Equal(T("2026-03-31 10:00"), Recur.NextAfter(R("2026-01-31 10:00", "month"), T("2026-02-28 10:00")));
            Assert.Equal(T("2028-02-29 10:00"), Recur.NextAfter(R("2026-01-31 10:00", "month"), T("2028-02-01 00:00")));
            // A start in the future comes first; one-off and undated reminders have no next date.
            Assert.Equal(T("2026-05-01 08:00"), Recur.NextAfter(R("2026-05-01 08:00", "days", 1), T("2026-03-01 00:00")));
            Assert.Equal(DateTime.MinValue, Recur.NextAfter(R("2026-03-02 10:00"), T("2026-03-01 00:00")));
            Assert.Equal(DateTime.MinValue, Recur.NextAfter(R("вчера", "days", 1), T("2026-03-01 00:00")));
        }

        [Fact]
        public void OccurrencesAndLastDue()
        {
            var every2h = R("2026-03-02 08:00", "hours", 2);
            // Both range ends are included, and the last argument caps the count: a whole day of
            // two-hourly runs returns only 2.
            Assert.Equal(new[] { T("2026-03-02 10:00"), T("2026-03-02 12:00"), T("2026-03-02 14:00") },
                Recur.Occurrences(every2h, T("2026-03-02 10:00"), T("2026-03-02 14:00"), 10));
            Assert.Equal(2, Recur.Occurrences(every2h, T("2026-03-02 00:00"), T("2026-03-03 00:00"), 2).Count);
            // A one-off is listed only when its When lies inside the range.
            Assert.Single(Recur.Occurrences(R("2026-03-02 10:00"), T("2026-03-02 10:00"), T("2026-03-02 10:00"), 5));
            Assert.Empty(Recur.Occurrences(R("2026-03-02 10:00"), T("2026-03-02 10:01"), T("2026-03-03 10:00"), 5));

            // LastDue is the latest occurrence at or before the moment; before the start there is
            // none.
            Assert.Equal(T("2026-03-02 12:00"), Recur.LastDue(every2h, T("2026-03-02 13:59")));
            Assert.Equal(T("2026-03-02 14:00"), Recur.LastDue(every2h, T("2026-03-02 14:00")));
            Assert.Equal(DateTime.MinValue, Recur.LastDue(every2h, T("2026-03-02 07:59")));
            // With Monday and Wednesday selected, the latest run before Sunday night is
            // Wednesday's.
            Assert.Equal(T("2026-03-04 09:00"), Recur.LastDue(R("2026-03-02 09:00", "week", 0, "1,3"), T("2026-03-08 23:00")));
            // A one-off keeps returning its When as last due, even days later.
            Assert.Equal(T("2026-03-02 10:00"), Recur.LastDue(R("2026-03-02 10:00"), T("2026-03-05 10:00")));
            Assert.Equal(DateTime.MinValue, Recur.LastDue(R("2026-03-02 10:00"), T("2026-03-01 10:00")));
        }

        [Fact]
        public void DescribeSaysHowOften()
        {
            // A one-off has no repeat text.
            Assert.Equal("", Recur.Describe(R("2026-03-02 10:00")));
            Assert.Equal("каждую минуту", Recur.Describe(R("2026-03-02 10:00", "minutes", 1)));
            Assert.Equal("каждые 5 мин", Recur.Describe(R("2026-03-02 10:00", "minutes", 5)));
            // "в :00" is added only when the hourly start time is on the hour.
            Assert.Equal("каждый час в :00", Recur.Describe(R("2026-03-02 10:00", "hours", 1)));
            Assert.Equal("каждый час", Recur.Describe(R("2026-03-02 10:30", "hours", 1)));
            Assert.Equal("каждые 3 ч", Recur.Describe(R("2026-03-02 10:00", "hours", 3)));
            Assert.Equal("каждые 2 дн.", Recur.Describe(R("2026-03-02 10:00", "days", 2)));
            Assert.Equal("каждый месяц", Recur.Describe(R("2026-03-02 10:00", "month")));
            // The order of Days does not matter. Monday to Friday reads as weekdays, all seven as
            // every day, and any other set is listed in weekday order.
            Assert.Equal("по будням", Recur.Describe(R("2026-03-02 10:00", "week", 0, "5,4,3,2,1")));
            Assert.Equal("каждый день", Recur.Describe(R("2026-03-02 10:00", "week", 0, "1,2,3,4,5,6,7")));
            Assert.Equal("пн, ср, вс", Recur.Describe(R("2026-03-02 10:00", "week", 0, "7,3,1")));
        }

        [Fact]
        public void OneOffFiresOnce()
        {
            var r = R("2026-03-02 10:00");
            bool changed;
            // Before the due time nothing fires and nothing is marked changed.
            Assert.False(Fire.Tick(r, T("2026-03-02 09:59"), null, out changed).Fired);
            Assert.False(changed);
            // This quiet window covers almost the whole day, yet the one-off still fires
            // unsilenced and sets Notified and Lit.
            var res = Fire.Tick(r, T("2026-03-02 10:00"), new Quiet { FromMin = 0, ToMin = 23 * 60 + 59 }, out changed);
            Assert.True(res.Fired && !res.Quiet && changed && r.Notified && r.Lit);
            Assert.Equal(T("2026-03-02 10:00"), res.Due);
            // Once Notified is set, a one-off never fires again.
            Assert.False(Fire.Tick(r, T("2026-03-02 10:01"), null, out changed).Fired);
            Assert.False(changed);
            // A reminder already Done never fires.
            r = R("2026-03-02 10:00"); r.Done = true;
            Assert.False(Fire.Tick(r, T("2026-03-02 10:01"), null, out changed).Fired);
        }

        [Fact]
        public void RepeatingFiresAndMovesOnMissedAndQuiet()
        {
            var r = R("2026-03-02 10:00", "hours", 1);
            bool changed;
            // Two minutes late is inside the grace, so it fires. Due reports the old When, and
            // When moves to the next hour.
            var res = Fire.Tick(r, T("2026-03-02 10:02"), null, out changed);
            Assert.True(res.Fired && !res.Missed && changed && r.Lit);
            Assert.Equal(T("2026-03-02 10:00"), res.Due);
            Assert.Equal("2026-03-02 11:00", r.When);
            Assert.False(Fire.Tick(r, T("2026-03-02 10:03"), null, out changed).Fired);
            Assert.False(changed);

            // More than 5 minutes late: not signalled, reported as missed only for days, week and month.
            var daily = R("2026-03-01 08:00", "days", 1);
            // An hour late is past the 5-minute grace: the run is reported Missed without firing,
            // and When jumps to the next day.
            res = Fire.Tick(daily, T("2026-03-02 09:00"), null, out changed);
            Assert.True(res.Missed && !res.Fired && changed);
            Assert.Equal("2026-03-03 08:00", daily.When);
            var hourly = R("2026-03-02 08:00", "hours", 1);
            // Ten minutes late on an hourly repeat is dropped silently, and When still moves on.
            res = Fire.Tick(hourly, T("2026-03-02 09:10"), null, out changed);
            Assert.False(res.Missed || res.Fired);
            Assert.Equal("2026-03-02 10:00", hourly.When);
            // A monthly repeat from the 31st fires on the 28th in February and keeps the 31st after it.
            var monthly = R("2026-01-31 10:00", "month");
            // A tick at the due time moves When to the clamped February run.
            Fire.Tick(monthly, T("2026-01-31 10:00"), null, out changed);
            Assert.Equal("2026-02-28 10:00", monthly.When);
            Assert.True(Fire.Tick(monthly, T("2026-02-28 10:01"), null, out changed).Fired);
            Assert.Equal("2026-03-31 10:00", monthly.When);

            // In quiet hours a repeat counts as fired but silent; a one-off is never silenced.
            var quiet = new Quiet { FromMin = 22 * 60, ToMin = 8 * 60 };
            // This quiet window runs across midnight, from 22:00 to 08:00.
            var night = R("2026-03-02 23:00", "hours", 1);
            res = Fire.Tick(night, T("2026-03-02 23:01"), quiet, out changed);
            Assert.True(res.Fired && res.Quiet);
            res = Fire.Tick(R("2026-03-02 23:00"), T("2026-03-02 23:01"), quiet, out changed);
            Assert.True(res.Fired && !res.Quiet);
        }

        [Fact]
        public void QuietHoursRules()
        {
            // A window crossing midnight covers from its start, inclusive, to its end, exclusive.
            var q = new Quiet { FromMin = 23 * 60, ToMin = 8 * 60 };
            Assert.True(q.Covers(T("2026-03-02 23:30")));
            Assert.True(q.Covers(T("2026-03-02 07:59")));
            Assert.False(q.Covers(T("2026-03-02 08:00")));
            Assert.False(q.Covers(T("2026-03-02 22:59")));
            var day = new Quiet { FromMin = 13 * 60, ToMin = 14 * 60 };
            Assert.True(day.Covers(T("2026-03-02 13:00")));
            Assert.False(day.Covers(T("2026-03-02 14:00")));
            // Equal start and end cover nothing, and On false covers nothing whatever the times.
            Assert.False(new Quiet { FromMin = 60, ToMin = 60 }.Covers(T("2026-03-02 01:00")));
            Assert.False(new Quiet { On = false }.Covers(T("2026-03-02 23:30")));

            // "7:5" gives 7*60+5 = 425. Hours past 23, minutes past 59, extra parts, non-numbers
            // and null all return the fallback given as the second argument.
            Assert.Equal(425, Quiet.ParseMinutes("7:5", 1));
            Assert.Equal(1, Quiet.ParseMinutes("24:00", 1));
            Assert.Equal(1, Quiet.ParseMinutes("10:60", 1));
            Assert.Equal(1, Quiet.ParseMinutes("1:2:3", 1));
            Assert.Equal(1, Quiet.ParseMinutes("ab", 1));
            Assert.Equal(1, Quiet.ParseMinutes(null, 1));
            // Format pads both parts to two digits.
            Assert.Equal("07:05", Quiet.Format(425));

            // By default quiet hours are on, from 22:00 (1320) to 08:00 (480).
            var rule = new AppData().QuietRule();
            Assert.True(rule.On);
            Assert.Equal(1320, rule.FromMin);
            Assert.Equal(480, rule.ToMin);
            // QuietOff turns the rule off, "23:30" gives 1410, and the unreadable QuietTo falls
            // back to 480.
            rule = new AppData { QuietOff = true, QuietFrom = "23:30", QuietTo = "junk" }.QuietRule();
            Assert.False(rule.On);
            Assert.Equal(1410, rule.FromMin);
            Assert.Equal(480, rule.ToMin);
        }
    }
}
