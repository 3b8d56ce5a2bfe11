public class Conflict
{
	public CommitAction LocalAction { get; set; }
	public CommitAction RepositoryAction { get; set; }
	// null while undecided, true to take the repository's version, false to keep the local one.
	public bool? ApplyRepository { get; set; }
}
