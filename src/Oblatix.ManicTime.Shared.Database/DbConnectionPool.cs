/*
 * Pools connections from a caller-supplied factory and caps how many are out at once with a
 * semaphore sized to the maximum. GetConnectionAsync takes a permit, then reuses the most recently
 * released idle connection or opens a new one. ReleaseConnection puts the connection back, trims
 * long-idle entries and returns the permit, so every connection obtained must be released exactly
 * once. The idle list and the disposed flag are only touched under a lock on the list.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Shared.Database
{
    public class DbConnectionPool : IDisposable
    {
        private readonly Func<IDbConnection> _createConnection;
        private readonly int _minSize;
        private readonly TimeSpan _idleTimeout;
        private readonly SemaphoreSlim _available;
        /// <summary>
        /// Entries stay in release order with the oldest at index 0, because releases append and
        /// reuse takes from the end.
        /// </summary>
        private readonly List<(IDbConnection Connection, DateTime ReleasedAt)> _idle = new List<(IDbConnection, DateTime)>();
        private bool _isDisposed;

        public DbConnectionPool(Func<IDbConnection> createConnection, int minSize, int maxSize, TimeSpan idleTimeout, string name)
        {
            _createConnection = createConnection;
            _minSize = minSize;
            _idleTimeout = idleTimeout;
            _available = new SemaphoreSlim(maxSize, maxSize);
            Name = name;
        }

        public string Name { get; }

        public async Task<IDbConnection> GetConnectionAsync(CancellationToken cancellationToken)
        {
            // Waits until fewer than maxSize connections are out.
            await _available.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                lock (_idle)
                {
                    if (_isDisposed)
                    {
                        throw new ObjectDisposedException(Name);
                    }
                    if (_idle.Count > 0)
                    {
                        var idle = _idle[_idle.Count - 1].Connection;
                        _idle.RemoveAt(_idle.Count - 1);
                        return idle;
                    }
                }

                var connection = _createConnection();
                try
                {
                    connection.Open();
                }
                catch
                {
                    connection.Dispose();
                    throw;
                }
                return connection;
            }
            catch
            {
                // Hands the permit back on any failure, including the disposed check, so a failed
                // call does not shrink capacity.
                _available.Release();
                throw;
            }
        }

        public void ReleaseConnection(IDbConnection connection)
        {
            var now = DateTime.UtcNow;
            var expired = new List<IDbConnection>();
            lock (_idle)
            {
                if (_isDisposed)
                {
                    expired.Add(connection);
                }
                else
                {
                    _idle.Add((connection, now));
                    // Trimming happens only on release and stops at the first entry still inside
                    // the timeout. Example with minSize 1 and a 5-minute timeout, where idle
                    // entries were released 10 and 2 minutes ago plus the new one: the 10-minute
                    // entry is disposed, and the 2-minute entry ends the loop.
                    while (_idle.Count > _minSize && now - _idle[0].ReleasedAt > _idleTimeout)
                    {
                        expired.Add(_idle[0].Connection);
                        _idle.RemoveAt(0);
                    }
                }
            }
            expired.ForEach(c => c.Dispose());
            _available.Release();
        }

        public void Dispose()
        {
            // Connections still held by callers are left alone here; ReleaseConnection disposes
            // them once the flag is set.
            lock (_idle)
            {
                _isDisposed = true;
                _idle.ForEach(i => i.Connection.Dispose());
                _idle.Clear();
            }
        }
    }
}
