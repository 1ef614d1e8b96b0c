using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Media;
using System.Runtime.Serialization;
using System.Windows.Forms;
using ObveMex;

namespace MyTaskTracker
{
    [DataContract]
    public class TaskItem
    {
        /// <summary>
        /// The server addresses a task by this id, so it must not change once the task has been
        /// synced.
        /// </summary>
        [DataMember] public string Id;          // стабильный id (GUID) — для сервера Telegram-напоминаний
        [DataMember] public string Title;
        [DataMember] public string Desc;
        [DataMember] public string Status;
        [DataMember] public string Folder;
        [DataMember] public bool Expanded;      // раскрыта ли панель описания в общей вью
        [DataMember] public bool Archived;      // архивная задача (только в полной вью)
        [DataMember] public string ArchivedAt;  // дата перемещения в архив (ticks)
        /// <summary>
        /// An empty value means the task goes to every linked phone. Otherwise it holds the
        /// comma-separated phone ids, as read by PhoneSet.
        /// </summary>
        [DataMember] public string Phones;      // телефоны-получатели: "1,3", пусто — всем

        /// <summary>Folder names an existing file rather than a folder.</summary>
        public bool IsFile { get { return !string.IsNullOrEmpty(Folder) && System.IO.File.Exists(Folder); } }
    }

    public static class PhoneSet
    {
        /// Разбор строки "1, 3,7" в уникальный отсортированный список.
        public static List<long> Parse(string s)
        {
            var list = new List<long>();
            if (string.IsNullOrEmpty(s)) return list;
            foreach (var tok in s.Split(','))
            {
                if (long.TryParse(tok.Trim(), out long id) && !list.Contains(id)) list.Add(id);
            }
            list.Sort();
            return list;
        }

        /// Список id в строку "1,3,7" — без пробелов, по порядку возрастания, без дублей.
        public static string Join(IEnumerable<long> ids)
        {
            var l = new List<long>(ids);
            l.Sort();
            // Sorting happens before Distinct, so the output is ascending with no repeats. For
            // example, [3, 1, 3] gives "1,3".
            return string.Join(",", l.Distinct().Select(x => x.ToString()).ToArray());
        }

        /// В JSON-массив чисел (для записи в пункт плана — как это сделает сервер).
        public static List<object> ToJson(string s)
        {
            var res = new List<object>();
            foreach (long x in Parse(s)) res.Add(x);
            return res;
        }

        /// Поле «to» пришло с телефона (массив чисел): нечисла и дубли — в корзину.
        public static string FromJson(object o)
        {
            var arr = o as List<object>;
            var l = new List<long>();
            if (arr != null)
            {
                foreach (var e in arr) if (Util.IsInt(e, out long x)) l.Add(x);
            }
            return Join(l);
        }

        /// Отдавать этот телефон? Пустой набор — всем (как было до появления групп).
        public static bool Has(string s, long id) { return string.IsNullOrEmpty(s) || Parse(s).Contains(id); }
    }

    [DataContract]
    public class TaskGroup
    {
        [DataMember] public string Id;
        [DataMember] public string Name;
        [DataMember] public bool Collapsed;
        [DataMember] public List<TaskItem> Tasks;
    }
}
