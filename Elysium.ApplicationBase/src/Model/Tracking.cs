using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace Elysium.ApplicationBase.Model
{
    /// <summary>
    /// 一つの処理(ジョブ、コマンド)の記録。Factory が tracking フォルダーに処理ごとのログファイルを作る。
    /// Each write opens and closes the file, so a Tracking kept by a queued job still writes after
    /// its using block has disposed it.
    /// </summary>
    public class Tracking : IDisposable
    {
        /// <summary>
        /// Creates one log file per Create call under the directory given to it.
        /// </summary>
        public class Factory
        {
            private readonly string _directory;
            private int _sequence;

            public Factory(string directory)
            {
                _directory = directory;
            }

            public Tracking Create(string name)
            {
                Directory.CreateDirectory(_directory);
                int sequence = Interlocked.Increment(ref _sequence);
                // 時刻、プロセスID、連番で、同じ名前の処理もファイルが分かれる
                string fileName = string.Format("{0:yyyyMMdd_HHmmss_fff}_{1}_{2}_{3}.log", DateTime.Now, Process.GetCurrentProcess().Id, sequence, name);
                return new Tracking(name, Path.Combine(_directory, fileName));
            }
        }

        private readonly string _filePath;
        private readonly object _lock = new object();

        private Tracking(string name, string filePath)
        {
            _filePath = filePath;
            Write("INFO", "Begin " + name);
        }

        public void Info(string format, params object[] args)
        {
            Write("INFO", string.Format(format, args));
        }

        public void Error(Exception ex)
        {
            Write("ERROR", ex.ToString());
        }

        /// <summary>
        /// Marks the end of the using block; later writes are still appended.
        /// </summary>
        public void Dispose()
        {
            Write("INFO", "End");
        }

        private void Write(string level, string message)
        {
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2} {3}{4}", DateTime.Now, Thread.CurrentThread.ManagedThreadId, level, message, Environment.NewLine);
            lock (_lock)
            {
                File.AppendAllText(_filePath, line, Encoding.UTF8);
            }
        }
    }
}
