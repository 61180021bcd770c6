/*
 * Appends text to a log file in the background, one write at a time in call order. When a write
 * would pass the size limit, the file is first rolled into numbered backups. Errors go to the
 * callback, so the returned tasks complete normally.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Shared.Logging
{
    public class AsyncRollingFile
    {
        private readonly string _filePath;
        private readonly long _maxFileSize;
        private readonly int _maxOldFileCount;
        private readonly Action<Exception> _onError;
        private readonly object _syncRoot = new object();
        private Task _lastWrite = Task.CompletedTask;

        public AsyncRollingFile(string filePath, int maxFileSizeInMB, int maxOldFileCount, Action<Exception> onError)
        {
            _filePath = filePath;
            // Multiplying by long avoids int overflow, so 5 MB becomes 5,242,880 bytes.
            _maxFileSize = maxFileSizeInMB * 1024L * 1024L;
            _maxOldFileCount = maxOldFileCount;
            _onError = onError;
        }

        public Task AppendAsync(string text)
        {
            lock (_syncRoot)
            {
                // Chaining each write after the last one under the lock keeps writes from
                // overlapping and keeps call order.
                return _lastWrite = _lastWrite.ContinueWith(_ => Append(text), TaskScheduler.Default);
            }
        }

        private void Append(string text)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_filePath));
                if (File.Exists(_filePath) && new FileInfo(_filePath).Length + text.Length > _maxFileSize)
                {
                    Roll();
                }
                File.AppendAllText(_filePath, text);
            }
            catch (Exception ex)
            {
                _onError(ex);
            }
        }

        private void Roll()
        {
            for (var i = _maxOldFileCount; i > 0; i--)
            {
                // Backups shift up from the oldest. With 3 kept, .2 moves over .3, .1 moves to .2,
                // then the live file moves to .1. With 0 kept, the live file is deleted.
                var source = i == 1 ? _filePath : $"{_filePath}.{i - 1}";
                if (File.Exists(source))
                {
                    File.Move(source, $"{_filePath}.{i}", true);
                }
            }
            File.Delete(_filePath);
        }
    }
}
