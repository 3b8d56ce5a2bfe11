/// <summary>
/// Kinds of change a commit records for a single asset.
/// </summary>
public enum Action
{
	Add,
	Change,
	Delete
}
