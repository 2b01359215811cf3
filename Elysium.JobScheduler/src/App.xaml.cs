/*
 * Keeps one running copy of the scheduler per executable path, and per parent process id when one
 * is given, across all sessions on the machine. Startup hashes that key and tries a session-local
 * and a machine-wide mutex, then takes one of three paths. If a copy runs in another session, a
 * message is shown and this launch quits. If a copy runs in this session, this launch sends it its
 * arguments over IPC and quits. If no copy runs, this process becomes the server: it publishes an
 * IPC queue and sets up the executor service, and on exit it releases the mutexes and terminates
 * that service.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows;
using Solrevio.Model.ExecutorService;
using CmdLine;
using Elysium.ApplicationIntegrator;
using Elysium.SolrevioLite;
using Elysium.SolrevioLite.Model;
using Elysium.SolrevioLite.Properties;
using log4net.Config;
using JobSchedulerOption = Elysium.SolrevioLite.Model.JobSchedulerOption;

namespace Elysium.JobScheduler
{
    /// <summary>
    /// App.xaml の相互作用ロジック
    /// </summary>
    public partial class App : IDisposable
    {
        /// <summary>
        /// Pairs two mutexes with one name, so the caller can tell a copy running in this session
        /// from one running in another session.
        /// </summary>
        private class GlobalMutex : IDisposable
        {
            public class Result
            {
                /// <summary>
                /// Both halves must be held; acquiring the user mutex but not the global one means
                /// a copy in another session owns the machine-wide name.
                /// </summary>
                public bool Succeeded { get { return SucceedToGetGlobalMutex && SucceedToGetUserMutex; } }
                public bool SucceedToGetUserMutex { get; set; }
                public bool SucceedToGetGlobalMutex { get; set; }
            }

            private Mutex _userMutex;
            private Mutex _globalMutex;

            public GlobalMutex(string name)
            {
                // Without a prefix the name lives in the session-local namespace, so only copies
                // in the same logon session share this mutex.
                _userMutex = new Mutex(false, name);

                // The "Global\" mutex may be created by another user's process; granting Everyone
                // Modify and Synchronize lets any session open, wait on and release it.
                var accessRules = new MutexSecurity();
                accessRules.AddAccessRule(new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                    MutexRights.Modify | MutexRights.Synchronize, AccessControlType.Allow));
                _globalMutex = new Mutex(false, "Global\\" + name, out var _, accessRules);
            }

            /// <summary>
            /// Runs the same cleanup when the object is never disposed; after Dispose the fields
            /// are null, so a second pass does nothing.
            /// </summary>
            ~GlobalMutex()
            {
                Dispose();
            }

            /// <summary>
            /// The default of 0 polls without blocking. A mutex left by a copy that ended without
            /// releasing it is acquired all the same (AbandonedMutexException); any other wait that
            /// throws is swallowed and counts as not acquired.
            /// </summary>
            public Result GetMutex(int milliseconds = 0)
            {
                var ret = new Result() { SucceedToGetGlobalMutex = false, SucceedToGetUserMutex = false };

                // Global first, then user; a failure on one never skips the other, so the Result
                // always reports both.
                try { ret.SucceedToGetGlobalMutex = _globalMutex.WaitOne(milliseconds, false); }
                catch (AbandonedMutexException) { ret.SucceedToGetGlobalMutex = true; }
                catch { }

                try { ret.SucceedToGetUserMutex = _userMutex.WaitOne(milliseconds, false); }
                catch (AbandonedMutexException) { ret.SucceedToGetUserMutex = true; }
                catch { }

                return ret;
            }

            /// <summary>
            /// ReleaseMutex throws when the calling thread does not own the mutex, for example
            /// after a failed wait, so each release is tried alone and its error dropped.
            /// </summary>
            public void Release()
            {
                try { _userMutex?.ReleaseMutex(); } catch { }
                try { _globalMutex?.ReleaseMutex(); } catch { }
            }

            public void Dispose()
            {
                // Releasing before Close lets a launcher waiting on these names, as in the Exit
                // path below, acquire them at once.
                Release();
                _userMutex?.Close();
                _userMutex = null;
                _globalMutex?.Close();
                _globalMutex = null;
            }
        }

        private GlobalMutex _mutex;

        /// <summary>
        /// IPC通信用のリモートオブジェクト
        /// </summary>
        internal static IpcRemoteObject RemoteObject { get; set; }

        /// <summary>
        /// Raised before every early Shutdown; the main window reads it to skip its setup and to
        /// let a close go through instead of hiding.
        /// </summary>
        internal static bool ShuttingDown { get; set; }

        /// <summary>
        /// Stays false unless the command line asks for a visible window; false starts the window
        /// minimized and then hidden.
        /// </summary>
        internal static bool WindowVisibleStartup { get; set; }

        private void App_OnStartup(object sender, StartupEventArgs e)
        {
            var args = Environment.GetCommandLineArgs();
            CmdLine.CommandLine.CommandEnvironment = new JobSchedulerOption.CommandEnvironment(args);
            var option = CmdLine.CommandLine.Parse<JobSchedulerOption>();

            // ShowTranslationList shows the window unless EraseWindow is set, the three script
            // commands always show it, and every other command keeps the default of false.
            if (option.Command == "ShowTranslationList")
                WindowVisibleStartup = !option.EraseWindow;
            else if (option.Command == "RunScript" ||
                     option.Command == "CadToCad" ||
                     option.Command == "RunAtsScenario")
                WindowVisibleStartup = true;

            // Lowercasing makes the key ignore path casing; with a parent id of 1234 the key
            // becomes the path plus ":1234", so launches from different parent processes get
            // separate instances.
            var path = Path.GetFullPath(Assembly.GetExecutingAssembly().Location).ToLower();
            if (!string.IsNullOrEmpty(option.ParentProcessId)) path += $":{option.ParentProcessId}";
            string hash = null;
            using (var sha256 = SHA256.Create())
            {
                var bytes = Encoding.UTF8.GetBytes(path);
                // The result is 64 uppercase hex digits with the dashes removed; it names both
                // mutexes and the IPC channel, so client and server meet on the same name.
                hash = BitConverter.ToString(sha256.ComputeHash(bytes)).Replace("-", "");
            }

            _mutex = new GlobalMutex(hash);
            try
            {
                // A timeout of 0 polls, so a second launch never blocks here.
                var result = _mutex.GetMutex(0);
                if (!result.Succeeded)
                {
                    // Holding the user mutex while the global one failed means the running copy
                    // belongs to another session, which this launch cannot reach over IPC.
                    if (result.SucceedToGetUserMutex)
                    {
                        MessageBox.Show(Elysium.SolrevioLite.Properties.Resources.OtherUserHasLaunched);
                        ShuttingDown = true;
                        Shutdown();
                        return;
                    }

                    try
                    {
                        ShuttingDown = true;
                        //IPCリモートオブジェクトからIpcRemoteObjectクラスのインスタンスを取得する
                        //サーバーとの接続に失敗したときは、サーバーができるまで待機一
                        // Tries every 100 ms for about 10 seconds; a running copy that never
                        // opens its queue ends this launch through the catch below.
                        for (int retry = 0; ; retry++)
                        {
                            try
                            {
                                // Each attempt both connects and sends, so if either step throws,
                                // the pair is repeated.
                                RemoteObject = IpcRemoteObject.GetRemoteObject(hash);
                                //サーバーへコマンドを送る
                                RemoteObject.AddCommand(args.ToList());
                                break;
                            }
                            catch (Exception)
                            {
                                // After 100 failed attempts the next failure rethrows to the catch
                                // below, which drops it.
                                if (retry >= 100)
                                    throw;
                                Thread.Sleep(100);
                            }
                        }

                        if (option.Command == "Exit")
                        {
                            // Succeeding within 10 000 ms means the running copy released its
                            // mutexes while exiting; they are released again at once so nothing is
                            // held here.
                            var timeOut = 10 * 1000;

                            //最大１０秒間、他プロセスの終了を待つ
                            if (_mutex.GetMutex(timeOut).Succeeded)
                                _mutex.Release();
                        }
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        // Runs after success, exhausted retries or any other error, so a client
                        // launch never keeps the mutexes and always quits.
                        _mutex.Dispose();
                        _mutex = null;
                        Shutdown();
                    }
                }
                else
                {
                    //JobScheduler が起動していない状態から、
                    //終了、またはJobScheduler/JobMonitor間通信のコマンドが起動した場合
                    if (IsUnneededToLaunchProcess(option.Command))
                    {
                        // These commands are meant for a running scheduler; with none running, no
                        // server is started just to handle them.
                        ShuttingDown = true;
                        Shutdown();
                        return;
                    }

                    NgxConnector.InitializeUICulture();
                    //リモートオブジェクトをIPCチャンネルに登録する
                    ChannelServices.RegisterChannel(IpcRemoteObject.CreateServerChannel(hash), true);
                    // Published under the URI "queue" on a channel created from the hash, which is
                    // where a later launch calling GetRemoteObject with the same hash finds it.
                    RemoteObject = new IpcRemoteObject();
                    //queueを問い合わせ用URIとしてリモートオブジェクトを公開する
                    RemotingServices.Marshal(RemoteObject, "queue", typeof(IpcRemoteObject));

                    // The process id makes the service name unique per running scheduler.
                    var serviceName = $"ely_e3ds_execlib_{Process.GetCurrentProcess().Id}";
                    NgxConnector.SetApplicationNameAndVersion(option.AppName, option.AppVersion);
                    // Set on this process, so processes started from it inherit the product mode.
                    Environment.SetEnvironmentVariable("ELY_NGX_PRODUCT_MODE", NgxConnector.GetPreference(false).ProductMode);
                    var helper = new NgxConnector();

                    //エクゼキューターへ割り当てられるタイムアウト時間を環境変数から...
                    var serverConnectTimeout = 60;
                    // A missing or non-integer variable keeps the default of 60; any integer
                    // replaces it unchanged.
                    if (int.TryParse(Environment.GetEnvironmentVariable("ELY_EXESVC_CONNECT_TIMEOUT"), out var connectTimeout))
                        serverConnectTimeout = connectTimeout;

                    // Same rule as above, with a default of 5.
                    var forceTimeout = 5;
                    if (int.TryParse(Environment.GetEnvironmentVariable("ELY_EXESVC_FORCE_TIMEOUT"), out var forceTimeoutValue))
                        forceTimeout = forceTimeoutValue;
                    //...取得してエクゼキューターに割り当てる
                    ExecutorServiceFactory.Instance.Initialize(
                        serviceName,
                        Path.GetDirectoryName(path),
                        NgxConnector.LogDirectory,
                        helper.GetCustomComponentDirectory(),
                        Elysium.SolrevioLite.Model.Preference.DefinitionDirectory,
                        serverConnectTimeout,
                        forceTimeout);
                }
            }
            catch (Exception ex)
            {
                // Any startup error is shown to the user; the application is not shut down here.
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// ジョブスケジューラを起動しなくてよい条件かどうか
        /// </summary>
        /// <param name="command">コマンド</param>
        /// <returns>ジョブスケジューラを起動しなくてよい条件ならtrueを返す</returns>
        private static bool IsUnneededToLaunchProcess(string command)
        {
            if (command == "Exit" ||
                command == "UpdateProgress" ||
                command == "UpdateOnMemoryWriterProgress" ||
                command == "UpdateOnMemoryReaderProgress" ||
                command == "NotifyOnMemoryWriterTermination" ||
                command == "NotifyOnMemoryReaderTermination")
                return true;
            return false;
        }

        private void App_OnExit(object sender, ExitEventArgs e)
        {
            // Null after a client launch, which disposed it already; otherwise disposing releases
            // the mutexes so a waiting Exit launcher can finish.
            if (_mutex != null)
            {
                _mutex.Dispose();
                _mutex = null;
            }

            // The null check skips termination when no executor service was created.
            Solrevio.Model.ExecutorService.ExecutorServiceFactory.Instance.ExecutorService?.Terminate();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing && _mutex != null)
                _mutex.Dispose();
        }
    }
}
