/*
 * Keeps a folder of assets in step with a repository folder by recording each commit as a list of
 * Add, Change and Delete actions in an XML file named history in each folder. A commit scans the
 * local folder, rebuilds the last committed state by replaying the local history, and diffs the
 * two. DoCommit then copies the affected files to the repository and writes the extended history
 * to both folders. An update merges the repository's newer records into one record, drops the
 * actions the user chose to keep local, copies the rest into the local folder and writes the
 * repository history over the local one. CheckForConflicts and UpdateLocalRepository build the
 * same merge, so the conflicts a user resolves can be matched against a fresh check just before
 * the update runs.
 */
using System;
using System.Xml.Serialization; 
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Generic;
using System.Linq;

public static class SourceControl
{
	// Find all asset differences between the local asset folder and the newest version on the repository
	public static List<Conflict> CheckForConflicts(string localPath, string repositoryPath)
	{
		List<Conflict> conflicts = new List<Conflict>();
		CommitHistory localCommitHistory = GetRepositoryHistory(localPath);
		CommitHistory repositoryCommitHistory = GetRepositoryHistory(repositoryPath);

		// Only versions above the local maximum are merged. For example, with local versions 1 to
		// 3 and repository versions 1 to 5, only 4 and 5 are flattened; an empty local history
		// gives 0, so everything is merged.
		int localVersion = localCommitHistory.CommitRecords.Any() ? localCommitHistory.CommitRecords.Max(c => c.Version) : 0;
		CommitRecord mergedRepositoryRecord = FlattenCommitRecords(repositoryCommitHistory.CommitRecords.Where(c => c.Version > localVersion).ToList());
		CommitRecord localDifferenceRecord = CreateCommitRecord(localPath);

		foreach (CommitAction action in localDifferenceRecord.Actions)
		{
			// SingleOrDefault would throw on two actions for one path, but FlattenCommitRecords
			// leaves at most one action per path.
			CommitAction repositoryAction = mergedRepositoryRecord.Actions.SingleOrDefault(a => a.Asset.RelativePath == action.Asset.RelativePath);
			
			if (repositoryAction != null)
			{
				// A path is a conflict only when both sides touched it and they differ in action
				// type, hash or size. Identical edits on both sides, and paths touched by one side
				// only, are not reported.
				if (repositoryAction.Type != action.Type || repositoryAction.Asset.Hash != action.Asset.Hash || repositoryAction.Asset.FileSize != action.Asset.FileSize)
				{
					conflicts.Add(new Conflict() { LocalAction = action, RepositoryAction = repositoryAction });
				}
			}	
		}

		return conflicts;
	}

	// Create a commit record based on asset differences between a given folder and it's latest version on the repository
	public static CommitRecord CreateCommitRecord(string localPath)
	{
		CommitHistory localCommitHistory = GetRepositoryHistory(localPath);
		// The folder as it is on disk now is the new state.
		List<AssetItem> changedAssets = GetAllAssetsUnderPath(localPath);
		// Replaying the local history gives the state as of the last commit or update, which is
		// what the disk is compared against.
		List<AssetItem> originalAssets = BuildAssetsListFromHistory(localCommitHistory);

		CommitRecord commitRecord = CreateDifferenceCommitRecord(originalAssets, changedAssets);
		// The version is the local maximum plus one, for example 8 after versions 1 to 7. An empty
		// history gives 1.
		commitRecord.Version = localCommitHistory.CommitRecords.Any() ? localCommitHistory.CommitRecords.Max(c => c.Version) + 1 : 1;
		commitRecord.UserName = System.Environment.UserName;

		return commitRecord;
	}

	public static void DoCommit(string localPath, string repositoryPath, CommitRecord commitRecord, string comment = "")
	{
		// Skipped actions are removed before copying, so those files stay different from the
		// history and appear again in the next CreateCommitRecord.
		commitRecord.Actions.RemoveAll(a => a.Skip);
		CommitHistory localCommitHistory = GetRepositoryHistory(localPath);
		CommitHistory repositoryCommitHistory = GetRepositoryHistory(repositoryPath);

		// Commits only when both histories hold the same number of records; otherwise it throws
		// before any file is copied or history written.
		if (IsLatestVersion(localCommitHistory, repositoryCommitHistory))
		{
			// Files are copied before the histories are saved, so if a copy throws, neither
			// history gains the new record.
			ApplyCommitRecord(localPath, repositoryPath, commitRecord);

			commitRecord.Comment = comment;
			commitRecord.Timestamp = DateTime.Now;
			localCommitHistory.CommitRecords.Add(commitRecord);

			// The same history object is written to both folders, so their record counts match
			// again afterwards.
			SaveCommitHistory(localCommitHistory, localPath);
			SaveCommitHistory(localCommitHistory, repositoryPath);
		}
		else
		{
			throw new Exception("Local repository out of date. Please perform an Update operation first.");
		}
	}

