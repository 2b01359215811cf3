namespace Elysium.ApplicationBase.Properties {
    
    
    /// <summary>
    ///   ローカライズされた文字列などを検索するための、厳密に型指定されたリソース クラスです。
    /// </summary>
    // このクラスは StronglyTypedResourceBuilder クラスが ResGen
    // または Visual Studio のようなツールを使用して自動生成されました。
    // メンバーを追加または削除するには、.ResX ファイルを編集して、/str オプションと共に
    // ResGen を実行し直すか、または VS プロジェクトをビルドし直します。
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        /// <summary>
        ///   このクラスで使用されているキャッシュされた ResourceManager インスタンスを返します。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Elysium.ApplicationBase.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   厳密に型指定されたこのリソース クラスを使用して、すべての検索リソースの現在のスレッドの CurrentUICulture
        ///   プロパティをオーバーライドします。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        /// <summary>
        ///   Setting のローカライズされた文字列を検索します。
        /// </summary>
        public static string ApplicationSetting {
            get {
                return ResourceManager.GetString("ApplicationSetting", resourceCulture);
            }
        }
        
        /// <summary>
        ///   CAD のローカライズされた文字列を検索します。
        /// </summary>
        public static string Cad {
            get {
                return ResourceManager.GetString("Cad", resourceCulture);
            }
        }
        
        /// <summary>
        ///   キャンセルのローカライズされた文字列を検索します。
        /// </summary>
        public static string Cancel {
            get {
                return ResourceManager.GetString("Cancel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   共通ユーティリティ 設定のローカライズされた文字列を検索します。
        /// </summary>
        public static string CommonUtilitySetting {
            get {
                return ResourceManager.GetString("CommonUtilitySetting", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Default Tab のローカライズされた文字列を検索します。
        /// </summary>
        public static string DefaultTab {
            get {
                return ResourceManager.GetString("DefaultTab", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Elysium License のローカライズされた文字列を検索します。
        /// </summary>
        public static string ElysiumLicense {
            get {
                return ResourceManager.GetString("ElysiumLicense", resourceCulture);
            }
        }
        
        /// <summary>
        ///   環境のローカライズされた文字列を検索します。
        /// </summary>
        public static string Environment {
            get {
                return ResourceManager.GetString("Environment", resourceCulture);
            }
        }
        
        /// <summary>
        ///   環境変数のローカライズされた文字列を検索します。
        /// </summary>
        public static string EnvironmentVariable {
            get {
                return ResourceManager.GetString("EnvironmentVariable", resourceCulture);
            }
        }
        
        /// <summary>
        ///   終了のローカライズされた文字列を検索します。
        /// </summary>
        public static string Exit {
            get {
                return ResourceManager.GetString("Exit", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Feature のローカライズされた文字列を検索します。
        /// </summary>
        public static string Feature {
            get {
                return ResourceManager.GetString("Feature", resourceCulture);
            }
        }
        
        /// <summary>
        ///   ファイルのローカライズされた文字列を検索します。
        /// </summary>
        public static string File {
            get {
                return ResourceManager.GetString("File", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Install Directory のローカライズされた文字列を検索します。
        /// </summary>
        public static string InstallDirectory {
            get {
                return ResourceManager.GetString("InstallDirectory", resourceCulture);
            }
        }
        
        /// <summary>
        ///   削除のローカライズされた文字列を検索します。
        /// </summary>
        public static string LabelDelete {
            get {
                return ResourceManager.GetString("LabelDelete", resourceCulture);
            }
        }
        
        /// <summary>
        ///   License のローカライズされた文字列を検索します。
        /// </summary>
        public static string License {
            get {
                return ResourceManager.GetString("License", resourceCulture);
            }
        }
        
        /// <summary>
        ///   License Port のローカライズされた文字列を検索します。
        /// </summary>
        public static string LicensePort {
            get {
                return ResourceManager.GetString("LicensePort", resourceCulture);
            }
        }
        
        /// <summary>
        ///   License Server のローカライズされた文字列を検索します。
        /// </summary>
        public static string LicenseServer {
            get {
                return ResourceManager.GetString("LicenseServer", resourceCulture);
            }
        }
        
        /// <summary>
        ///   ローカルユーザー設定のローカライズされた文字列を検索します。
        /// </summary>
        public static string LocalUserSetting {
            get {
                return ResourceManager.GetString("LocalUserSetting", resourceCulture);
            }
        }
        
        /// <summary>
        ///   最近読み込んだ情報リストから選択したファイルを削除しますか？ のローカライズされた文字列を検索します。
        /// </summary>
        public static string MessageRemoveCircularReference {
            get {
                return ResourceManager.GetString("MessageRemoveCircularReference", resourceCulture);
            }
        }
        
        /// <summary>
        ///   オプション...のローカライズされた文字列を検索します。
        /// </summary>
        public static string MoreOptions {
            get {
                return ResourceManager.GetString("MoreOptions", resourceCulture);
            }
        }
        
        /// <summary>
        ///   OK のローカライズされた文字列を検索します。
        /// </summary>
        public static string Ok {
            get {
                return ResourceManager.GetString("Ok", resourceCulture);
            }
        }
        
        /// <summary>
        ///   環境設定のローカライズされた文字列を検索します。
        /// </summary>
        public static string Preference {
            get {
                return ResourceManager.GetString("Preference", resourceCulture);
            }
        }
        
        /// <summary>
        ///   ビューのローカライズされた文字列を検索します。
        /// </summary>
        public static string Show {
            get {
                return ResourceManager.GetString("Show", resourceCulture);
            }
        }
        
        /// <summary>
        ///   変換オプションのローカライズされた文字列を検索します。
        /// </summary>
        public static string TranslationOption {
            get {
                return ResourceManager.GetString("TranslationOption", resourceCulture);
            }
        }
        
        /// <summary>
        ///   ユーザー共通設定のローカライズされた文字列を検索します。
        /// </summary>
        public static string UserCommonSetting {
            get {
                return ResourceManager.GetString("UserCommonSetting", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Working Directory のローカライズされた文字列を検索します。
        /// </summary>
        public static string WorkingDirectory {
            get {
                return ResourceManager.GetString("WorkingDirectory", resourceCulture);
            }
        }
    }
}
