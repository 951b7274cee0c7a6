using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Camera.Common
{
	/// <summary>
	///     A set of files snapshot, so that the files can be restored to the snapshotted state.
	///     Not a transaction - files are assumed to stay unchanged between Capture and Restore.
	///     Restore copies captured data back only if the current content differs from the captured one.
	/// </summary>
	internal sealed class FileSetBackup
	{
		private readonly KeyValuePair<string, byte[]>[] files;

		private FileSetBackup(KeyValuePair<string, byte[]>[] files)
		{
			this.files = files;
		}

		/// <summary>
		///     Reads content of all specified files.
		///     Files are specified by full paths, not existing files are captured as missing.
		/// </summary>
		public static FileSetBackup Capture(params string[] fullPaths)
		{
			return new FileSetBackup(fullPaths.Select(path => new KeyValuePair<string, byte[]>(path, ReadOrNull(path))).ToArray());
		}

		/// <summary>
		///     Restores files in order of path specification; files captured as missing are deleted.
		///     All files are attempted to be restored even if previous attempts failed, no atomic guarantees at all.
		/// </summary>
		public void Restore()
		{
			var exceptions = new List<Exception>();
			foreach (var file in files)
			{
				// A file whose current content already matches the snapshot is skipped, so it is
				// not rewritten.
				if (IsUnchanged(file.Key, file.Value))
				{
					continue;
				}
				// Each file gets its own try, so one failure does not stop the rest from being
				// restored.
				try
				{
					if (file.Value == null)
					{
						file.Key.DeleteFileAtomically();
					}
					else
					{
						file.Key.WriteBytesAtomically(file.Value);
					}
				}
				catch (Exception e)
				{
					exceptions.Add(new IOException("Couldn't restore " + file.Key, e));
				}
			}
			// All failures are reported together after every file has been attempted.
			if (exceptions.Any())
			{
				throw new AggregateException(exceptions);
			}
		}

		/// <summary>
		/// Missing on both sides counts as unchanged. If the file can't be read, the answer is
		/// false, so a restore is still attempted.
		/// </summary>
		private static bool IsUnchanged(string fullPath, byte[] captured)
		{
			try
			{
				var current = ReadOrNull(fullPath);
				return
					current != null
						? captured != null && current.SequenceEqual(captured)
						: captured == null;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Only a missing file or folder maps to null. Any other read error propagates, so Capture
		/// can throw.
		/// </summary>
		private static byte[] ReadOrNull(string fullPath)
		{
			try
			{
				return fullPath.ReadAllBytesAllowingReplace();
			}
			catch (Exception e) when (e is FileNotFoundException || e is DirectoryNotFoundException)
			{
				return null;
			}
		}
	}
}
