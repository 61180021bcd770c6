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
        private readonly Stack<(IDbConnection Connection, DateTime ReleasedAt)> _idle = new Stack<(IDbConnection, DateTime)>();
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
                        return _idle.Pop().Connection;
                    }
                }

                var connection = _createConnection();
                connection.Open();
                return connection;
            }
            catch
            {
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
                    _idle.Push((connection, now));
                    var kept = new Stack<(IDbConnection Connection, DateTime ReleasedAt)>();
                    while (_idle.Count > 0)
                    {
                        var entry = _idle.Pop();
                        if (kept.Count >= _minSize && now - entry.ReleasedAt > _idleTimeout)
                        {
                            expired.Add(entry.Connection);
                        }
                        else
                        {
                            kept.Push(entry);
                        }
                    }
                    while (kept.Count > 0)
                    {
                        _idle.Push(kept.Pop());
                    }
                }
            }
            expired.ForEach(c => c.Dispose());
            _available.Release();
        }

        public void Dispose()
        {
            lock (_idle)
            {
                _isDisposed = true;
                while (_idle.Count > 0)
                {
                    _idle.Pop().Connection.Dispose();
                }
            }
        }
    }
}
