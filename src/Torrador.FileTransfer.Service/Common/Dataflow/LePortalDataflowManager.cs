/*
 * Chains processing stages into a pipeline: each stage owns an ActionBlock, handles one item at a
 * time, and sends each result to every linked stage whose Accepts takes it. Linking raises a
 * source count on the target. When a stage's block ends, it tells each of its targets, and a
 * target completes its own block once its count falls to zero, so completion flows down the chain.
 * The first stage has no sources, so Completion completes it directly. Counters and elapsed ticks
 * are updated with Interlocked, so RunDetail, TimeSum and GetCounter can be read while items run.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading.Tasks.Dataflow;
using Hangfire.Server;
using Microsoft.Extensions.Logging;
using Torrador.Hangfire.Extensions;

namespace Torrador.FileTransfer.Service.Common.Dataflow;

/// <summary>
/// A stage that accepts items of <typeparamref name="TIn"/> from its sources.
/// </summary>
public interface IDataflowTarget<in TIn>
{
    /// <summary>Whether the stage takes the item.</summary>
    bool Accepts(TIn item);

    /// <summary>Hands the item to the stage.</summary>
    Task<bool> SendAsync(TIn item);

    /// <summary>A source was linked to the stage.</summary>
    void AddSource();

    /// <summary>A source completed; the stage completes with its last source.</summary>
    void SourceCompleted();
}

/// <summary>
/// The common stage: an ActionBlock that handles each item and hands its results to the linked stages that accept them.
/// </summary>
public abstract class LePortalDataflowManager<TIn, TOut> : IDataflowManager, IDataflowTarget<TIn>
{
    /// <summary>
    /// Downstream stages. LinkTo fills this list, and it is read for every result and again when
    /// the block ends.
    /// </summary>
    private readonly List<IDataflowTarget<TOut>> _targets = new();
    /// <summary>
    /// A single permit, so Handle runs for one item at a time. WaitForInternalCompletion uses the
    /// same permit to wait for the item being handled.
    /// </summary>
    private readonly SemaphoreSlim _handling = new(1, 1);
    private ActionBlock<TIn>? _block;
    /// <summary>
    /// Linked sources that have not yet completed. The block completes when this drops to zero.
    /// </summary>
    private int _sources;
    /// <summary>
    /// Results produced by Handle, counted across all items.
    /// </summary>
    private int _counter;
    private long _ticks;

    protected LePortalDataflowManager(string tenantName, CancellationToken cancellationToken, ILogger logger, PerformContext? context)
    {
        TenantName = tenantName;
        CancellationToken = cancellationToken;
        Logger = logger;
        Context = context;
    }

    protected string TenantName { get; }
    protected CancellationToken CancellationToken { get; }
    protected ILogger Logger { get; }
    protected PerformContext? Context { get; }

    /// <summary>The stage's input.</summary>
    protected ITargetBlock<TIn> Input => _block!;

    /// <summary>The lines of <see cref="RunDetail"/>.</summary>
    protected ConcurrentQueue<string> Details { get; } = new();

    public bool Initialized => _block != null;

    public virtual string DataType => typeof(TIn).Name;

    public string RunDetail => string.Join(Environment.NewLine, Details);

    public TimeSpan TimeSum => TimeSpan.FromTicks(Interlocked.Read(ref _ticks));

    public int GetCounter() => _counter;

    public void Initialize()
    {
        if (_block != null)
        {
            return;
        }

        // The block gets the run's token, so cancelling the run cancels the block, and its
        // Completion ends canceled.
        _block = new ActionBlock<TIn>(Run, new ExecutionDataflowBlockOptions { CancellationToken = CancellationToken });
        // Runs once the block ends, in any state, and tells each target so that a target with no
        // other open sources completes too. Example: if A and B both link to C, C's count goes 0
        // to 1 to 2, and C completes only after both A and B have ended.
        _block.Completion.ContinueWith(_ => _targets.ForEach(t => t.SourceCompleted()), TaskScheduler.Default);
    }

    public void LinkTo(params IDataflowManager[] targets)
    {
        Initialize();
        foreach (var target in targets.Cast<IDataflowTarget<TOut>>())
        {
            target.AddSource();
            _targets.Add(target);
        }
    }

    /// <summary>
    /// A stage with open sources completes through SourceCompleted. A stage fed directly has no
    /// sources and is completed here, so all items must be posted before this is called.
    /// </summary>
    public Task Completion()
    {
        if (Volatile.Read(ref _sources) == 0)
        {
            _block!.Complete();
        }

        return _block!.Completion;
    }

    /// <summary>
    /// Returns once no item is being handled, by taking the handling permit and giving it back.
    /// </summary>
    public async Task WaitForInternalCompletion()
    {
        await _handling.WaitAsync().ConfigureAwait(false);
        _handling.Release();
    }

    public virtual bool Accepts(TIn item) => true;

    public Task<bool> SendAsync(TIn item) => _block!.SendAsync(item, CancellationToken);

    public void AddSource()
    {
        // Creates the block first, so it exists before any source can report completion.
        Initialize();
        Interlocked.Increment(ref _sources);
    }

    public void SourceCompleted()
    {
        if (Interlocked.Decrement(ref _sources) == 0)
        {
            _block!.Complete();
        }
    }

    /// <summary>Handles one item and returns the results to pass on.</summary>
    protected abstract Task<IEnumerable<TOut>> Handle(TIn item);

    private async Task Run(TIn item)
    {
        // Waits for the permit under the run's token. A cancellation throws here, before the try,
        // so no permit is released that was never taken.
        await _handling.WaitAsync(CancellationToken).ConfigureAwait(false);
        var watch = Stopwatch.StartNew();
        try
        {
            foreach (var result in await Handle(item).ConfigureAwait(false))
            {
                // Counts every result, whether or not any target accepts it.
                Interlocked.Increment(ref _counter);
                foreach (var target in _targets.Where(t => t.Accepts(result)))
                {
                    // Each send is awaited, so a slow downstream block holds back this item.
                    await target.SendAsync(result).ConfigureAwait(false);
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failing item is logged and dropped, and the block goes on with later items.
            // Cancellation is not caught, so it still ends the block.
            Logger.LogError(Context?.BackgroundJob.Id, ex, "{Stage} of {TenantName} failed on {Item}", GetType().Name, TenantName, item);
        }
        finally
        {
            // Adds the time even when Handle fails, so TimeSum covers every handled item.
            Interlocked.Add(ref _ticks, watch.Elapsed.Ticks);
            _handling.Release();
        }
    }
}
