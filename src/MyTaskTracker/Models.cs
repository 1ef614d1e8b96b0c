/*
 * Defines the persisted state: CredItem holds one named value with a secret flag, DataGroup holds
 * a named, collapsible list of them, and AppData gathers task groups, data groups, reminders,
 * window geometry and settings. All three are data contracts, so only members marked DataMember
 * reach the JSON file, and a member absent from the file keeps its default. The count helpers walk
 * Groups and DataGroups, so they need those lists and every inner list to be non-null, which Fresh
 * and Store.Load provide.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace MyTaskTracker
{
    [DataContract]
    public class CredItem
    {
        [DataMember] public string Id;      // метка
        [DataMember] public string Name;    // ярлык
        [DataMember] public string Value;   // значение (в памяти — открытый текст)
        [DataMember] public bool   Secret;
        [DataMember] public string Group;   // устар.: набор в предыдущих версиях ("main"/"often")

        /// <summary>
        /// Tests each entry of SecretWords as a substring of the lower-cased name, so "Monkey"
        /// matches through "key" and "API URL" through "api"; a null or empty name gives false.
        /// </summary>
        public static bool LooksSecret(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            string n = name.ToLowerInvariant();
            foreach (string w in SecretWords)
                if (n.Contains(w)) return true;
            return false;
        }

        private static readonly string[] SecretWords = { "пароль", "password", "passwd", "api", "апи", "ключ", "key", "token", "токен",
            "secret", "секрет", "cvv", "cvc", "пин-код", "pin-код", "smtp" };
    }

    [DataContract]
    public class DataGroup
    {
        [DataMember] public string Id;
        [DataMember] public string Name;
        [DataMember] public bool Collapsed;
        [DataMember] public List<CredItem> Items;
    }

    [DataContract]
    public class AppData
    {
        [DataMember] public List<TaskItem> Tasks;
        [DataMember] public List<TaskGroup> Groups;
        [DataMember] public List<CredItem> Creds;   // устар.: прежний единый список данных
        [DataMember] public List<DataGroup> DataGroups;
        [DataMember] public List<Reminder> Reminders;
        [DataMember] public bool TopMost;
        [DataMember] public int X, Y, W, H;
        [DataMember] public bool ColTasks, ColMain, ColOften;
        [DataMember] public bool ColData;
        [DataMember] public bool ColRem;
        [DataMember] public bool Seeded;
        [DataMember] public bool SeededGroups;
        [DataMember] public bool SeededPersonal;
        [DataMember] public bool SeededIpBank;
        /// <summary>
        /// This member is read and written under the JSON key SecretsMasked2, so a member keyed
        /// SecretsMasked in a file is not loaded into this field.
        /// </summary>
        [DataMember(Name = "SecretsMasked2")] public bool SecretsMasked;
        [DataMember] public string ThemeId;
        [DataMember] public bool QuietOff;
        [DataMember] public string QuietFrom;
        [DataMember] public string QuietTo;

        public Quiet QuietRule()
        {
            // On is the inverse of QuietOff, so a file that lacks QuietOff leaves quiet hours on;
            // each time string is parsed by Quiet.ParseMinutes with its own second argument.
            return new Quiet { On = !QuietOff,
                FromMin = Quiet.ParseMinutes(QuietFrom, 1320),
                ToMin = Quiet.ParseMinutes(QuietTo, 480) };
        }

        public static AppData Fresh()
        {
            // ThemeId matches the first entry of Theme.All.
            return new AppData
            {
                Tasks = new List<TaskItem>(),
                Groups = new List<TaskGroup>(),
                Creds = new List<CredItem>(),
                DataGroups = new List<DataGroup>(),
                Reminders = new List<Reminder>(),
                TopMost = true, ThemeId = "obvemex", W = 0, H = 0,
                X = int.MinValue, Y = int.MinValue
            };
        }

        public int TaskCount()
        {
            int n = 0; foreach (var g in Groups) n += g.Tasks.Count(t => !t.Archived); return n;
        }

        public int ArchivedCount()
        {
            int n = 0; foreach (var g in Groups) n += g.Tasks.Count(t => t.Archived); return n;
        }

        public int FieldCount()
        {
            int n = 0; foreach (var g in DataGroups) n += g.Items.Count; return n;
        }
    }
}
