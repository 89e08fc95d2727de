using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Simple.FileFunctions
{
    /// <summary>
    /// Follows the newest file matching a pattern in a folder and hands each new complete line
    /// to a callback, on a timer and on <see cref="Poll"/>. Lines already in the file when the
    /// tail starts are not handed on.
    /// </summary>
    public sealed class LogTail : IDisposable
    {
        private readonly object _lock = new object();
        private readonly string _folder;
        private readonly string _pattern;
        private readonly Action<string> _onLine;
        private readonly Action<Exception> _onError;
        private readonly Timer _timer;
        private readonly StringBuilder _partial = new StringBuilder();
        private Decoder _decoder = Encoding.UTF8.GetDecoder();
        private string _file;
        private long _position;

        /// <param name="onError">Told of a failed poll; null to ignore failures.</param>
        public LogTail(string folder, string pattern, Action<string> onLine, Action<Exception> onError, int intervalMs)
        {
            _folder = folder;
            _pattern = pattern;
            _onLine = onLine ?? throw new ArgumentNullException(nameof(onLine));
            _onError = onError;
            // What is already written belongs to earlier runs, so following starts at its end.
            _file = NewestFile();
            _position = _file == null ? 0 : new FileInfo(_file).Length;
            _timer = new Timer(_ => Poll(), null, intervalMs, intervalMs);
        }

        /// <summary>Hands on the lines written since the last poll.</summary>
        public void Poll()
        {
            lock (_lock)
            {
                try
                {
                    string newest = NewestFile();
                    if (newest == null) return;
                    if (!string.Equals(newest, _file, StringComparison.Ordinal))
                    {
                        // A file that appeared after the start is read from its beginning.
                        _file = newest;
                        _position = 0;
                        _partial.Clear();
                        _decoder = Encoding.UTF8.GetDecoder();
                    }
                    ReadNewLines();
                }
                catch (Exception ex)
                {
                    _onError?.Invoke(ex);
                }
            }
        }

        private void ReadNewLines()
        {
            using (var stream = new FileStream(_file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                if (stream.Length <= _position) return;
                stream.Position = _position;
                var bytes = new byte[stream.Length - _position];
                int read = stream.Read(bytes, 0, bytes.Length);
                _position += read;
                var chars = new char[_decoder.GetCharCount(bytes, 0, read)];
                _decoder.GetChars(bytes, 0, read, chars, 0);
                _partial.Append(chars);
            }

            string text = _partial.ToString();
            int end = text.LastIndexOf('\n');
            if (end < 0) return;
            // The text after the last line break is kept until its line is finished.
            _partial.Remove(0, end + 1);
            foreach (string line in text.Substring(0, end).Split('\n'))
                _onLine(line.TrimEnd('\r'));
        }

        private string NewestFile()
        {
            if (string.IsNullOrEmpty(_folder) || !Directory.Exists(_folder)) return null;
            return new DirectoryInfo(_folder).GetFiles(_pattern)
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .Select(f => f.FullName)
                .FirstOrDefault();
        }

        /// <summary>Stops following.</summary>
        public void Dispose()
        {
            _timer.Dispose();
        }
    }
}