	public static bool IsLatestVersion(string localPath, string repositoryPath)
	{
		return IsLatestVersion(GetRepositoryHistory(localPath), GetRepositoryHistory(repositoryPath));
	}

	/// <summary>
	/// Only record counts are compared, not versions or contents: 4 local records and 4 repository
	/// records count as up to date.
	/// </summary>
	public static bool IsLatestVersion(CommitHistory localHistory, CommitHistory repositoryHistory)
	{
		// Return true if my sourcecontrol is the same in the repository, false if not.
		return localHistory.CommitRecords.Count == repositoryHistory.CommitRecords.Count;
	}

	public static List<CommitRecord> GetPendingUpdates(string localPath, string repositoryPath)
	{
		CommitHistory localCommitHistory = GetRepositoryHistory(localPath);
		CommitHistory repositoryCommitHistory = GetRepositoryHistory(repositoryPath);

		int localVersion = localCommitHistory.CommitRecords.Any() ? localCommitHistory.CommitRecords.Max(c => c.Version) : 0;

		// Equal counts return an empty list without looking at versions; otherwise the repository
		// records above the local maximum are returned in ascending version order.
		if (localCommitHistory.CommitRecords.Count != repositoryCommitHistory.CommitRecords.Count)
		{
			return repositoryCommitHistory.CommitRecords.Where(c => c.Version > localVersion).OrderBy(c => c.Version).ToList();
		}
		else
		{
			return new List<CommitRecord>();
		}
	}

	// A serializer built with extra types is not cached by the framework, so it is made once.
	private static readonly XmlSerializer historySerializer = new XmlSerializer(typeof(CommitHistory), new Type[] { typeof(CommitRecord), typeof(AssetItem) });

	public static CommitHistory GetRepositoryHistory(string repositoryPath)
	{
		// The history file sits directly inside the given folder, so a folder without one yields
		// an empty history.
		string historyFile = System.IO.Path.Combine(repositoryPath, "history");

		if (File.Exists(historyFile))
		{
			using (var filestream = File.OpenRead(historyFile))
			{
				// The as cast gives null if the file's root element does not deserialise to a
				// CommitHistory.
				return historySerializer.Deserialize(filestream) as CommitHistory;
			}
		}
		else
		{
			return new CommitHistory(); // if we don't have a history we return a new one.
		}
	}

	public static void UpdateLocalRepository(string localPath, string repositoryPath, List<Conflict> conflicts)
	{
		// Every conflict passed in needs a decision; a null ApplyRepository blocks the whole
		// update.
		if (conflicts.Any(c => !c.ApplyRepository.HasValue))
			throw new Exception("There are unresolved conflicts. Please solve them before updating");

		// Conflicts are recomputed from the current disk state, and each must match a resolved one
		// by both action types and both paths. Hashes are not compared, so a further edit to an
		// already resolved path still passes.
		List<Conflict> newConflicts = CheckForConflicts(localPath, repositoryPath);
		foreach (Conflict newConflict in newConflicts)
		{
			bool hasConflict = conflicts.Any(c => c.RepositoryAction.Type == newConflict.RepositoryAction.Type &&
				c.RepositoryAction.Asset.RelativePath == newConflict.RepositoryAction.Asset.RelativePath &&
				c.LocalAction.Type == newConflict.LocalAction.Type && 
				c.LocalAction.Asset.RelativePath == newConflict.LocalAction.Asset.RelativePath);

			if (!hasConflict)
				throw new Exception("There were new conflicts meanwhile you were deciding what to do. Try again.");
		}

		CommitHistory localCommitHistory = GetRepositoryHistory(localPath);
		CommitHistory repositoryCommitHistory = GetRepositoryHistory(repositoryPath);

		int localVersion = localCommitHistory.CommitRecords.Any() ? localCommitHistory.CommitRecords.Max(c => c.Version) : 0;
		CommitRecord repositoryCommitRecord = FlattenCommitRecords(repositoryCommitHistory.CommitRecords.Where(c => c.Version > localVersion).ToList());

		// Only conflicts resolved as false, meaning keep the local file, remove the repository
		// action. Conflicts resolved as true leave it in place, so the repository file overwrites
		// the local one.
		foreach(var solvedConflict in conflicts.Where(c => c.ApplyRepository.HasValue && !c.ApplyRepository.Value))
		{
			// The count differs from 1 when the repository action is no longer in the merged
			// record; this only logs a warning and the update goes on.
			int removed = repositoryCommitRecord.Actions.RemoveAll(action => action.Type == solvedConflict.RepositoryAction.Type && action.Asset.RelativePath == solvedConflict.RepositoryAction.Asset.RelativePath);
			if (removed != 1)
			{
				UnityEngine.Debug.LogWarning("Ooops one conflict was no more necessary. Asset:" + solvedConflict.LocalAction.Asset.RelativePath);	
			}
		}
		
		// ApplyCommitRecord throws on a record with no changes, hence this check.
		if (repositoryCommitRecord.HasChanges)
			ApplyCommitRecord(repositoryPath, localPath, repositoryCommitRecord);
		// The repository history replaces the local one in full, including records whose actions
		// were kept local. Local then has the same record count as the repository, and the kept
		// local files show up as differences in the next commit record.
		SaveCommitHistory(repositoryCommitHistory, localPath);
	}

