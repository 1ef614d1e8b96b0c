/*
 * Connects a form to the license and update clients. It keeps the last license status and the
 * update waiting to be offered, and raises Changed when either changes. Start refreshes once, then
 * starts a background loop that rechecks the key when the status asks for it and runs the quiet
 * update check when due, waking hourly or when Stop signals. The UI methods run modal dialogs on
 * the caller's thread and update the shared state afterwards. Installing an update releases the
 * single-instance mutex and then calls the exit action. LicenseTexts turns a status into banner
 * and menu text.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ObveMex;

namespace MyTaskTracker
{
    /// <summary>
    /// Связка окна с лицензией и обновлениями ObveMex: состояние, ввод и покупка ключа,
    /// освобождение компьютера, тихая и ручная проверка обновлений, установка.
    /// </summary>
    public class LicenseController
    {
        readonly Action exit;
        readonly LicenseClient client = new LicenseClient(AppInfo.Name);
        readonly UpdateClient updater = new UpdateClient(AppInfo.Name, AppInfo.Version);
        readonly AutoResetEvent wake = new AutoResetEvent(false);
        volatile bool stopped;
        /// <summary>
        /// Shared between the background loop and calls from the UI thread; volatile, so each side
        /// reads the latest reference.
        /// </summary>
        volatile LicenseStatus state;
        volatile UpdateInfo pending;

        /// <summary>Состояние или доступное обновление изменились; бывает и из фонового потока.</summary>
        public event EventHandler Changed;

        public LicenseController(Form form, Action exitAction)
        {
            exit = exitAction;
            state = client.Status();
        }

        public LicenseStatus State { get { return state; } }
        /// <summary>Испытательный срок или ключ: добавлять и изменять можно.</summary>
        public bool CanEdit { get { return !state.IsExpired; } }
        public UpdateInfo PendingUpdate { get { return pending; } }

        /// <summary>
        /// Copies the delegate before the null check, so a handler removed meanwhile cannot leave a
        /// null to call; handlers run on the raising thread, which may be the background loop.
        /// </summary>
        void Raise()
        {
            EventHandler h = Changed;
            if (h != null) h(this, EventArgs.Empty);
        }

        /// <summary>
        /// Always stores and returns the fresh status, but raises Changed only when one of the five
        /// compared fields differs, so the hourly loop does not notify subscribers about an
        /// identical status.
        /// </summary>
        public LicenseStatus Refresh()
        {
            LicenseStatus old = state, st = client.Status();
            state = st;
            if (old.State != st.State || old.Key != st.Key || old.DaysLeft != st.DaysLeft || old.Reason != st.Reason || old.Message != st.Message)
                Raise();
            return st;
        }

        public void Start()
        {
            Refresh();
            Thread t = new Thread(Loop);
            t.IsBackground = true;
            t.Name = "TrimBoard.License";
            t.Start();
        }

        public void Stop()
        {
            // The flag is set before the event, so the woken loop sees it and leaves; Stop does
            // not wait for the thread to end.
            stopped = true;
            wake.Set();
        }

        // Фон: перепроверка ключа, когда активация просит, и тихая проверка обновлений раз в сутки.
        void Loop()
        {
            while (!stopped)
            {
                // Any exception from the license or update calls is swallowed, so one failed round
                // does not end the loop; the next try follows the wait.
                try
                {
                    if (state.Recheck)
                    {
                        client.Recheck();
                        Refresh();
                    }
                    if (updater.CheckDue())
                    {
                        UpdateInfo u = updater.CheckQuietly(client.ActivatedKey());
                        if (u != null && !stopped) { pending = u; Raise(); }
                    }
                }
                catch { }
                // Returns after an hour or as soon as Stop sets the event, so CheckDue is polled
                // hourly while its own pacing decides when a check really runs.
                wake.WaitOne(TimeSpan.FromHours(1));
            }
        }

        /// <summary>
        /// Returns true at once while the refreshed status is not expired. Otherwise it says
        /// whether the key was revoked or the trial ended and runs the chosen flow (button index 1
        /// enters a key, 2 buys one), then returns CanEdit, so a key activated during this call
        /// unlocks editing immediately.
        /// </summary>
        public bool RequireEdit(IWin32Window win)
        {
            if (!Refresh().IsExpired) return true;
            string text = (state.IsRevoked ? "Ключ отозван: " + state.Message : "Пробный период закончился.")
                + "\n\nПросматривать и копировать данные можно всегда. Добавлять и изменять — с ключом.";
            int c = MessageDialog.Show(win, "Нужен ключ", text, new[] { "Позже", "Ввести ключ", "Купить ключ" }, 2);
            if (c == 1) EnterKey(win, "");
            else if (c == 2) Buy(win);
            return CanEdit;
        }

        public void EnterKey(IWin32Window win, string prefill)
        {
            using (KeyDialog d = new KeyDialog(client, prefill))
            {
                d.ShowDialog(win);
                if (!d.KeyActivated) return;
                // Assigned directly instead of through Refresh, so Changed is raised after every
                // activation even when the compared fields stay the same.
                state = client.Status();
                Raise();
                MessageDialog.Info(win, "Лицензия", d.ResultMessage);
            }
        }

        public void Buy(IWin32Window win)
        {
            // A new claim for each purchase links the payment page to the later CheckClaim call on
            // the same claim.
            string claim = LicenseClient.NewClaim();
            string url = client.PurchaseUrl(claim);
            string text;
            try
            {
                Process.Start(url);
                text = "Страница оплаты открыта в браузере.";
            }
            catch { text = "Не удалось открыть браузер. Откройте страницу оплаты сами:\n" + url.Replace("&", "&&"); }
            text += "\n\nПосле оплаты нажмите «Я оплатил» — программа получит ключ сама.";
            if (MessageDialog.Show(win, "Покупка ключа", text, new[] { "Отмена", "Я оплатил" }, 1) != 1) return;
            string key = null;
            // CheckClaim runs behind a busy dialog; it fills key through the captured out
            // variable, and its return value is kept as status for the message below.
            object status = BusyDialog.Run(win, "Проверяем оплату…", delegate { return client.CheckClaim(claim, out key); });
            if (!string.IsNullOrEmpty(key)) { EnterKey(win, key); return; }
            // Comparing from the literal's side gives false, not an exception, when status is null
            // or not a string.
            MessageDialog.Info(win, "Покупка ключа", "pending".Equals(status)
                ? "Оплата ещё не поступила. Если вы уже оплатили, подождите пару минут и введите ключ из письма."
                : "Ключ пока не получен (ответ сервера: " + status + "). Ключ придёт на почту — введите его через «Ввести ключ…».");
        }

        public void Release(IWin32Window win)
        {
            if (MessageDialog.Show(win, "Освободить компьютер",
                "Ключ на этом компьютере будет отключён, и его можно будет активировать на другом. Редактирование здесь станет недоступно.",
                new[] { "Отмена", "Освободить" }, 1, true) != 1) return;
            // Any result that is not an Outcome, null included, falls back to the generic failure
            // text.
            Outcome o = BusyDialog.Run(win, "Освобождаем компьютер…", delegate { return client.Deactivate(); }) as Outcome;
            MessageDialog.Info(win, "Лицензия", o != null ? o.Message : "Не получилось освободить компьютер.");
            Refresh();
        }

        public void CheckManually(IWin32Window win)
        {
            string key = client.ActivatedKey();
            UpdateCheckResult r = BusyDialog.Run(win, "Проверяем обновления…", delegate { return updater.CheckNow(key); }) as UpdateCheckResult;
            // A null result or one carrying Error stops here with a message, and pending keeps
            // what it held.
            if (r == null || r.Error != null)
            {
                MessageDialog.Info(win, "Обновления", r == null ? "Не удалось проверить обновления." : r.Error);
                return;
            }
            if (r.Latest)
            {
                MessageDialog.Info(win, "Обновления", "У вас последняя версия: " + AppInfo.NameVersion + ".");
                return;
            }
            pending = r.Update;
            Raise();
            ShowOffer(win);
        }

        public void ShowOffer(IWin32Window win)
        {
            // Takes a snapshot of pending, since the background loop may replace it while the
            // dialog is open.
            UpdateInfo u = pending;
            if (u == null) return;
            int choice;
            using (UpdateDialog d = new UpdateDialog(u))
            {
                d.ShowDialog(win);
                choice = d.Choice;
            }
            // Skipping makes the updater ignore this version and clears pending; any other choice
            // except UpdateNow leaves the update pending for a later offer.
            if (choice == UpdateDialog.SkipVersion)
            {
                updater.Skip(u.Version);
                pending = null;
                Raise();
                return;
            }
            if (choice != UpdateDialog.UpdateNow) return;
            DialogResult res;
            string path, error;
            using (DownloadDialog dd = new DownloadDialog(updater, u))
            {
                res = dd.ShowDialog(win);
                path = dd.Path;
                error = dd.Error;
            }
            // Abort means the download failed with error text; a null path with any other result
            // means it was cancelled.
            if (res == DialogResult.Abort) { MessageDialog.Info(win, "Обновление", error); return; }
            if (path == null) return;
            // Установщик закроет программу и запустит новую — второй экземпляр ему не мешает.
            Program.ReleaseInstanceMutex();
            try { UpdateClient.Install(path); }
            catch (Exception ex)
            {
                // The launch failed, so the instance mutex is taken back and this copy counts as
                // the running instance again.
                Program.ReacquireInstanceMutex();
                MessageDialog.Info(win, "Обновление", "Не удалось запустить установку: " + ex.Message);
                return;
            }
            exit();
        }
    }

    /// <summary>Тексты о лицензии для строки уведомления и меню.</summary>
    public static class LicenseTexts
    {
        /// <summary>
        /// Checks run licensed, trial, revoked, with the expired trial as the remainder; a trial
        /// without DaysLeft counts as 0 days.
        /// </summary>
        public static string BannerText(LicenseStatus s)
        {
            if (s.IsLicensed) return "";
            if (s.IsTrial) return "Пробный период: осталось " + Days(s.DaysLeft ?? 0) + " — купить ключ";
            if (s.IsRevoked) return "Ключ отозван: " + s.Message;
            return "Пробный период закончился — купить ключ";
        }

        public static string Summary(LicenseStatus s)
        {
            if (s.IsLicensed) return "Лицензия активирована";
            if (s.IsTrial) return "Пробный период: осталось " + Days(s.DaysLeft ?? 0);
            if (s.IsRevoked) return "Ключ отозван";
            return "Пробный период закончился";
        }

        /// <summary>Ключ со скрытой серединой: "ABCD-••••-••••-WXYZ".</summary>
        public static string MaskKey(string key)
        {
            // Null or empty gives "". Keys of up to 8 characters show at most their first two
            // characters and an ellipsis. Longer keys keep the first and last four characters and
            // every dash, so "ABCDEFGHI" becomes "ABCD•FGHI".
            if (string.IsNullOrEmpty(key)) return "";
            if (key.Length <= 8) return key.Substring(0, Math.Min(2, key.Length)) + "…";
            StringBuilder sb = new StringBuilder(key);
            for (int i = 4; i < key.Length - 4; i++)
                if (key[i] != '-') sb[i] = '•';
            return sb.ToString();
        }

        /// <summary>
        /// Picks the Russian plural from the last one and two digits: 1 and 21 take "день" but 11
        /// does not; 2–4 and 22 take "дня" but 12–14 do not; all else takes "дней". Negative counts
        /// fall to the last form because C# remainders keep the sign.
        /// </summary>
        static string Days(int n)
        {
            int d = n % 10, h = n % 100;
            string w = d == 1 && h != 11 ? "день" : (d >= 2 && d <= 4 && (h < 12 || h > 14) ? "дня" : "дней");
            return n + " " + w;
        }
    }
}
