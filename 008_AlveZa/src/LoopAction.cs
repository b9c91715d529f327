/// <summary>
/// Names three loop outcomes: Skip, Break and Quit.
/// </summary>
internal enum LoopAction
{
	Skip,
	Break,
	Quit
}
