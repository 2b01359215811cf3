using System;
using System.Windows;

namespace Elysium.JobScheduler.ViewModel
{

    /// <summary>
    /// スケジューラー起動イベントデータ
    /// </summary>
    public class RequestActivateEventArgs : EventArgs
    {
        /// <summary>
        /// アプリケーションをアクティブ化するかを指定する。
        /// </summary>
        public bool WindowVisible { get; } = true;

        /// <summary>
        /// 通知機能を有効カする。
        /// </summary>
        public bool NotifyIcon { get; } = true;

        /// <summary>
        /// 指定した値で初期化する
        /// </summary>
        /// <param name="windowVisible">ウインドウ表示</param>
        /// <param name="notifyIcon">有効通知</param>
        public RequestActivateEventArgs(bool windowVisible, bool notifyIcon)
        {
            // Both values are fixed at construction; the true defaults on the properties are
            // replaced by whatever the caller passes.
            WindowVisible = windowVisible;
            NotifyIcon = notifyIcon;
        }
    }
}
