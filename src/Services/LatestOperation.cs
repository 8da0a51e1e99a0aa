/*
 * Keeps only the most recently begun operation live. Each Begin cancels the previous token source
 * and returns a Lease holding a new source and generation number. A lease is current only while
 * its source and generation still match the owner's and the source is not cancelled. Cancel and
 * Dispose increase the generation so that outstanding leases stop being current.
 */
namespace MimeLix.Windows.Services;

public sealed class LatestOperation : IDisposable
{
    private readonly object _sync = new();
    private CancellationTokenSource? _currentSource;
    private long _generation;
    private bool _disposed;

    public Lease Begin()
    {
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // The previous source is cancelled here but not disposed; the Dispose of its own lease
            // disposes it.
            _currentSource?.Cancel();
            var source = new CancellationTokenSource();
            _currentSource = source;
            return new Lease(this, source, ++_generation);
        }
    }

    public void Cancel()
    {
        lock (_sync)
        {
            _generation++;
            _currentSource?.Cancel();
            _currentSource = null;
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed) return;
            _disposed = true;
            _generation++;
            _currentSource?.Cancel();
            _currentSource = null;
        }
    }

    private bool IsCurrent(CancellationTokenSource source, long generation)
    {
        lock (_sync)
        {
            return !_disposed
                && generation == _generation
                && ReferenceEquals(_currentSource, source)
                && !source.IsCancellationRequested;
        }
    }

    private void Complete(CancellationTokenSource source, long generation)
    {
        lock (_sync)
        {
            // The generation check stops an older lease from clearing a newer lease's source.
            if (generation == _generation && ReferenceEquals(_currentSource, source))
            {
                _currentSource = null;
            }
        }
    }

    public sealed class Lease : IDisposable
    {
        private readonly LatestOperation _owner;
        private CancellationTokenSource? _source;
        private readonly long _generation;

        internal Lease(LatestOperation owner, CancellationTokenSource source, long generation)
        {
            _owner = owner;
            _source = source;
            _generation = generation;
        }

        /// <summary>
        /// Once the lease is disposed, this returns an already-cancelled token, so late callers see
        /// cancellation.
        /// </summary>
        public CancellationToken Token => _source?.Token ?? new(true);
        public bool IsCurrent => _source is { } source && _owner.IsCurrent(source, _generation);

        public void Dispose()
        {
            var source = Interlocked.Exchange(ref _source, null);
            if (source is null) return;
            _owner.Complete(source, _generation);
            source.Dispose();
        }
    }
}
