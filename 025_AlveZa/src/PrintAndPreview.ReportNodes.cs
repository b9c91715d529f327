/// <summary>
/// Declares report contracts: a source hands out a node, whose value can be read or reset.
/// </summary>
internal interface IReportSource
{
    IReportNode GetNode();
}

internal interface IRefreshable
{
    void Refresh();
}

internal interface IReportNode
{
    bool HasChildren();
    object GetValue();
    void Reset();
}
