/// <summary>
/// Pairs an asset with its kind of change and a flag to leave it out.
/// </summary>
public class CommitAction
{
	public AssetItem Asset { get; set; }
	public Action Type { get; set; }
	public bool Skip { get; set; }
}
