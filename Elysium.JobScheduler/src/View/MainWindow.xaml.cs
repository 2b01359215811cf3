/*
 * Main window of the scheduler server; it also owns a tray icon and spends most of its life
 * hidden. The constructor points log4net at job_scheduler.log, builds the view model with a
 * notifier that shows tray balloons, and starts tracking the IPC queue. Command-line arguments
 * reach the view model only after the content first renders. Tray clicks, the Show item and
 * balloon clicks bring the window forward, and a balloon click also selects the translation
 * recorded by the last job completion. Closing only hides the window while App.ShuttingDown is
 * false, and disposing removes the tray icon and disposes the view model.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Forms;
using Elysium.ApplicationBase;
using Elysium.ApplicationBase.Model;
using Elysium.SolrevioLite;
using Elysium.SolrevioLite.ViewModel;
using Elysium.JobScheduler.ViewModel;
using log4net;
using log4net.Appender;
using log4net.Repository.Hierarchy;
using Clipboard = System.Windows.Clipboard;
using MessageBox = System.Windows.MessageBox;
using ToolTipIcon = System.Windows.Forms.ToolTipIcon;
using UserControl = System.Windows.Controls.UserControl;

namespace Elysium.JobScheduler.View
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : IDisposable
    {
        private readonly JobSchedulerViewModel _viewModel;
        private readonly ILog _logger;
        private NotifyIcon _notifyIcon;

        private TranslationViewModel _translationViewModel;
        /// <summary>
        /// Guards against the Closed handler and an explicit Dispose both tearing down the tray
        /// icon.
        /// </summary>
        private bool _alreadyDisposed = false;

        public MainWindow()
        {
            InitializeComponent();
            // When startup has chosen to shut down, none of the setup below runs, including the
            // Closed hook.
            if (App.ShuttingDown)
                return;
            // The tray icon goes with the window: once it has closed, App.MainWindow is null.
            Closed += (s, e) => Dispose();

            // Starting minimized keeps the window off screen until the first render hides it
            // entirely.
            if (!App.WindowVisibleStartup)
            {
                WindowState = System.Windows.WindowState.Minimized;
            }

            var connector = new NgxConnector();
            var icon = connector.GetIcon();
            Icon = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                icon.Handle,
                System.Windows.Int32Rect.Empty,
                System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());

            //タスクトレイから呼び出す機能用のアイコンを開始
            _notifyIcon = new NotifyIcon
            {
                Visible = true,
                Icon = icon
            };

            // Hiding and argument handling wait until the content is rendered, so the view model
            // gets the command line with the window already built.
            ContentRendered += (s, e) =>
            {
                if (!App.WindowVisibleStartup)
                    Visibility = System.Windows.Visibility.Hidden;

                _viewModel.ProcessCommandLineArgument(Environment.GetCommandLineArgs());
            };

            _logger = LogManager.GetLogger("JobScheduler");

            // The notifier's actions take (message, caption) while the balloon methods take
            // (title, text); the lambdas swap the order so the caption becomes the balloon title.
            var userInteraction = new UserInteraction()
            {
                Notifier = new Notifier()
                {
                    NotifyInfoAction = (message, caption) => ShowBalloonInfo(caption, message),
                    NotifyErrorAction = (message, caption) => ShowBalloonError(caption, message)
                },
                DirectorySelectionFunc = NgxConnector.DirectorySelectionFunc
            };

            //ログファイル設定をlog4netに設定
            var logLevel = connector.GetLogLevel();
            var hierarchy = (Hierarchy)LogManager.GetRepository();
            var logger = hierarchy.Root;
            // Only a rolling file appender is redirected: the file keeps its directory but is
            // renamed to job_scheduler.log, and ActivateOptions applies the new name.
            var logAppender = connector.GetLogAppender() as RollingFileAppender;
            if (logAppender != null)
            {
                logAppender.File = Path.Combine(Path.GetDirectoryName(logAppender.File), "job_scheduler.log");
                logAppender.ActivateOptions();
            }
            logger.AddAppender(logAppender);
            logger.Level = logLevel;
            log4net.Config.BasicConfigurator.Configure(hierarchy, logAppender);

            _viewModel = new JobSchedulerViewModel(userInteraction, _logger);
            _viewModel.Initialize();
            // The view model's display name becomes the tray tooltip.
            _notifyIcon.Text = _viewModel.DisplayName;
            DataContext = _viewModel;

            _viewModel.RequestClose += (c, e) =>
            {
                Close();
            };

            // Visibility and the tray icon are set separately; the icon is only ever hidden here,
            // never shown again.
            _viewModel.RequestActivate += (_sender, e) =>
            {
                if (e.WindowVisible)
                {
                    ShowAndActivate();
                }
                    
                else
                    Visibility = System.Windows.Visibility.Hidden;
                if (!e.NotifyIcon)
                    _notifyIcon.Visible = false;
            };
            _viewModel.StartTrackingIpcQueue();
            // The menu gives Show and Exit; Exit goes through the view model's exit command rather
            // than closing the window.
            _notifyIcon.ContextMenuStrip = new System.Windows.Forms.ContextMenuStrip();
            var showMenuItem = new ToolStripMenuItem(Elysium.ApplicationBase.Properties.Resources.Show);
            showMenuItem.Click += (s, e) => ShowAndActivate();
            _notifyIcon.ContextMenuStrip.Items.Add(showMenuItem);
            var exitMenuItem = new ToolStripMenuItem(Elysium.ApplicationBase.Properties.Resources.Exit);
            exitMenuItem.Click += (s, e) => _viewModel.ExitCommandViewModel.Command.Execute(null);
            _notifyIcon.ContextMenuStrip.Items.Add(exitMenuItem);
            _notifyIcon.DoubleClick += (s, e) => ShowAndActivate();
            // Clicking a balloon opens the recorded translation, and closing a balloon clears it,
            // so each completion can be opened only from the balloon that is up at the time.
            _notifyIcon.BalloonTipClicked += ActivateTranslation;
            _notifyIcon.BalloonTipClosed += (s, e) => ResetTranslation();
            //通知アイコンをクリックしたときに起動する処理の登録
            _notifyIcon.Click += (s, e) => ShowAndActivate();
            _viewModel.JobCompleteAction = JobCompleteAction;
            _translationViewModel = null;
        }

        /// <summary>
        /// Records the translation of a completed job for the next balloon click; ResetTranslation
        /// clears it.
        /// </summary>
        public void JobCompleteAction(TranslationViewModel translationViewModel)
        {
            _translationViewModel = translationViewModel;
        }

        private void ResetTranslation()
        {
            _translationViewModel = null;
        }

        /// <summary>
        /// メインウィンドウを強制的に表示させて最前面に移動する機能
        /// </summary>
        private void ShowAndActivate()
        {
            try
            {
                // Setting Visible alone leaves a minimized window minimized, hence the restore.
                Visibility = System.Windows.Visibility.Visible;
                //最小化されている場合も復元する
                if(WindowState == System.Windows.WindowState.Minimized)
                    System.Windows.SystemCommands.RestoreWindow(this);
                // Turning Topmost on and off again pulls the window in front of others without
                // leaving it always on top.
                Topmost = true;
                Activate();
                Focus();
                Topmost = false;
            }
            catch (Exception ex)
            {
                // A failure to show the window is only logged, so a tray click never throws.
                _logger.Error(ex.Message);
            }
        }

        private void ActivateTranslation(object sender, EventArgs e)
        {
            ShowAndActivate();
            // Without a recorded translation the click only shows the window.
            if (_translationViewModel != null)
            {
                _viewModel.TranslationListViewModel.SelectTranslationCommandViewModel.Command.Execute(_translationViewModel);
            }
        }

        #region BalloonTip

        private void ShowBalloonInfo(string tipTitle, string tipText)
        {
            // Empty or null text shows no balloon; 10000 ms is the requested display time.
            if (!string.IsNullOrEmpty(tipText))
                _notifyIcon.ShowBalloonTip(10000, tipTitle, tipText, ToolTipIcon.Info);

        }

        private void ShowBalloonError(string tipTitle, string tipText)
        {
            if (!string.IsNullOrEmpty(tipText))
                _notifyIcon.ShowBalloonTip(10000, tipTitle, tipText, ToolTipIcon.Error);
        }
        #endregion

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool isDisposing)
        {
            if (_alreadyDisposed)
                return;

            if (isDisposing)
            {
                // Hiding before disposing removes the icon from the tray at once.
                _notifyIcon.Visible = false;
                _notifyIcon.Dispose();
                _notifyIcon = null;
                _viewModel.Dispose();
            }
            _alreadyDisposed = true;
        }



        private void MainWindow_OnClosing(object sender, CancelEventArgs e)
        {
            // While ShuttingDown is false, a close request is cancelled and the window just hides,
            // so the scheduler keeps running in the tray.
            if (!App.ShuttingDown)
            {
                e.Cancel = true;
                Visibility = System.Windows.Visibility.Hidden;
            }
        }


        private void translationList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (translationList.SelectedItem != null)
            {
                // scroll it into view
                translationList.ScrollIntoView(translationList.SelectedItem);
            }
        }
    }
}
