/*
 * Runs SourceControl's commit-and-update cycle on real folders. A local copy is scanned into a
 * CommitRecord and committed into a shared repository. A second copy then checks for conflicts and
 * updates from that repository. Each test gets a new root holding three folders, made in the
 * constructor and deleted in Dispose, so no files or history carry over between tests. The
 * expected relative paths use backslashes, such as "sub\\b.txt", so they follow the Windows path
 * separator.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

// Each test works on its own local copy, a second local copy and a repository under a new temporary folder.
public class SourceControlTests : IDisposable
{
	/// <summary>
	/// The Guid in "N" format gives a root name that no other test instance shares.
	/// </summary>
	private readonly string root = Path.Combine(Path.GetTempPath(), "sc-" + Guid.NewGuid().ToString("N"));
	private readonly string local;
	private readonly string other;
	private readonly string repository;

	/// <summary>
	/// xUnit builds a new instance for each test, so every test starts with empty folders given as
	/// absolute paths.
	/// </summary>
	public SourceControlTests()
	{
		local = Directory.CreateDirectory(Path.Combine(root, "local")).FullName;
		other = Directory.CreateDirectory(Path.Combine(root, "other")).FullName;
		repository = Directory.CreateDirectory(Path.Combine(root, "repository")).FullName;
	}

	public void Dispose()
	{
		// The delete is recursive, because commits leave files, subfolders and history files
		// behind.
		Directory.Delete(root, true);
	}

	private static void Write(string folder, string relativePath, string text)
	{
		string path = Path.Combine(folder, relativePath);
		// Creates missing parent folders, so nested paths such as "sub/b.txt" can be written
		// directly; an existing file is overwritten.
		Directory.CreateDirectory(Path.GetDirectoryName(path));
		File.WriteAllText(path, text);
	}

	/// <summary>
	/// Scans the folder first and then commits that same record, returning it so tests can check
	/// its version and actions.
	/// </summary>
	private CommitRecord Commit(string folder, string comment = "")
	{
		CommitRecord record = SourceControl.CreateCommitRecord(folder);
		SourceControl.DoCommit(folder, repository, record, comment);
		return record;
	}

	private static string[] Describe(CommitRecord record)
	{
		// Sorting removes any dependence on scan order, for example giving "Add a.txt", "Add sub",
		// "Add sub\\b.txt".
		return record.Actions.Select(a => a.Type + " " + a.Asset.RelativePath).OrderBy(s => s).ToArray();
	}

	// Both local copies hold a.txt at version 1; version 2 in the repository changes only a.txt to
	// "mine", and the other copy has changed it to "theirs" meanwhile.
	private List<Conflict> ChangeATxtOnBothSides()
	{
		Write(local, "a.txt", "base");
		Commit(local);
		// An empty conflict list is enough here, since the other copy has no changes yet; this
		// brings it level at version 1.
		SourceControl.UpdateLocalRepository(other, repository, new List<Conflict>());
		Write(local, "a.txt", "mine");
		Commit(local);
		Write(other, "a.txt", "theirs");
		// The check is made from the other copy, whose "theirs" edit meets the repository's
		// version 2 edit.
		return SourceControl.CheckForConflicts(other, repository);
	}

	[Fact]
	public void CreateCommitRecordListsAddsChangesAndDeletesWithTheNextVersion()
	{
		Write(local, "a.txt", "one");
		Write(local, "sub/b.txt", "two");
		CommitRecord first = Commit(local);
		// A new folder gets its own Add action next to the files it holds.
		Assert.Equal(new[] { "Add a.txt", "Add sub", "Add sub\\b.txt" }, Describe(first));
		Assert.Equal(1, first.Version);
		Assert.Equal(Environment.UserName, first.UserName);

		Write(local, "a.txt", "three");
		Directory.Delete(Path.Combine(local, "sub"), true);
		// Scanning without committing still numbers the record one past the last commit, so it
		// gets 2.
		CommitRecord second = SourceControl.CreateCommitRecord(local);
		// Deleting a folder yields one Delete for the folder and one for each file that was in it.
		Assert.Equal(new[] { "Change a.txt", "Delete sub", "Delete sub\\b.txt" }, Describe(second));
		Assert.Equal(2, second.Version);
	}

	[Fact]
	public void DoCommitCopiesTheFilesAndSavesTheSameHistoryInBothFolders()
	{
		Write(local, "sub/b.txt", "two");
		Commit(local, "first");

		// The commit copies files into the same subfolder layout in the repository.
		Assert.Equal("two", File.ReadAllText(Path.Combine(repository, "sub", "b.txt")));
		// After a commit the history file named "history" is identical in the local copy and the
		// repository.
		Assert.Equal(File.ReadAllText(Path.Combine(local, "history")), File.ReadAllText(Path.Combine(repository, "history")));
		Assert.Equal("first", SourceControl.GetRepositoryHistory(repository).CommitRecords.Single().Comment);
	}

	[Fact]
	public void IsLatestVersionComparesTheLocalHistoryWithTheRepository()
	{
		Write(local, "a.txt", "one");
		Commit(local);

		Assert.True(SourceControl.IsLatestVersion(local, repository));
		// The other copy has no history while the repository holds version 1, so it is behind.
		Assert.False(SourceControl.IsLatestVersion(other, repository));
		// An empty history compared with another empty history counts as up to date.
		Assert.True(SourceControl.IsLatestVersion(SourceControl.GetRepositoryHistory(other), new CommitHistory()));
	}

	[Fact]
	public void GetPendingUpdatesReturnsTheNewerRepositoryRecordsOldestFirst()
	{
		Write(local, "a.txt", "one");
		Commit(local, "first");
		Write(local, "b.txt", "two");
		Commit(local, "second");

		// Records come back oldest first, and a copy that is already level has none pending.
		Assert.Equal(new[] { "first", "second" }, SourceControl.GetPendingUpdates(other, repository).Select(r => r.Comment));
		Assert.Empty(SourceControl.GetPendingUpdates(local, repository));
	}

	[Fact]
	public void GetRepositoryHistoryReadsTheHistoryFileOrGivesAnEmptyOne()
	{
		// A folder with no history file gives an empty history rather than an error.
		Assert.Empty(SourceControl.GetRepositoryHistory(repository).CommitRecords);

		Write(local, "a.txt", "one");
		Commit(local, "first");
		CommitRecord record = SourceControl.GetRepositoryHistory(repository).CommitRecords.Single();

		Assert.Equal(1, record.Version);
		Assert.Equal(new[] { "Add a.txt" }, Describe(record));
		// The size is the byte count of "one", which is 3.
		Assert.Equal(3, record.Actions.Single().Asset.FileSize);
	}

	[Fact]
	public void CheckForConflictsFindsALocalChangeMeetingADifferentRepositoryChange()
	{
		// Assert.Single fails unless exactly one conflict is found, and returns it.
		Conflict conflict = Assert.Single(ChangeATxtOnBothSides());

		Assert.Equal("a.txt", conflict.LocalAction.Asset.RelativePath);
		Assert.Equal(Action.Change, conflict.LocalAction.Type);
		Assert.Equal(Action.Change, conflict.RepositoryAction.Type);
		Assert.Null(conflict.ApplyRepository);

		// A later repository version with the same edit as the local one ends the conflict.
		Write(local, "a.txt", "theirs");
		// This commits version 3, whose content equals the other copy's local edit.
		Commit(local);
		Assert.Empty(SourceControl.CheckForConflicts(other, repository));
	}

	[Fact]
	public void UpdateLocalRepositoryCopiesTheRepositoryChangesAndTakesItsHistory()
	{
		List<Conflict> conflicts = ChangeATxtOnBothSides();
		// true takes the repository's "mine" over the local "theirs".
		conflicts.Single().ApplyRepository = true;

		SourceControl.UpdateLocalRepository(other, repository, conflicts);

		Assert.Equal("mine", File.ReadAllText(Path.Combine(other, "a.txt")));
		Assert.Equal(File.ReadAllText(Path.Combine(repository, "history")), File.ReadAllText(Path.Combine(other, "history")));
		// Once updated, the copy's files match its history, so a fresh scan finds nothing to
		// commit.
		Assert.Empty(SourceControl.CreateCommitRecord(other).Actions);
	}

	[Fact]
	public void SkippedActionsStayPendingForTheNextCommit()
	{
		Write(local, "a.txt", "one");
		Write(local, "b.txt", "two");
		CommitRecord record = SourceControl.CreateCommitRecord(local);
		// Only b.txt is marked to be skipped; a.txt is still committed.
		record.Actions.Single(a => a.Asset.RelativePath == "b.txt").Skip = true;

		SourceControl.DoCommit(local, repository, record);

		Assert.False(File.Exists(Path.Combine(repository, "b.txt")));
		// b.txt stays out of the committed history, so the next scan offers it again as an Add.
		Assert.Equal(new[] { "Add b.txt" }, Describe(SourceControl.CreateCommitRecord(local)));
	}

	[Fact]
	public void DoCommitRefusesAnOutOfDateLocalCopyAndARecordWithNothingLeft()
	{
		Write(local, "a.txt", "one");
		Commit(local);

		Write(other, "c.txt", "three");
		// Assert.Throws requires the exact type Exception. The check comes before any copying, so
		// c.txt never reaches the repository.
		Exception outOfDate = Assert.Throws<Exception>(() => Commit(other));
		Assert.StartsWith("Local repository out of date", outOfDate.Message);
		Assert.False(File.Exists(Path.Combine(repository, "c.txt")));

		Write(local, "d.txt", "four");
		CommitRecord record = SourceControl.CreateCommitRecord(local);
		// A record whose actions are all skipped is rejected, and no second history record is
		// written.
		record.Actions.ForEach(a => a.Skip = true);
		Exception empty = Assert.Throws<Exception>(() => SourceControl.DoCommit(local, repository, record));
		Assert.Equal("Nothing selected to commit", empty.Message);
		Assert.Single(SourceControl.GetRepositoryHistory(repository).CommitRecords);
	}

	[Fact]
	public void UpdateLocalRepositoryRefusesUndecidedOrNewConflicts()
	{
		List<Conflict> conflicts = ChangeATxtOnBothSides();

		Exception undecided = Assert.Throws<Exception>(() => SourceControl.UpdateLocalRepository(other, repository, conflicts));
		Assert.StartsWith("There are unresolved conflicts", undecided.Message);
		// A list that leaves out a conflict the method still finds is rejected as well.
		Exception appeared = Assert.Throws<Exception>(() => SourceControl.UpdateLocalRepository(other, repository, new List<Conflict>()));
		Assert.StartsWith("There were new conflicts", appeared.Message);

		Assert.Equal("theirs", File.ReadAllText(Path.Combine(other, "a.txt")));
		// Neither refused call changed the file or the other copy's history.
		Assert.False(SourceControl.IsLatestVersion(other, repository));
	}

	[Fact]
	public void KeepingTheLocalVersionLeavesTheFileAndStillBringsTheHistoryLevel()
	{
		List<Conflict> conflicts = ChangeATxtOnBothSides();
		conflicts.Single().ApplyRepository = false;

		SourceControl.UpdateLocalRepository(other, repository, conflicts);

		Assert.Equal("theirs", File.ReadAllText(Path.Combine(other, "a.txt")));
		// The history is brought level even though the local file was kept.
		Assert.True(SourceControl.IsLatestVersion(other, repository));
		// The kept edit can then be committed as version 3 and reaches the repository.
		Assert.Equal(3, Commit(other).Version);
		Assert.Equal("theirs", File.ReadAllText(Path.Combine(repository, "a.txt")));
	}

	[Fact]
	public void DeletingAFolderRemovesItFromTheRepositoryAndTheOtherCopy()
	{
		Write(local, "sub/b.txt", "two");
		Commit(local);
		SourceControl.UpdateLocalRepository(other, repository, new List<Conflict>());
		Assert.True(File.Exists(Path.Combine(other, "sub", "b.txt")));

		Directory.Delete(Path.Combine(local, "sub"), true);
		Commit(local);
		SourceControl.UpdateLocalRepository(other, repository, new List<Conflict>());

		Assert.False(Directory.Exists(Path.Combine(repository, "sub")));
		// A committed folder deletion removes the folder from the repository and, after an update,
		// from the other copy.
		Assert.False(Directory.Exists(Path.Combine(other, "sub")));
	}

	[Fact]
	public void TheScanLeavesOutTheHistoryFileAndNamesContainingHistory()
	{
		Write(local, "a.txt", "one");
		// This file name contains "history", so the scan leaves it out.
		Write(local, "historyPanel.png", "two");

		Assert.Equal(new[] { "Add a.txt" }, Describe(Commit(local)));
		// The second scan is empty, so neither the history file written by the commit nor
		// historyPanel.png is picked up.
		Assert.Empty(SourceControl.CreateCommitRecord(local).Actions);
	}

	[Fact]
	public void ARecordWithAPathOutsideTheFolderChangesNoFile()
	{
		Write(local, "a.txt", "one");
		CommitRecord record = SourceControl.CreateCommitRecord(local);
		// "..\\escaped.txt" points outside the local folder.
		record.Actions.Add(new CommitAction() { Type = Action.Add, Asset = new AssetItem() { RelativePath = "..\\escaped.txt" } });

		Exception outside = Assert.Throws<Exception>(() => SourceControl.DoCommit(local, repository, record));

		Assert.StartsWith("Asset path is outside the repository folder", outside.Message);
		// The path check runs before anything is copied, so even the valid a.txt is not copied.
		Assert.False(File.Exists(Path.Combine(repository, "a.txt")));
	}
}
