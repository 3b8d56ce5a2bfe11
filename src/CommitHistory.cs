/*
 * Holds the commit records that make up a copy's or repository's history.
 */
using System.Collections.Generic;

public class CommitHistory
{
	public List<CommitRecord> CommitRecords { get; set; } = new List<CommitRecord>();
}
