/*
 * Opens a compiled HTML help file for WPF elements that carry a help topic. Setting
 * ApplicationLang resolves the help file path and falls back to English when the file for that
 * language is absent. SetHelpTopic builds its topic string from the resolved language, so
 * ApplicationLang should be set before topics are assigned. The static constructor adds a
 * class-wide Help command binding to FrameworkElement, and its handlers read the attached topic
 * and show it in the help viewer.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Reflection;

namespace Elysium.SolrevioLite.View
{
    /// <summary>
    /// ヘルプ表示管理
    /// </summary>
    public class HelpProvider : DependencyObject
    {
        /// <summary>
        /// ヘルプトピックプロパティ
        /// </summary>
        public static readonly DependencyProperty HelpTopicProperty =
            DependencyProperty.RegisterAttached("HelpString", typeof(string), typeof(HelpProvider));
        /// <summary>
        /// アプリケーション言語
        /// </summary>
        private static string _applicationLang;
        /// <summary>
        /// アプリケーション言語
        /// </summary>
        public static string ApplicationLang
        {
            get { return _applicationLang; }
            set 
            {
                _applicationLang = value;
                string applicationDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // For example, with language "ja" this gives
                // <applicationDir>/help/3DxSUITE_Parameters_ja.chm, and GetFullPath normalizes the
                // mixed separators.
                _helpFilePath = Path.GetFullPath(string.Format("{0}/help/3DxSUITE_Parameters_{1}.chm", applicationDir, _applicationLang));

                //指定した言語のヘルプファイルが存在しない時は英語を表示
                if (!File.Exists(_helpFilePath))
                {
                    // The language field is overwritten too, so topics built afterwards point at
                    // English page names inside the English file.
                    _applicationLang = "en";
                    _helpFilePath = Path.GetFullPath(string.Format("{0}/help/3DxSUITE_Parameters_en.chm", applicationDir));
                }
            }
        }
        /// <summary>
        /// ヘルプファイルパス
        /// </summary>
        private static string _helpFilePath;

        /// <summary>
        /// 構築子
        /// </summary>
        static HelpProvider()
        {
            // A static constructor runs before the first use of any static member, so the binding
            // is in place once ApplicationLang or a topic accessor is first touched.
            CommandManager.RegisterClassCommandBinding(typeof(FrameworkElement), new CommandBinding(
                ApplicationCommands.Help, new ExecutedRoutedEventHandler(ShowHelpExecuted),
                new CanExecuteRoutedEventHandler(ShowHelpCanExecute)));
        }

        /// <summary>
        /// ヘルプトピック取得
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static string GetHelpTopic(DependencyObject obj)
        {
            return (string)obj.GetValue(HelpTopicProperty);
        }

        /// <summary>
        /// ヘルプトピック設定
        /// </summary>
        /// <param name="obj"></param>
        public static void SetHelpTopic(DependencyObject obj, string componentName, string parameterKey)
        {
            // The key is lowercased for the anchor. For example, component "Foo", language "en"
            // and key "Width" give "_Foo.en.html#width".
            string helpTopic = string.Format("_{0}.{1}.html#{2}", componentName, _applicationLang, parameterKey.ToLower());
            obj.SetValue(HelpTopicProperty, helpTopic);
        }

        /// <summary>
        /// ヘルプ表示(目次)
        /// </summary>
        public static void ShowHelpTableOfContents()
        {
            System.Windows.Forms.Help.ShowHelp(null, _helpFilePath, System.Windows.Forms.HelpNavigator.TableOfContents);
        }

        /// <summary>
        /// ヘルプ表示(パス指定)
        /// </summary>
        /// <param name="helpTopic"></param>
        public static void ShowHelpTopic(string helpTopic)
        {
            System.Windows.Forms.Help.ShowHelp(null, _helpFilePath, System.Windows.Forms.HelpNavigator.Topic, helpTopic);
        }

        /// <summary>
        /// 実行の判定
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void ShowHelpCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var fe = sender as FrameworkElement;
            // CanExecute is only ever set to true here, and only for elements that hold a topic.
            if (GetHelpTopic(fe) != null) e.CanExecute = true;
        }

        /// <summary>
        /// 実行制御
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void ShowHelpExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var fe = sender as FrameworkElement;
            // The topic comes from the element that raised the command, not from the focused
            // element's ancestors.
            ShowHelpTopic(GetHelpTopic(fe));
        }
    }
}
