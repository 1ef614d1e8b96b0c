using System;

namespace ObveMex
{
    /// <summary>
    /// Ошибка обращения к каталогу обновлений.
    /// </summary>
    public class UpdateError : Exception
    {
        public UpdateError(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Найденное поставщиком обновление для этого компьютера.
    /// </summary>
    public class UpdateInfo
    {
        public string Product;
        public string Current;
        public string Version;
        public string Url;
        public string Sha256;
        public string Changes;
    }

    public class UpdateCheckResult
    {
        public UpdateInfo Update;
        /// <summary>
        /// Error and Update are separate fields. Latest is true only when both are null.
        /// </summary>
        public string Error; // null — ошибки не было

        /// <summary>
        /// Обновлений нет и проверка прошла без ошибки.
        /// </summary>
        public bool Latest { get { return Update == null && Error == null; } }
    }
}
