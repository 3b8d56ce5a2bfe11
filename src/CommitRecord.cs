using System;
using System.Collections.Generic;

public class CommitRecord
{
	public int Version { get; set; }
	public string UserName { get; set; }
	public string Comment { get; set; }
	public DateTime Timestamp { get; set; }
	public List<CommitAction> Actions { get; set; } = new List<CommitAction>();

	// Read-only, so the history file does not hold it.
	public bool HasChanges
	{
		get { return Actions.Count > 0; }
	}
}
