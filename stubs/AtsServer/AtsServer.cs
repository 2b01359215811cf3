// Stand-in for the ATS translation server's batch web API, as Elysium.AtsSdk.Model/src/AtsWebClient.cs calls it.
// It keeps job lots, file sets and jobs in memory, reads the input files
// from the folders given as its file servers, and makes for each finished job a result derived
// from its input file. It does no CAD translation.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AtsStandIn
{
    /// <summary>
    /// HTTP server on 127.0.0.1. Every call is a POST of JSON carrying the batch header; after
    /// login the authenticity token in the body and the session cookie must belong together.
    /// </summary>
    public class AtsServer : IDisposable
    {
        private const string SessionCookieName = "_ats_session";

        /// <summary>
        /// An application error: answered with HTTP 200, its code and message.
        /// </summary>
        private class AtsException : Exception
        {
            public string Code { get; }

            public AtsException(string code, string message) : base(message)
            {
                Code = code;
            }
        }

        private class InputFile
        {
            public int FileServerId;
            public string Directory;
            public string Path;
            public bool TopAssy;
        }

        private class StoredFileSet
        {
            public int Id;
            public string EmbeddedCode;
            public List<InputFile> InputFiles;
        }

        private class StoredJob
        {
            public int Id;
            public string UniqueAlias;
            public int ScenarioId;
            public DateTime CreatedAt;
            public volatile int Status = 1;
            public List<InputFile> InputFiles;
            public string TopFileName;
            public byte[] Output;
            public string Log;
        }

        private readonly HttpListener _listener = new HttpListener();
        private readonly IDictionary<int, string> _fileServers;
        private readonly object _lock = new object();
        private readonly Dictionary<string, string> _sessions = new Dictionary<string, string>();
        private readonly Dictionary<int, JObject> _jobLots = new Dictionary<int, JObject>();
        private readonly Dictionary<int, StoredFileSet> _fileSets = new Dictionary<int, StoredFileSet>();
        private readonly Dictionary<int, StoredJob> _jobs = new Dictionary<int, StoredJob>();

        /// <summary>
        /// Base URL without a trailing slash, as AtsWebClient wants it.
        /// </summary>
        public string Url { get; }

        /// <param name="port">0 chooses a free port</param>
        /// <param name="fileServers">file server id to the folder it stands for</param>
        public AtsServer(int port, IDictionary<int, string> fileServers)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            _fileServers = fileServers;
            Url = "http://127.0.0.1:" + port;
            _listener.Prefixes.Add(Url + "/");
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(() =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = _listener.GetContext();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    Task.Run(() => Handle(context));
                }
            });
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            try
            {
                if (request.HttpMethod != "POST" || request.Headers["X-SOLREVIO-TRANSSERVER-BATCH"] != "TRUE")
                {
                    response.StatusCode = 403;
                    return;
                }
                JObject body;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                {
                    body = JObject.Parse(reader.ReadToEnd());
                }
                byte[] reply;
                string contentType = "application/json";
                try
                {
                    string path = request.Url.AbsolutePath;
                    if (path == "/login/authenticate")
                    {
                        reply = Json(Login(body, response));
                    }
                    else
                    {
                        string sessionId = CheckSession(body, request);
                        switch (path)
                        {
                            case "/logout":
                                lock (_lock) _sessions.Remove(sessionId);
                                reply = Json(new JObject());
                                break;
                            case "/batch/job_lot_register": reply = Json(RegisterJobLot(body)); break;
                            case "/batch/file_set_register": reply = Json(RegisterFileSets(body)); break;
                            case "/batch/job_entry": reply = Json(EntryJobs(body)); break;
                            case "/batch/job_state": reply = Json(JobState(body)); break;
                            case "/batch/job_download": reply = Json(Download(body)); break;
                            case "/batch/job_download_direct":
                                reply = SucceededJob(body).Output;
                                contentType = "application/zip";
                                break;
                            default:
                                response.StatusCode = 404;
                                return;
                        }
                    }
                }
                catch (AtsException e)
                {
                    reply = Encoding.UTF8.GetBytes(new JObject
                    {
                        ["result_code"] = e.Code,
                        ["errors"] = new JArray(new JObject { ["message"] = e.Message })
                    }.ToString(Formatting.None));
                }
                response.ContentType = contentType;
                response.OutputStream.Write(reply, 0, reply.Length);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                response.StatusCode = 500;
            }
            finally
            {
                response.Close();
            }
        }

        private static byte[] Json(JObject reply)
        {
            reply["result_code"] = "0000";
            return Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
        }

        private JObject Login(JObject body, HttpListenerResponse response)
        {
            // The sign-in is not rebuilt: any non-empty name and password are accepted.
            if (string.IsNullOrEmpty((string)body["login_name"]) || string.IsNullOrEmpty((string)body["password"]))
            {
                throw new AtsException("1001", "login failed");
            }
            string sessionId = Guid.NewGuid().ToString("N");
            string token = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
            lock (_lock) _sessions[sessionId] = token;
            response.Headers.Add("Set-Cookie", SessionCookieName + "=" + sessionId + "; path=/");
            return new JObject { ["authenticity_token"] = token };
        }

        private string CheckSession(JObject body, HttpListenerRequest request)
        {
            string cookies = request.Headers["Cookie"] ?? "";
            string sessionId = cookies.Split(';').Select(c => c.Trim())
                .Where(c => c.StartsWith(SessionCookieName + "=")).Select(c => c.Substring(SessionCookieName.Length + 1)).FirstOrDefault();
            lock (_lock)
            {
                if (sessionId == null || !_sessions.TryGetValue(sessionId, out string token) || token != (string)body["authenticity_token"])
                {
                    throw new AtsException("1002", "invalid authenticity token");
                }
            }
            return sessionId;
        }

        private JObject RegisterJobLot(JObject body)
        {
            if (body["job_lot_template"]?["id"] == null)
            {
                throw new AtsException("2001", "job_lot_template is required");
            }
            lock (_lock)
            {
                int id = _jobLots.Count + 1;
                var jobLot = new JObject
                {
                    ["id"] = id,
                    ["unique_alias"] = string.Format("L{0:D6}", id),
                    ["name"] = (string)body["job_lot"]?["name"],
                };
                _jobLots[id] = jobLot;
                return new JObject { ["job_lot"] = jobLot };
            }
        }

        private JObject RegisterFileSets(JObject body)
        {
            var fileSets = new JArray();
            foreach (JObject set in (JArray)body["input_file_sets"] ?? new JArray())
            {
                int fileServerId = (int)set["file_server_id"];
                string directory = (string)set["file_server_dir"];
                var inputFiles = ((JArray)set["input_files"] ?? new JArray()).Select(f => ToInputFile(f, fileServerId, directory)).ToList();
                lock (_lock)
                {
                    var fileSet = new StoredFileSet
                    {
                        Id = _fileSets.Count + 1,
                        EmbeddedCode = Guid.NewGuid().ToString("N").Substring(0, 12),
                        InputFiles = inputFiles
                    };
                    _fileSets[fileSet.Id] = fileSet;
                    fileSets.Add(new JObject
                    {
                        ["temporary_file_set_id"] = set["temporary_file_set_id"],
                        ["id"] = fileSet.Id,
                        ["embedded_code"] = fileSet.EmbeddedCode
                    });
                }
            }
            return new JObject { ["file_sets"] = fileSets };
        }

        private InputFile ToInputFile(JToken file, int fileServerId, string directory)
        {
            if (!_fileServers.ContainsKey(fileServerId))
            {
                throw new AtsException("2002", "unknown file server " + fileServerId);
            }
            return new InputFile
            {
                FileServerId = fileServerId,
                Directory = directory ?? "",
                Path = (string)file["input_file_path"],
                TopAssy = (bool?)file["top_assy"] ?? false
            };
        }

        /// <summary>
        /// One job for the file-server inputs and one per entry of input_file_sets_list.
        /// </summary>
        private JObject EntryJobs(JObject body)
        {
            int jobLotId = (int)body["job_lot_id"];
            lock (_lock)
            {
                if (!_jobLots.ContainsKey(jobLotId))
                {
                    throw new AtsException("2003", "unknown job lot " + jobLotId);
                }
            }
            var inputLists = new List<List<InputFile>>();
            if (body["file_server_id"] != null && body["input_files"] != null)
            {
                inputLists.Add(body["input_files"].Select(f => ToInputFile(f, (int)body["file_server_id"], (string)body["file_server_dir"])).ToList());
            }
            foreach (JArray fileSetList in (JArray)body["input_file_sets_list"] ?? new JArray())
            {
                var inputFiles = new List<InputFile>();
                foreach (JToken reference in fileSetList)
                {
                    StoredFileSet fileSet;
                    lock (_lock) _fileSets.TryGetValue((int)reference["file_set_id"], out fileSet);
                    string embeddedCode = (string)reference["embedded_code"];
                    if (fileSet == null || (embeddedCode != null && embeddedCode != fileSet.EmbeddedCode))
                    {
                        throw new AtsException("2004", "unknown file set " + reference["file_set_id"]);
                    }
                    inputFiles.AddRange(fileSet.InputFiles);
                }
                inputLists.Add(inputFiles);
            }
            if (inputLists.Count == 0 || inputLists.Any(l => l.Count == 0))
            {
                throw new AtsException("2005", "no input files");
            }
            var jobs = new JArray();
            foreach (var inputFiles in inputLists)
            {
                StoredJob job;
                lock (_lock)
                {
                    job = new StoredJob
                    {
                        Id = _jobs.Count + 1,
                        ScenarioId = (int?)body["scenario_id"] ?? 0,
                        CreatedAt = DateTime.Now,
                        InputFiles = inputFiles,
                    };
                    job.UniqueAlias = string.Format("J{0:D6}", job.Id);
                    _jobs[job.Id] = job;
                }
                jobs.Add(new JObject { ["id"] = job.Id, ["unique_alias"] = job.UniqueAlias });
                Task.Run(() => Run(job));
            }
            return new JObject { ["jobs"] = jobs };
        }

        /// <summary>
        /// The scenario: a text made from the top input file (scenario id, each input's size and
        /// SHA-256, then the top file's content). A missing or empty input fails the job (status 4).
        /// </summary>
        private void Run(StoredJob job)
        {
            job.Status = 2;
            var log = new StringBuilder();
            try
            {
                InputFile top = job.InputFiles.FirstOrDefault(f => f.TopAssy) ?? job.InputFiles[0];
                var text = new StringBuilder();
                text.AppendLine("scenario_id: " + job.ScenarioId);
                foreach (var inputFile in job.InputFiles)
                {
                    string path = Path.Combine(_fileServers[inputFile.FileServerId], inputFile.Directory, inputFile.Path);
                    if (!File.Exists(path) || new FileInfo(path).Length == 0)
                    {
                        throw new InvalidDataException("missing or empty input file: " + inputFile.Path);
                    }
                    using (var sha = SHA256.Create())
                    {
                        string hash = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path))).Replace("-", "");
                        text.AppendLine(string.Format("input: {0} {1} {2}", inputFile.Path, new FileInfo(path).Length, hash));
                    }
                }
                text.AppendLine();
                text.Append(File.ReadAllText(Path.Combine(_fileServers[top.FileServerId], top.Directory, top.Path)));
                job.TopFileName = Path.GetFileNameWithoutExtension(top.Path) + "_result.txt";
                using (var stream = new MemoryStream())
                {
                    using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
                    using (var writer = new StreamWriter(archive.CreateEntry(job.TopFileName).Open(), new UTF8Encoding(false)))
                    {
                        writer.Write(text.ToString());
                    }
                    job.Output = stream.ToArray();
                }
                log.AppendLine("finished: " + job.TopFileName);
                job.Log = log.ToString();
                job.Status = 3;
            }
            catch (Exception e)
            {
                log.AppendLine("failed: " + e.Message);
                job.Log = log.ToString();
                job.Status = 4;
            }
        }

        private StoredJob FindJob(JObject body)
        {
            int jobId = (int)body["job_id"];
            lock (_lock)
            {
                if (_jobs.TryGetValue(jobId, out StoredJob job))
                {
                    return job;
                }
            }
            throw new AtsException("2006", "unknown job " + jobId);
        }

        private StoredJob SucceededJob(JObject body)
        {
            StoredJob job = FindJob(body);
            if (job.Status != 3)
            {
                throw new AtsException("2007", "job " + job.Id + " has no result: " + job.Log);
            }
            return job;
        }

        private JObject JobState(JObject body)
        {
            StoredJob job = FindJob(body);
            InputFile top = job.InputFiles.FirstOrDefault(f => f.TopAssy) ?? job.InputFiles[0];
            return new JObject
            {
                ["jobs"] = new JArray(new JObject
                {
                    ["id"] = job.Id,
                    ["status"] = job.Status,
                    ["created_at"] = job.CreatedAt.ToString("yyyy-MM-ddTHH:mm:ss"),
                    ["input_filename"] = top.Path
                })
            };
        }

        /// <summary>
        /// Unpacks the result into download_dir/out/&lt;job alias&gt; on the file server of the job's
        /// top input, and names it in top_file_info_list.
        /// </summary>
        private JObject Download(JObject body)
        {
            StoredJob job = SucceededJob(body);
            InputFile top = job.InputFiles.FirstOrDefault(f => f.TopAssy) ?? job.InputFiles[0];
            string relativePath = "out/" + job.UniqueAlias;
            string directory = Path.Combine(_fileServers[top.FileServerId], (string)body["download_dir"] ?? "", "out", job.UniqueAlias);
            Directory.CreateDirectory(directory);
            using (var archive = new ZipArchive(new MemoryStream(job.Output), ZipArchiveMode.Read))
            {
                foreach (var entry in archive.Entries)
                {
                    using (var source = entry.Open())
                    using (var target = File.Create(Path.Combine(directory, entry.Name)))
                    {
                        source.CopyTo(target);
                    }
                }
            }
            return new JObject
            {
                ["top_file_info_list"] = new JArray(new JObject { ["path"] = relativePath, ["top_file"] = job.TopFileName })
            };
        }
    }
}
