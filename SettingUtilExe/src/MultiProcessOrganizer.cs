using System;
using System.Threading;
using System.Windows.Forms;

namespace SettingUtilExe
{
    /// <summary>
    ///  Single Process か Multi Process で起動できるプログラムの排他制御を行います。
    /// </summary>
    internal class MultiProcessOrganizer : IDisposable
    {
        public readonly string MutexName;
        private readonly Mutex _mutex;
        public bool IsSameRoleAccessing { get; private set; }

        /// <summary>
        /// リソースの破棄を行います。
        /// </summary>
        public void Dispose()
        {
            if (this._mutex != null)
            {
                // Release only the lock this instance created and owns; ReleaseMutex must run on
                // the thread that ran the constructor.
                if (!IsSameRoleAccessing)
                {
                    this._mutex.ReleaseMutex();
                }
                this._mutex.Close();
            }
        }

        /// <summary>
        /// MultiProcessOrganizer を初期化します。
        /// </summary>
        public MultiProcessOrganizer(bool forAllUser, string company, string series, string appName)
        {
            // Null parts become empty, so ("A", null, "App") gives "A..App".
            var app = (company ?? string.Empty) + "." + (series ?? string.Empty) + "." + (appName ?? string.Empty);
            // Global shares one lock across all sessions on the machine, Local only within the
            // current session.
            this.MutexName = (forAllUser ? "Global" : "Local") + "\\Fabrikam.SettingUtility.PreferenceSUData." + app;
            try
            {
                // True means another process already created the lock under this name; the opened
                // handle is kept so Dispose can close it.
                this.IsSameRoleAccessing = Mutex.TryOpenExisting(this.MutexName, out this._mutex);
                if (!this.IsSameRoleAccessing)
                {
                    // Created already owned, so this instance holds the lock until Dispose
                    // releases it; one that another process created meanwhile is not owned, and
                    // counts as that process accessing.
                    this._mutex = new Mutex(true, this.MutexName, out bool createdNew);
                    this.IsSameRoleAccessing = !createdNew;
                }
            }
            catch (UnauthorizedAccessException)
            {
                // Global\ で例外発生。ファイル共有の設定によって起こる
                //   共有構成 : (アクセスする側 / アクセスされる側) _ ローカル / ドメイン
                //   0 : (ローカル / ローカル) _ OK
                //   1 : (ローカル / ドメイン) _ NG
                //   2 : (ドメイン / ローカル) _ OK
                //   3 : (ドメイン / ドメイン) _ OK
                MessageBox.Show("Another user is running this application.");
                this.IsSameRoleAccessing = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }
    }
}
