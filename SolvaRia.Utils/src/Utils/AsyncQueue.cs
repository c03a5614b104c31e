using System.Threading.Channels;

namespace SolvaRia.Utils.Utils;

/// <summary>
/// A bounded queue with a single consumer that hands the items to HandleQueuedObjectAsync one at
/// a time, in arrival order. Enqueue waits while the bound is reached instead of dropping.
/// </summary>
public abstract class AsyncQueue<T> : IDisposable
{
    private readonly Channel<T> _channel;
    private readonly CancellationTokenSource _cancellation = new();
    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

    protected AsyncQueue(int boundedCapacity)
    {
        _channel = Channel.CreateBounded<T>(new BoundedChannelOptions(boundedCapacity)
                                            {
                                                SingleReader = true,
                                                FullMode = BoundedChannelFullMode.Wait
                                            });
        _ = Task.Run(ConsumeAsync);
    }

    public void Enqueue(T queuedObject)
    {
        if (!_channel.Writer.TryWrite(queuedObject))
        {
            _channel.Writer.WriteAsync(queuedObject, _cancellation.Token).AsTask().GetAwaiter().GetResult();
        }
    }

    protected abstract Task HandleQueuedObjectAsync(T queuedObject);

    private async Task ConsumeAsync()
    {
        try
        {
            await foreach (var queuedObject in _channel.Reader.ReadAllAsync(_cancellation.Token))
            {
                // A failing item is logged, and the queue goes on with the next one.
                try
                {
                    await HandleQueuedObjectAsync(queuedObject);
                }
                catch (Exception exception)
                {
                    Logger.Error(exception);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // disposed
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!disposing)
        {
            return;
        }

        _channel.Writer.TryComplete();
        _cancellation.Cancel();
    }
}
