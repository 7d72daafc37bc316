namespace Ralrivo.Storage.Integration;

/// <summary>
/// One queued hand-over to HootHoot: Sequence is 1-based, TargetPath the folder the command works on.
/// </summary>
public sealed record HootHootWorkflowQueueItem(int Sequence, string TargetPath, HootHootWorkflowCommand Command);

public abstract record HootHootWorkflowCommand
{
    public required string MediaPath { get; init; }
}

public sealed record HootHootCreateProxyCommand : HootHootWorkflowCommand
{
    public HootHootProxyCodec Codec { get; init; }

    public HootHootProxyResolution Resolution { get; init; }

    public HootHootProxyStorageLocation StorageLocation { get; init; }
}

public sealed record HootHootCreateSmartEditCommand : HootHootWorkflowCommand;
