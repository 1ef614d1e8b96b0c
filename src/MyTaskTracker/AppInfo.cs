namespace MyTaskTracker
{
    /// <summary>Имя и версия программы — для заголовка, трея и клиентов лицензии и обновлений.</summary>
    public static class AppInfo
    {
        public const string Name = "TrimBoard";
        public const string Version = "1.4.5";
        public static string NameVersion { get { return Name + " " + Version; } }
    }
}
