namespace Torrador.FileTransfer.Service.Common.Dataflow;

/// <summary>
/// A stage of the LE-portal dataflow: handles what its sources pass on and passes its results to the stages linked to it.
/// </summary>
public interface IDataflowManager
{
    /// <summary>Whether the stage's block is built.</summary>
    bool Initialized { get; }

    /// <summary>The type of data the stage handles.</summary>
    string DataType { get; }

    /// <summary>What the stage did in this run.</summary>
    string RunDetail { get; }

    /// <summary>The time the stage spent handling its items.</summary>
    TimeSpan TimeSum { get; }

    /// <summary>Builds the stage's block.</summary>
    void Initialize();

    /// <summary>Passes the stage's results on to the targets; each completes once all its sources have.</summary>
    void LinkTo(params IDataflowManager[] targets);

    /// <summary>Completes a stage without sources and waits until the stage has handled everything.</summary>
    Task Completion();

    /// <summary>Waits until the item being handled now is done.</summary>
    Task WaitForInternalCompletion();

    /// <summary>The number of results the stage passed on.</summary>
    int GetCounter();
}
