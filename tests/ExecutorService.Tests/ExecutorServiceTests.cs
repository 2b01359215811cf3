using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Solrevio.Model.ExecutorService;
using Xunit;

namespace ExecutorService.Tests
{
    // One class: the tests share ExecutorServiceFactory.Instance, so they run one after another.
    public class ExecutorServiceTests
    {
        // JobScheduler.exe's folder, where the build puts run_executor_service.bat.
        static readonly string BinDir = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "bin", "Debug"));

        static readonly string ProcessMissing = new ResourceManager("Solrevio.Model.Properties.Resource", typeof(ExecutorServiceFactory).Assembly)
            .GetString("MessageRubyProcessDoesNotExist");

        static string NewDir()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        }

        // Starts the service as App.xaml.cs does and waits until it serves its pipe (its run log says so).
        static IExecutorService Start(string serviceName, string binDir, string logDir)
        {
            ExecutorServiceFactory.Instance.Initialize(serviceName, binDir, logDir, NewDir(), NewDir(), 5, 5);
            return ExecutorServiceFactory.Instance.ExecutorService;
        }

        static bool WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 300; i++)
            {
                if (condition()) return true;
                Thread.Sleep(100);
            }
            return false;
        }

        static bool Serving(string logDir, string serviceName)
        {
            string dir = Path.Combine(logDir, "ExecutorService");
            return Directory.GetFiles(dir, "*_run.log").Any(f => ReadShared(f).Contains("Serving pipe " + serviceName));
        }

        static string ReadShared(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                return new StreamReader(stream).ReadToEnd();
            }
        }

        // The proxy's own view of its process (ExecutorServiceProxy.IsProcessAlive).
        static bool Alive(IExecutorService service)
        {
            return (bool)service.GetType().GetProperty("IsProcessAlive", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(service);
        }

        // Sends a request as NamedPipeConnector does (no terminator, the pipe left open) without its
        // Windows-only pipe check and drain; a synchronous one reads the reply up to the server's close.
        static string Send(string serviceName, string request, bool sync = true)
        {
            using (var pipe = new NamedPipeClientStream(".", serviceName, PipeDirection.InOut))
            {
                pipe.Connect(10000);
                byte[] bytes = new UTF8Encoding(false).GetBytes(request);
                pipe.Write(bytes, 0, bytes.Length);
                pipe.Flush();
                if (!sync) return null;
                var reply = Task.Run(() => new StreamReader(pipe).ReadToEnd());
                Assert.True(reply.Wait(10000), "the service did not answer: it has not read the whole request");
                return reply.Result;
            }
        }

        [Fact]
        public void StartsTheServiceFromBinDirAndTerminateEndsIt()
        {
            string serviceName = "ely_e3ds_execlib_" + Guid.NewGuid().ToString("N");
            string logDir = NewDir();
            var service = Start(serviceName, BinDir, logDir);

            Assert.True(WaitFor(() => Serving(logDir, serviceName)), "the service did not start from binDir");
            Assert.True(Alive(service));

            // Under Mono the client's pipe check fails, so the proxy ends the process by Kill.
            service.Terminate();
            Assert.True(WaitFor(() => !Alive(service)), "Terminate did not end the service");
            Assert.False(service.Convert("touch", Path.Combine(logDir, "x"), out string message));
            Assert.Equal("", message);
        }

        [Fact]
        public void MissingStartupFileMeansNoProcess()
        {
            var service = Start("ely_e3ds_execlib_" + Guid.NewGuid().ToString("N"), NewDir(), NewDir());

            Assert.False(service.Convert("touch", "input", out string message));
            Assert.Equal(ProcessMissing, message);
            Assert.True(service.Terminate());
        }

        [Fact]
        public void ConvertRequestIsReadWholeAndTerminateRequestEndsTheService()
        {
            string serviceName = "ely_e3ds_execlib_" + Guid.NewGuid().ToString("N");
            string logDir = NewDir();
            var service = Start(serviceName, BinDir, logDir);
            try
            {
                Assert.True(WaitFor(() => Serving(logDir, serviceName)));
                string input = Path.Combine(logDir, "input file.txt");

                // The service answers while the request's pipe is still open, so it saw where the request ends.
                Assert.Equal("Succeeded", Send(serviceName, ExecutorServiceRequest.ConvertRequest("touch", input)));
                Assert.True(File.Exists(input));

                Send(serviceName, ExecutorServiceRequest.TerminateRequest(), sync: false);
                Assert.True(WaitFor(() => !Alive(service)), "the terminate request did not end the service");
            }
            finally
            {
                service.Terminate();
            }
        }
    }
}
