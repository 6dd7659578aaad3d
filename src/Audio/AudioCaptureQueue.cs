/*
 * Copies captured audio into pooled arrays and passes them to a consumer through a queue that
 * holds at most 32 chunks. The producer calls TryAdd. It returns false when the queue is full or
 * adding has been completed, and the copy is then dropped. The consumer enumerates ReadAll and
 * must hand each chunk to Return. Complete and Dispose share one lock, so they run one at a time.
 */
using System.Buffers;
using System.Collections.Concurrent;

namespace ZenviVel.Audio;

/// <summary>
/// Buffer can be longer than Count because a rented array may exceed the requested size, and only
/// the first Count bytes hold audio.
/// </summary>
internal readonly record struct CapturedAudio(byte[] Buffer, int Count);

/// <summary>Bounded, producer-owned copy queue that prevents capture-loop allocation and overwrite.</summary>
internal sealed class AudioCaptureQueue : IDisposable
{
    private readonly BlockingCollection<CapturedAudio> chunks = new(boundedCapacity: 32);
    private readonly ArrayPool<byte> pool;
    /// <summary>
    /// Guards the disposed flag so that Complete never calls CompleteAdding on a collection that
    /// Dispose has already disposed.
    /// </summary>
    private readonly object completionGate = new();
    private bool disposed;

    public AudioCaptureQueue(ArrayPool<byte>? pool = null)
    {
        this.pool = pool ?? ArrayPool<byte>.Shared;
    }

    public bool TryAdd(byte[] source, int count)
    {
        if (count < 0 || count > source.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(count));
        }

        if (count == 0)
        {
            return true;
        }

        byte[] owned = pool.Rent(count);
        bool added = false;
        try
        {
            source.AsSpan(0, count).CopyTo(owned);
            try
            {
                // A full queue makes TryAdd fail at once instead of blocking the capture loop, so
                // the chunk is dropped.
                added = chunks.TryAdd(new(owned, count));
            }
            catch (InvalidOperationException)
            {
                // Completed during shutdown.
            }
            return added;
        }
        finally
        {
            // The rented array goes back to the pool whenever it was not enqueued, including when
            // the copy or the enqueue throws.
            if (!added)
            {
                pool.Return(owned);
            }
        }
    }

    /// <summary>
    /// Each yielded chunk's array stays rented until it is passed to Return.
    /// </summary>
    public IEnumerable<CapturedAudio> ReadAll(CancellationToken token) => chunks.GetConsumingEnumerable(token);
    public void Return(CapturedAudio chunk) => pool.Return(chunk.Buffer);

    public void Complete()
    {
        lock (completionGate)
        {
            if (!disposed)
            {
                chunks.CompleteAdding();
            }
        }
    }

    public void Dispose()
    {
        lock (completionGate)
        {
            if (disposed)
            {
                return;
            }

            chunks.CompleteAdding();
            // Unread chunks are drained so that their arrays are returned to the pool before the
            // collection is disposed.
            while (chunks.TryTake(out var chunk))
            {
                Return(chunk);
            }
            chunks.Dispose();
            disposed = true;
        }
    }
}
