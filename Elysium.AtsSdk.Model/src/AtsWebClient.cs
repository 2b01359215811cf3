/*
 * Wraps a JSON-over-HTTP batch API: a caller logs in once, then registers job lots, file sets and
 * jobs, waits for a job to finish and downloads its results. Each call builds a request model,
 * serializes it to JSON with null members dropped, and sends it through one shared WebClient whose
 * cookie container keeps the server's cookies between calls. Login stores the returned token in a
 * field, and the token-aware helpers copy it into any request that has none, so Login must succeed
 * before the other calls carry a token. A failed result code becomes a plain Exception holding the
 * code and the first error message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace Elysium.AtsSdk.Model
{
    public class AtsWebClient
    {
        /// <summary>
        /// WebClient subclass that attaches one CookieContainer to every HTTP request it creates,
        /// so cookies the server sets on one call are sent back on later calls made by the same
        /// AtsWebClient instance.
        /// </summary>
        private class WebClientCookieSupport : WebClient
        {
            private readonly CookieContainer _cookieContainer = new CookieContainer();

            protected override WebRequest GetWebRequest(Uri address)
            {
                var r = base.GetWebRequest(address);
                // Only HttpWebRequest has a CookieContainer; requests for other URI schemes pass
                // through without cookies.
                if (r is HttpWebRequest)
                {
                    (r as HttpWebRequest).CookieContainer = _cookieContainer;
                }
                return r;
            }
        }

        private readonly string _baseUrl;
        private readonly WebClient _webClient;
        /// <summary>
        /// Set only by a successful Login and null until then; a failed Login leaves any earlier
        /// token in place.
        /// </summary>
        private string _authenticityToken;

        public AtsWebClient(string baseUrl)
        {
            _baseUrl = baseUrl;
            _webClient = new WebClientCookieSupport();
            _webClient.Headers.Add("X-SOLREVIO-TRANSSERVER-BATCH", "TRUE");
            _webClient.Headers.Add("User-Agent", "CSharpSample");
        }

        // 認証
        public bool Login(string loginName, string password)
        {
            var request = new LoginRequest { LoginName = loginName, Password = password };
            Uri uri = UriFor("login", "authenticate");
            // Uses Post rather than PostWithToken because LoginRequest does not derive from
            // RequestBase and has no token field.
            LoginResponse response = Post<LoginResponse>(uri, request);
            if (response.IsSucceeded)
            {
                _authenticityToken = response.AuthenticityToken;
            }
            return response.IsSucceeded;
        }

        /// <summary>
        /// 認証トークン無効化
        /// </summary>
        /// <returns></returns>
        public bool Logout()
        {
            var request = new LogoutRequest();
            Uri uri = UriFor("logout");

            LogoutResponse response = PostWithToken<LogoutResponse>(uri, request);

            return response.IsSucceeded;
        }

        /// <summary>
        /// ジョブロット登録
        /// </summary>
        /// <param name="jobLotTemplateId">ジョブロットテンプレートID</param>
        /// <param name="name">ジョブロット名(省略時は現在時刻)</param>
        /// <param name="jobLotPropertyList">ジョブロットプロパティリスト(任意)</param>
        /// <returns>登録したジョブロット</returns>
        /// <exception cref="Exception"></exception>
        public JobLot RegisterJobLot(int jobLotTemplateId, string name = null, List<JobLotProperty> jobLotPropertyList = null)
        {
            Uri uri = UriFor("batch", "job_lot_register");

            // ジョブロット名称が設定されていなかった場合は、現在時刻を名称とする
            if (name == null)
            {
                DateTime now = DateTime.Now;
                // The format follows the current culture's short date and long time patterns, and
                // two registrations within the same second get the same name.
                name = now.ToShortDateString() + "_" + now.ToLongTimeString();
            }

            var request = new JobLotRegisterRequest
            {
                JobLotTemplate = new JobLotTemplate { Id = jobLotTemplateId },
                JobLot = new JobLot { Name = name },
                JobLotProperties = jobLotPropertyList
            };
            // With NullValueHandling.Ignore, a null jobLotPropertyList is left out of the JSON
            // rather than sent as null.
            JobLotRegisterResponse response = PostWithToken<JobLotRegisterResponse>(uri, request);

            if (response.IsSucceeded)
            {
                return response.JobLot;
            }

            throw new Exception(CreateErrorMessage(response));
        }

        /// <summary>
        /// ファイルセット登録
        /// </summary>
        /// <param name="mimeType">文書の種類を示すMIMEタイプ</param>
        /// <param name="fileServerId">ファイルサーバID</param>
        /// <param name="fileServerDir">ファイルサーバ上の相対パス</param>
        /// <param name="fileNameList">入力ファイル名リスト(先頭のみ親アセンブリ)</param>
        /// <returns>登録したファイルセット</returns>
        /// <exception cref="Exception"></exception>
        public FileSet RegisterFileSet(string mimeType, int fileServerId, string fileServerDir, List<string> fileNameList)
        {
            Uri httpUri = UriFor("batch", "file_set_register");

            // モデルファイルリストを作成する
            var request = new FileSetRegisterRequest
            {
                MimeType = mimeType,
                InputFileSets = new List<FileSetRegisterRequest.FileSet>
                {
                    new FileSetRegisterRequest.FileSet
                    {
                        // Only one file set is sent, under temporary id 1, and only the first file
                        // set of the response is returned below.
                        TemporaryFileSetId = 1,
                        FileServerId = fileServerId,
                        FileServerDir = fileServerDir,
                        InputFiles = fileNameList.Select((fileName, i) => new JobEntryRequest.InputFile
                        {
                            InputFilePath = fileName,
                            IsTopAssy = i == 0
                        }).ToList()
                    }
                }
            };

            FileSetRegisterResponse response = PostWithToken<FileSetRegisterResponse>(httpUri, request);

            if (response.IsSucceeded)
            {
                return response.FileSets[0];
            }

            throw new Exception(CreateErrorMessage(response));
        }

        /// <summary>
        /// ジョブ登録
        /// </summary>
        /// <param name="jobLotId">ジョブロットID</param>
        /// <param name="scenarioId">シナリオID</param>
        /// <param name="fileServerId">ファイルサーバID</param>
        /// <param name="relativeDirectoryPath">ファイルサーバ上の相対パス</param>
        /// <param name="inputFiles">入力ファイル名リスト(先頭のみ親アセンブリ)</param>
        /// <param name="jobParameterSetList">任意パラメータのリスト</param>
        /// <param name="sourceJobId">複製元ジョブID</param>
        /// <returns>登録したジョブのリスト</returns>
        /// <exception cref="Exception"></exception>
        public List<Job> EntryJob(
            int jobLotId,
            int? scenarioId,
            int? fileServerId,
            string relativeDirectoryPath,
            List<string> inputFiles,
            List<JobParameterSet> jobParameterSetList = null,
            int? sourceJobId = null)
        {
            // Passes null fileSets, so only the file-server branch of EntryJobImpl can describe
            // the input.
            return EntryJobImpl(jobLotId, scenarioId, fileServerId, sourceJobId, relativeDirectoryPath, inputFiles, null, jobParameterSetList);
        }

        /// <summary>
        /// ジョブ登録
        /// </summary>
        /// <param name="jobLotId">ジョブロットID</param>
        /// <param name="scenarioId">シナリオID</param>
        /// <param name="fileSets">入力ファイルセットのリスト</param>
        /// <param name="jobParameterSetList">任意パラメータのリスト</param>
        /// <param name="sourceJobId">複製元ジョブID</param>
        /// <returns>登録したジョブのリスト</returns>
        /// <exception cref="Exception"></exception>
        public List<Job> EntryJob(
            int jobLotId,
            int? scenarioId,
            List<JobEntryRequest.FileSet> fileSets,
            List<JobParameterSet> jobParameterSetList = null,
            int? sourceJobId = null)
        {
            // Passes null fileServerId, which makes the fileServerId > 0 test false, so only the
            // file-set list describes the input.
            return EntryJobImpl(jobLotId, scenarioId, null, sourceJobId, null, null, fileSets, jobParameterSetList);
        }

        private List<Job> EntryJobImpl(
            int jobLotId,
            int? scenarioId,
            int? fileServerId,
            int? sourceJobId,
            string relativeDirectoryPath,
            List<string> inputFiles,
            List<JobEntryRequest.FileSet> fileSets = null,
            List<JobParameterSet> jobParameterSetList = null)
        {
            Uri uri = UriFor("batch", "job_entry");

            var request = new JobEntryRequest
            {
                JobLotId = jobLotId,
                ScenarioId = scenarioId,
                SrcJobId = sourceJobId,
            };

            if (fileSets != null)
            {
                // The given file sets become the single inner list of input_file_sets_list.
                request.InputFileSetsList = new List<List<JobEntryRequest.FileSet>>
                {
                    fileSets
                };
            }

            if (jobParameterSetList != null)
            {
                request.Components = jobParameterSetList;
            }

            // ファイルサーバ指定がある場合はRDの相対パスを指定する
            if (fileServerId > 0)
            {
                // Reached only for a positive id: a null fileServerId makes the lifted >
                // comparison false, as do 0 and negatives, and then the server id, directory and
                // input files stay null and are left out of the JSON.
                request.FileServerId = fileServerId;
                request.FileServerDir = relativeDirectoryPath;

                if (inputFiles != null)
                {
                    // Unlike RegisterFileSet, the top assembly is chosen by name: every entry
                    // equal to the first name gets IsTopAssy true, so [a, b, a] marks both a
                    // entries.
                    request.InputFiles = inputFiles.ConvertAll(fileName => new JobEntryRequest.InputFile
                    {
                        InputFilePath = fileName,
                        IsTopAssy = fileName == inputFiles[0]
                    });
                }
            }

            JobEntryResponse response = PostWithToken<JobEntryResponse>(uri, request);

            if (response.IsSucceeded)
            {
                return response.Jobs;
            }

            throw new Exception(CreateErrorMessage(response));
        }

        /// <summary>
        /// ジョブ結果ダウンロード
        /// </summary>
        /// <param name="jobId">ジョブID</param>
        /// <param name="relativeDirectoryPath">ファイルサーバ相対パス</param>
        /// <param name="fileDirKey">ファイルダウンロードディレクトリ名</param>
        /// <returns>ダウンロードしたファイル(ファイルサーバ相対パス含む)</returns>
        public string DownloadJobResult(int jobId, string relativeDirectoryPath, string fileDirKey = null)
        {
            Uri uri = UriFor("batch", "job_download");

            var request = new JobDownloadRequest
            {
                JobId = jobId,
                DownloadDirectory = relativeDirectoryPath,
                DownloadJobOutput = true,           // ジョブの代表出力ファイルはダウンロードします
                DownloadComponentOutput = true,     // アセンブリパックの場合、各部品の代表出力ファイルもダウンロードします
            };

            JobDownloadResponse response = PostWithToken<JobDownloadResponse>(uri, request);

            if (response.IsSucceeded)
            {
                // With fileDirKey null, this first entry is the one whose path is returned.
                JobDownloadResponse.FileInfo downloadFileInfo = response.TopFileInfoList[0];

                if (fileDirKey != null)
                {
                    foreach (JobDownloadResponse.FileInfo fileInfo in response.TopFileInfoList)
                    {
                        // Compares the second '/'-separated segment of Path, so 'x/key/y' gives
                        // 'key'; the loop does not stop at a match, so the last matching entry
                        // wins, and with no match the first entry stays.
                        if (fileInfo.Path.Split('/')[1] == fileDirKey)
                        {
                            downloadFileInfo = fileInfo;
                        }
                    }
                }

                // Joins the caller's relative directory, the entry's path and its top file name
                // using the platform's directory separator.
                return Path.Combine(relativeDirectoryPath, downloadFileInfo.Path, downloadFileInfo.TopFile);
            }

            // エラーメッセージ格納
            throw new Exception(CreateErrorMessage(response));
        }

        /// <summary>
        /// ジョブ結果ダウンロード(ダイレクト)
        /// </summary>
        /// <param name="jobId">ジョブID</param>
        /// <param name="downloadPath">ダウンロード先ファイルパス</param>
        /// <param name="downloadChildJobOutput">バッチ子ジョブ出力をダウンロードするか</param>
        /// <param name="downloadChildJobLog">バッチ子ジョブログをダウンロードするか</param>
        public void DownloadJobResultDirect(int jobId, string downloadPath, bool downloadChildJobOutput = true, bool downloadChildJobLog = true)
        {
            Uri uri = UriFor("batch", "job_download_direct");

            // Only the child-job flags are set here; DownloadJobOutput and DownloadComponentOutput
            // are plain bools, so they are sent as false rather than omitted.
            var request = new JobDownloadRequest
            {
                JobId = jobId,
                DownloadChildJobOutput = downloadChildJobOutput,
                DownloadChildJobLog = downloadChildJobLog
            };

            // Returns the raw response bytes with no JSON parsing and no result-code check.
            byte[] result = GetWithToken(uri, request);

            // zipファイルを書き込む
            File.WriteAllBytes(downloadPath, result);
        }

        /// <summary>
        /// ジョブが終了するまで待機
        /// </summary>
        /// <param name="jobId">ジョブID</param>
        /// <returns>ジョブステータス</returns>
        public JobStateResponse.JobStatus WaitUntilJobEnd(int jobId)
        {
            Uri uri = UriFor("batch", "job_state");

            var request = new JobStateRequest
            {
                JobId = jobId
            };

            // Resends the same request once a second and returns only when the entry whose Id
            // equals jobId reports IsFinished, whether it succeeded or not, so the caller checks
            // IsSucceeded on the result; other entries are ignored.
            while (true)
            {
                var response = PostWithToken<JobStateResponse>(uri, request);
                foreach (var jobStatus in response.JobStatuses)
                {
                    if (jobStatus.Id == jobId && jobStatus.IsFinished)
                    {
                        return jobStatus;
                    }
                }
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Builds the exception text: the bare result code, or 'code:message' using only the first
        /// error when the Errors list is non-empty.
        /// </summary>
        private string CreateErrorMessage(ResponseBase response)
        {
            string message = response.ResultCode;

            if (response.Errors != null && response.Errors.Any())
            {
                message = string.Format("{0}:{1}", response.ResultCode, response.Errors[0].Message);
            }

            return message;
        }

        private byte[] GetWithToken(Uri uri, RequestBase request)
        {
            // A token already set on the request is kept; only a null or empty one is filled from
            // the stored login token.
            if (string.IsNullOrEmpty(request.AuthenticityToken))
            {
                request.AuthenticityToken = _authenticityToken;
            }

            var jsonString = JsonConvert.SerializeObject(request, Formatting.Indented, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            });

            byte[] body = Encoding.UTF8.GetBytes(jsonString);
            _webClient.Headers[HttpRequestHeader.ContentType] = "application/json";
            _webClient.Headers[HttpRequestHeader.UserAgent] = "CSharpSample";

            // UploadData sends the body with POST by default and returns the response bytes
            // without deserializing them.
            return _webClient.UploadData(uri, body);
        }

        /// <summary>
        /// Same token rule as GetWithToken, then hands off to Post for serialization and parsing.
        /// </summary>
        private T PostWithToken<T>(Uri uri, RequestBase request)
        {
            if (string.IsNullOrEmpty(request.AuthenticityToken))
            {
                request.AuthenticityToken = _authenticityToken;
            }
            return Post<T>(uri, request);
        }

        private T Post<T>(Uri uri, object request)
        {
            // Null members are left out of the JSON, so optional fields the caller did not set
            // never reach the server, while non-nullable ints and bools are always sent.
            var jsonString = JsonConvert.SerializeObject(request, Formatting.Indented, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            });

            byte[] body = Encoding.UTF8.GetBytes(jsonString);
            _webClient.Headers[HttpRequestHeader.ContentType] = "application/json";
            // UploadData uses POST and throws WebException on an HTTP error status, so only
            // responses that arrive successfully reach the JSON parse and the callers' IsSucceeded
            // checks.
            byte[] resByte = _webClient.UploadData(uri, body);

            // Response bytes are decoded as UTF-8 and mapped onto T by its JsonProperty names.
            return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(resByte));
        }

        /// <summary>
        /// Joins with '/' and no escaping: base B, controller 'batch' and action 'job_state' give
        /// 'B/batch/job_state'; a base ending in '/' would produce a double slash.
        /// </summary>
        private Uri UriFor(string controller, string action = null)
        {
            if (action != null)
            {
                return new Uri(string.Format("{0}/{1}/{2}", _baseUrl, controller, action));
            }
            return new Uri(string.Format("{0}/{1}", _baseUrl, controller));
        }
    }
}