	// Flatten a history of commit records by removing unnecessary actions on the same file
	private static CommitRecord FlattenCommitRecords(List<CommitRecord> commitRecords)
	{
		// Example: Add in v4 then Change in v5 gives one Add carrying the v5 asset; Add then
		// Delete gives only a Delete; Delete then Add gives only an Add.
		CommitRecord flattenedRecord = new CommitRecord();

		// Commit records are processed in version order.
		foreach (CommitRecord commitRecord in commitRecords.OrderBy(c => c.Version))
		{
			foreach (CommitAction action in commitRecord.Actions)
			{
				// A second Add for a path that already has one keeps the first Add and its asset.
				if (action.Type == Action.Add)
				{
					flattenedRecord.Actions.RemoveAll(a => a.Type == Action.Change && a.Asset.RelativePath == action.Asset.RelativePath);
					flattenedRecord.Actions.RemoveAll(a => a.Type == Action.Delete && a.Asset.RelativePath == action.Asset.RelativePath);
					if (!flattenedRecord.Actions.Any(a => a.Type == Action.Add && a.Asset.RelativePath == action.Asset.RelativePath))
						flattenedRecord.Actions.Add(action);
				}
				else if (action.Type == Action.Change)
				{
					flattenedRecord.Actions.RemoveAll(a => a.Type == Action.Delete && a.Asset.RelativePath == action.Asset.RelativePath);
					// A Change after an Add or an earlier Change keeps the first action's type but
					// takes the newer asset, so the merged record holds the latest hash.
					if (!flattenedRecord.Actions.Any(a => a.Type == Action.Add && a.Asset.RelativePath == action.Asset.RelativePath) && !flattenedRecord.Actions.Any(a => a.Type == Action.Change && a.Asset.RelativePath == action.Asset.RelativePath))
					{
						flattenedRecord.Actions.Add(action);
					}
					else
					{
						// With one action per path, this finds the Add or Change detected above,
						// and its type is kept.
						int index = flattenedRecord.Actions.FindIndex(a => a.Asset.RelativePath == action.Asset.RelativePath);
						flattenedRecord.Actions[index] = new CommitAction() { Asset = action.Asset, Type = flattenedRecord.Actions[index].Type };
					}
				}
				else if (action.Type == Action.Delete)
				{
					// A Delete replaces any earlier Add or Change, so a file added and then
					// deleted within the merged range still yields a Delete; ApplyCommitRecord
					// checks that the target exists before deleting.
					flattenedRecord.Actions.RemoveAll(a => a.Type == Action.Add && a.Asset.RelativePath == action.Asset.RelativePath);
					flattenedRecord.Actions.RemoveAll(a => a.Type == Action.Change && a.Asset.RelativePath == action.Asset.RelativePath);
					if (!flattenedRecord.Actions.Any(a => a.Type == Action.Delete && a.Asset.RelativePath == action.Asset.RelativePath))
					{
						flattenedRecord.Actions.Add(action);
					}
				}
			}
		}

		return flattenedRecord;
	}	
	
