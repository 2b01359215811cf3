/*
 * Works out where VPS conversion settings live for the two supported CAD ids, and runs the
 * creo2vpsPre helper between them. A default ini is configured through DrarezaVpsOption, a user
 * copy is looked up in application data with a public-documents fallback, and prm and ini working
 * copies sit in the temporary directory. ApplyCreo2VpsTempPrmToDrarezaVpsIni converts the temp prm
 * to ini, copies the result into the job work directory, can save it as the user's settings, and
 * then deletes the temp files. Every path helper returns "" when no Preference was given.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;

namespace Elysium.SolrevioLite.Model.Vps
{
    public class DrarezaVpsUtil
    {
        private readonly ILog _logger;
        private readonly Preference _preference;

        /// <summary>
        /// The logger is taken under the Preference type's name, so entries from this class are
        /// logged under that name.
        /// </summary>
        public DrarezaVpsUtil(Preference preference)
        {
            _preference = preference;
            _logger = LogManager.GetLogger(typeof(Preference));
        }

        // ツールへの変換設定(ファイルパス)を取得する
        private string GetIniFilePath(string cadId)
        {
            // Only "104" and "112" are recognized. Any other id is logged as an error and gives
            // "", which the callers below then join into a directory path instead of a file path.
            if (_preference == null)
            {
                return "";
            }

            // DrarezaVpsOption.jsonから情報を取得する
            switch (cadId)
            {
                case "104":
                    // Creo2
                    return _preference.ApplicationConfiguration.DrarezaVpsOption.Creo2vpsDefaultIniPath;

                case "112":
                    // CreoED2
                    return _preference.ApplicationConfiguration.DrarezaVpsOption.CreoED2vpsDefaultIniPath;

                default:
                    _logger.Error($"Unsupported CadId {cadId}");
                    return "";
            }
        }

        // ツールへの変換設定(デフォルトへのファイルパス)を取得する
        public string Creo2VpsDefaultIniPath(string cadId)
        {
            if (_preference == null)
            {
                return "";
            }
            // A relative configured path resolves under the module directory, so
            // Mold2\vpsDefault.ini becomes the module directory plus Mold2\vpsDefault.ini. An
            // absolute path comes back unchanged, because Path.Combine drops the first part when
            // the second is rooted.
            return Path.Combine(_preference.SolrevioModuleDirectory, GetIniFilePath(cadId));
        }

        // ツールへの変換設定(最終変更パス)を取得する
        public string Creo2VpsIniPath(string cadId)
        {
            if (_preference == null)
            {
                return "";
            }
            // ファイル名を取得する
            string iniFilePath = GetIniFilePath(cadId);
            // Only the file name of the configured default is used; the user copy lives under
            // SettingsDirectoryRelativePath, which is treated as "" when null.
            string fileName = Path.GetFileName(iniFilePath);

            // The fallback to public documents below is returned without checking that the file
            // exists there.
            string path = Path.GetFullPath(_preference.GetPathInProductApplicationData(_preference.ApplicationConfiguration.DrarezaVpsOption.SettingsDirectoryRelativePath ?? "", fileName));

            // ユーザーディレクトリ配下にファイルが存在するかチェック
            if (File.Exists(path))
            {
                return path;
            }

            // パブリックドキュメント配下のパスへのパスを返す
            return Path.GetFullPath(_preference.GetPathInProductPublicDocument(_preference.ApplicationConfiguration.DrarezaVpsOption.SettingsDirectoryRelativePath ?? "", fileName));

        }

        // ツールへの変換設定(一時的に作成するファイルパス)を取得する
        public string Creo2VpsIniTempPath(string cadId)
        {
            if (_preference == null)
            {
                return "";
            }
            // ファイル名を取得する
            string iniFilePath = GetIniFilePath(cadId);
            string fileName = Path.GetFileName(iniFilePath);
            // The temporary copy has the same file name as the configured default, so the two ids
            // have separate temp files only if their configured file names differ.
            return Path.Combine(_preference.GetTemporaryDirectory(), fileName);
        }

        // ツールへ渡す迷彩データ(一時的に作成するファイルパス)を取得する
        public string Creo2VpsPrmTempPath(string cadId)
        {
            if (_preference == null)
            {
                return "";
            }
            // vpsDefault.ini in the temp directory becomes vpsDefault.prm in the same place.
            return Path.ChangeExtension(Creo2VpsIniTempPath(cadId), ".prm");
        }

        // creo2vpsPreの実行ログ(一時的に作成するファイルパス)(ini→prm変換時)を取得する
        public string Creo2VpsPreLogIniToPrmPath
        {
            get
            {
                if (_preference == null)
                {
                    return "";
                }
                return Path.Combine(_preference.GetTemporaryDirectory(), "creo2vpsPre_ini2prm.log");
            }
        }

        // creo2vpsPreの実行ログ(一時的に作成するファイルパス)(prm→ini変換時)を取得する
        public string Creo2VpsPreLogPrmToIniPath
        {
            get
            {
                if (_preference == null)
                {
                    return "";
                }
                return Path.Combine(_preference.GetTemporaryDirectory(), "creo2vpsPre_prm2ini.log");
            }
        }

        // 一時的に作成したファイルを削除する
        public void RemoveTempFiles()
        {
            // Lists the logs and temp files for both supported ids no matter which one was used,
            // so it can be called after any conversion.
            List<string> tmpFileList = new List<string>
            {
                // creo2vpsPreの実行ログ
                Creo2VpsPreLogIniToPrmPath,
                Creo2VpsPreLogPrmToIniPath,
                // ツールへの変換設定
                Creo2VpsPrmTempPath("104"),
                Creo2VpsIniTempPath("104"),
                Creo2VpsPrmTempPath("112"),
                Creo2VpsIniTempPath("112"),
            };
            tmpFileList.ForEach(item => RemoveTempFilesImpl(item));
        }

        // 一時的に作成したファイルを削除する(RemoveTempFilesの実装用関数)
        private void RemoveTempFilesImpl(string path)
        {
            // Missing files are skipped. A failed deletion is only logged as a warning, so the
            // remaining files are still tried.
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception ex)
            {
                _logger.Warn($"Falied to remove temp file {path}");
                _logger.Warn(ex.Message);
            }
        }

        // ファイルのコピー
        public bool CopyCreo2VpsFile(string from, string to, bool copyOnlyIfNoExist)
        {
            try
            {
                // When copyOnlyIfNoExist is true and the target already exists, nothing is copied
                // and true is still returned; otherwise the target is overwritten.
                if (!copyOnlyIfNoExist || !File.Exists(to))
                    File.Copy(from, to, true);
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to copy {from} to {to}.");
                _logger.Error($"{ex.Message}.");
                return false;
            }
            return true;
        }

        // 変換処理の前処理実施
        public bool ApplyCreo2VpsTempPrmToDrarezaVpsIni(string jobWorkDir, string cadId)
        {
            // Stays 0 when there is no temp prm, so the existing temp ini is then used as it is.
            int exitCode = 0;
            try
            {
                // ジョブワークディレクトリの存在チェックと生成
                if (!Directory.Exists(jobWorkDir))
                    Directory.CreateDirectory(jobWorkDir);

                // 一時的に作成したprmファイルをini化する
                if (File.Exists(Creo2VpsPrmTempPath(cadId)))
                {
                    // prmをiniに変換する
                    exitCode = RunCreo2VpsPre(Creo2VpsPrmTempPath(cadId), Creo2VpsIniTempPath(cadId), Creo2VpsPreLogPrmToIniPath);
                    // A negative code skips the apply step and shows a dialog; a positive code
                    // such as 99 is only a warning, and the result is still applied.
                    if (exitCode != 0)
                    {
                        // 異常エラー時はメッセージを出して処理を止める
                        string message = string.Format(Properties.Resources.Creo2VpsPreExeFailed, exitCode);

                        if (exitCode < 0)
                        {
                            _logger.Error(message);
                            MessageBox.Show(message);
                        }
                        else
                        {
                            _logger.Warn(message);
                        }
                    }
                }

                // 正常/警告時はini化した結果を迷彩処理に適用する
                if (exitCode >= 0)
                {
                    // ini化されたファイルを一時フォルダからジョブワークフォルダへ移動
                    File.Copy(Creo2VpsIniTempPath(cadId), Path.Combine(jobWorkDir, Path.GetFileName(Creo2VpsIniPath(cadId))));

                    // 前回値保存する場合は、一時フォルダに作成したinipath(変換処理前の内容)を迷彩ini(※)として保存する
                    // (※)VPS迷彩のパラメータ設定画面に表示するデータ
                    if (_preference.SavePreviousTranslationOption)
                        CopyCreo2VpsFile(Creo2VpsIniTempPath(cadId), Creo2VpsIniPath(cadId), false);
                }

                // 一時的に作成したファイルを削除する
                RemoveTempFiles();
            }
            catch (Exception ex)
            {
                // Any exception ends up here, including a missing temp ini or a destination that
                // already exists, because the copy into the job directory does not overwrite.
                // RemoveTempFiles is then skipped and the temp files remain.
                _logger.Error("Failed to apply parameter file to drareza vps ini");
                _logger.Error(ex.Message);
                return false;
            }
            // Reflects the helper's exit code. An exception, such as a failed copy, is logged and
            // returns false above.
            return (exitCode >= 0);
        }


        // creo2vpsPreの実行ファイルパス
        public string Creo2VpsPreExepath
        {
            get
            {
                if (_preference == null)
                {
                    return "";
                }
                // A relative configured path resolves under the module directory, as with the ini
                // defaults.
                return Path.Combine(_preference.SolrevioModuleDirectory, _preference.ApplicationConfiguration.DrarezaVpsOption.Creo2vpsPreExePath);
            }
        }

        /// <summary>
        /// creo2vpsEditの実行ファイルパス
        /// </summary>
        public string Creo2VpsEditExepath
        {
            get
            {
                if (_preference == null)
                {
                    return "";
                }
                return Path.Combine(_preference.SolrevioModuleDirectory, _preference.ApplicationConfiguration.DrarezaVpsOption.Creo2vpsEditExePath);
            }
        }

        /// <summary>
        /// creo2vpsAfterの実行ファイルパス
        /// </summary>
        public string Creo2VpsAfterExepath
        {
            get
            {
                if (_preference == null)
                {
                    return "";
                }
                return Path.Combine(_preference.SolrevioModuleDirectory, _preference.ApplicationConfiguration.DrarezaVpsOption.Creo2vpsAfterExePath);
            }
        }

        // 指定されたパスのファイルが存在するかをチェック
        private bool CheckFileExistence(string path)
        {
            if (!File.Exists(path))
            {
                // Only logs the missing path; the caller decides what a false result means.
                _logger.Error(string.Format("File does not exist. ({0})", path));
                return false;
            }
            return true;
        }

        // creo2vpsPre.exeの実行
        // 戻り値：errorcode（-1:異常終了、99:警告あり正常終了、0:正常終了）
        public int RunCreo2VpsPre(string inputPath, string outputPath, string logfilePath)
        {
            // The caller picks the conversion direction through which file, prm or ini, it passes
            // as input; every path is quoted so spaces survive.
            string args = string.Format("-i \"{0}\" -o \"{1}\" -L \"{2}\"", inputPath, outputPath, logfilePath);
            return RunExeCommon(Creo2VpsPreExepath, args);
        }


        /// <summary>
        /// Waits until the tool exits and returns its exit code. -1 is returned without starting
        /// anything when the existence check fails.
        /// </summary>
        private int RunExeCommon(string exePath, string arguments)
        {
            // 実行ファイルの存在チェック
            if (!CheckFileExistence(Creo2VpsPreExepath))
            {
                return -1;
            }

            // プロセス生成
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = exePath,
                Arguments = arguments,
                CreateNoWindow = true,
                UseShellExecute = false
            };

            using (var p = System.Diagnostics.Process.Start(psi))
            {
                if (p != null)
                    p.WaitForExit();

                return p.ExitCode;
            }
        }
    }
}
