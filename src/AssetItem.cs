/// <summary>
/// One scanned file or folder, keyed by its path relative to the copy.
/// </summary>
public class AssetItem
{
	public string Name { get; set; }
	public string RelativePath { get; set; }
	public string Hash { get; set; }
	public long FileSize { get; set; }
	public bool IsFolder { get; set; }
}