	private static void ApplyCommitRecord(string sourcePath, string destinationPath, CommitRecord commitRecord)
	{
		if (commitRecord.HasChanges)
		{
			// All paths are checked before any file is touched, so one path resolving outside
			// either folder stops the whole record unchanged.
			foreach (CommitAction action in commitRecord.Actions)
			{
				// Stored paths use backslashes, so both separator kinds are turned into the
				// platform's one before use.
				string checkFromPath = Path.Combine(sourcePath, action.Asset.RelativePath).Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
				string checkToPath = Path.Combine(destinationPath, action.Asset.RelativePath).Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);

				if (!IsInsideFolder(sourcePath, checkFromPath) || !IsInsideFolder(destinationPath, checkToPath))
					throw new Exception("Asset path is outside the repository folder: " + action.Asset.RelativePath);
			}

			foreach (CommitAction action in commitRecord.Actions)
			{
				string fromPath = Path.Combine(sourcePath, action.Asset.RelativePath).Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
				string toPath = Path.Combine(destinationPath, action.Asset.RelativePath).Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);

				if (action.Type == Action.Add)
				{
					// Adding a folder only creates it; the files inside it come with their own Add
					// actions.
					if (action.Asset.IsFolder)
					{
						if (!Directory.Exists(toPath))
						{
							Directory.CreateDirectory(toPath);
						}
					}
					else
					{
						// Attributes are reset to Normal so that read-only files can be
						// overwritten or copied.
						if (File.Exists(toPath))
							File.SetAttributes(toPath, FileAttributes.Normal);

						if (File.Exists(fromPath))
							File.SetAttributes(fromPath, FileAttributes.Normal);

						File.Copy(fromPath, toPath, true);
					}
				}
				else if (action.Type == Action.Delete)
				{
					if (action.Asset.IsFolder)
					{
						if (Directory.Exists(toPath))
						{
							// Deletes the folder recursively, with everything still inside it.
							Directory.Delete(toPath, true);
						}
					}
					else
					{
						if (File.Exists(toPath))
						{
							File.SetAttributes(toPath, FileAttributes.Normal);
							File.Delete(toPath);
						}
					}
				}
				else if (action.Type == Action.Change)
				{
					if (action.Asset.IsFolder)
					{
						// Nothing should happen here.
					}
					else
					{
						// A Change copies with overwrite exactly like a file Add.
						if (File.Exists(toPath))
							File.SetAttributes(toPath, FileAttributes.Normal);

						if (File.Exists(fromPath))
							File.SetAttributes(fromPath, FileAttributes.Normal);

						File.Copy(fromPath, toPath, true);
					}
				}
			}
		}
		else
		{
			throw new Exception("Nothing selected to commit");
		}
	}

	private static bool IsInsideFolder(string basePath, string path)
	{
		// An empty base means the current directory. Trailing separators are trimmed so both sides
		// compare in the same form.
		string baseFull = Path.GetFullPath(string.IsNullOrEmpty(basePath) ? "." : basePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
		string full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
		// The separator added after the base stops a sibling such as repo2 from counting as inside
		// repo. The comparison is ordinal and so case-sensitive.
		return full == baseFull || full.StartsWith(baseFull + Path.DirectorySeparatorChar, StringComparison.Ordinal);
	}

	private static void SaveCommitHistory(CommitHistory commitHistory, string commitHistoryPath)
	{
		string historyFile = System.IO.Path.Combine(commitHistoryPath, "history");
		// save record to history
		var serializer = new XmlSerializer(typeof(CommitHistory));
		// OpenWrite does not truncate, so the length is set to 0 first; otherwise a shorter XML
		// document would leave the tail of the old one in the file.
		using (var filestream = File.OpenWrite(historyFile))
		{
			filestream.SetLength(0); // empty your file first
			serializer.Serialize(filestream, commitHistory);
		}
	}

	#region Asset and commits utility methods

	// Get all files in a given directory recursively
	private static List<AssetItem> GetAllAssetsUnderPath(string path)
	{
		// The trailing separator makes the prefix removal below leave no leading separator in
		// relative paths.
		if (!path.EndsWith(Path.DirectorySeparatorChar.ToString()))
			path += Path.DirectorySeparatorChar;

		List<AssetItem> list = new List<AssetItem>();
		// GetAttributes throws if the path does not exist.
		FileAttributes attr = File.GetAttributes(path);

		if ((attr & FileAttributes.Directory) == FileAttributes.Directory)
		{
			// Now loop the top-level files and folders
			foreach (string file in Directory.GetFiles(path).Concat(Directory.GetDirectories(path)))
			{
				GetAllAssetsUnderPathRecursive(file, ref list);
			}
		}
		else
		{
			throw new ArgumentException("The provided path is not a directory", "path");
		}

		// Paths become relative and backslash-separated: with the folder /proj/Assets/, the file
		// /proj/Assets/Tex/a.png becomes Tex\a.png.
		list.ForEach(asset => asset.RelativePath = asset.RelativePath.Replace(path, "").Replace("/", "\\"));

		return list;

	}
	private static void GetAllAssetsUnderPathRecursive(string path, ref List<AssetItem> assetItemList)
	{
		// The substrings are checked against the whole path, so any file or folder whose path
		// contains one of them, such as a folder named history_old, is skipped with everything
		// below it. This also keeps the history file out of the scan.
		if (path.Contains("UnityVS") || path.Contains("history") || path.Contains("exportSettings") || path.Contains("settings.scc") || path.EndsWith(".DS_Store", StringComparison.OrdinalIgnoreCase))
			return;

		FileAttributes attr = File.GetAttributes(path);

		if ((attr & FileAttributes.Directory) == FileAttributes.Directory)
		{
			// Folders carry size 0 and a null hash, so on their own they can only produce Add or
			// Delete actions, never Change.
			assetItemList.Add(new AssetItem()
			{
				Name = new DirectoryInfo(path).Name,
				RelativePath = path,
				FileSize = 0,
				IsFolder = true,
				Hash = null
			});

			// Now loop the top-level files and folders
			foreach (string file in Directory.GetFiles(path).Concat(Directory.GetDirectories(path)))
			{
				GetAllAssetsUnderPathRecursive(file, ref assetItemList);
			}

		}
		else
		{
			FileInfo fileInfo = new FileInfo(path);

			assetItemList.Add(new AssetItem()
			{
				Name = fileInfo.Name,
				RelativePath = path,
				FileSize = fileInfo.Length,
				IsFolder = false,
				Hash = HashFile(path)
			});
		}
	}

	private static CommitRecord CreateDifferenceCommitRecord(List<AssetItem> originalAssets, List<AssetItem> changedAssets)
	{
		CommitRecord commitRecord = new CommitRecord();

		//new or updated assets
		foreach (AssetItem changedAsset in changedAssets)
		{
			// Assets are matched by relative path only. A path missing from the old state becomes
			// an Add, and a path whose hash or size differs becomes a Change.
			AssetItem originalAsset = originalAssets.FirstOrDefault(a => a.RelativePath == changedAsset.RelativePath);

			if (originalAsset == null)
			{
				commitRecord.Actions.Add(new CommitAction() { Asset = changedAsset, Type = Action.Add });
			}
			else if (originalAsset.Hash != changedAsset.Hash || originalAsset.FileSize != changedAsset.FileSize)
			{
				commitRecord.Actions.Add(new CommitAction() { Asset = changedAsset, Type = Action.Change });
			}

		}

		//deleted assets
		foreach (AssetItem originalAsset in originalAssets)
		{
			// Any old path with no counterpart on disk becomes a Delete carrying the old asset.
			AssetItem changedAsset = changedAssets.FirstOrDefault(a => a.RelativePath == originalAsset.RelativePath);

			if (changedAsset == null)
			{
				commitRecord.Actions.Add(new CommitAction() { Asset = originalAsset, Type = Action.Delete });
			}
		}

		return commitRecord;
	}

	private static List<AssetItem> BuildAssetsListFromHistory(CommitHistory history)
	{
		List<AssetItem> originalAssets = new List<AssetItem>();
		// Replays every record in version order: an Add appends the asset, a Delete removes all
		// entries for its path, and a Change updates the first entry with that path.
		foreach (CommitRecord commitRecord in history.CommitRecords.OrderBy(c => c.Version))
		{
			foreach (CommitAction action in commitRecord.Actions)
			{
				if (action.Type == Action.Add)
				{
					originalAssets.Add(action.Asset);
				}
				else if (action.Type == Action.Delete)
				{
					originalAssets.RemoveAll(a => a.RelativePath == action.Asset.RelativePath);
				}
				else if (action.Type == Action.Change)
				{
					// The matched item in the list is updated in place; these items come from the
					// history that was just deserialised.
					foreach (AssetItem originalAsset in originalAssets)
					{
						if (action.Asset.RelativePath == originalAsset.RelativePath)
						{
							originalAsset.FileSize = action.Asset.FileSize;
							originalAsset.Hash = action.Asset.Hash;
							break;
						}
					}
				}
			}
		}

		return originalAssets;
	}
	private static string HashFile(string filePath)
	{
		// FileShare.Read lets other readers keep the file open while it is hashed.
		using (FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
		{
			var sb = new StringBuilder();
			if (stream != null)
			{
				stream.Seek(0, System.IO.SeekOrigin.Begin);
				using (MD5 md5 = System.Security.Cryptography.MD5.Create())
				{
					byte[] hash = md5.ComputeHash(stream);
					foreach (byte b in hash)
						sb.Append(b.ToString("x2"));
				}

				stream.Seek(0, System.IO.SeekOrigin.Begin);
			}

			return sb.ToString();
		}
	}

	#endregion
}
