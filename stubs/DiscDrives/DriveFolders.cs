/*
 * Stand-in for the optical drives and their media (a device, not rebuilt here). Each drive is a
 * folder; the setting MELVIMEX_DRIVES (environment variable, or set by the start from its
 * argument) lists the folders, separated by ';'. The media state comes from the folder: no folder
 * means no media; a file WRITE_PROTECTED in it means write-protected media; a file INCOMPATIBLE
 * means incompatible media. Its capacity is the free space of the disk that holds it. A disc
 * writer's authoring stand-in puts what it writes into the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;

static class DriveFolders
{
	public const string Setting = "MELVIMEX_DRIVES";

	public enum MediaState { Ready, NotPresent, WriteProtected, Incompatible }

	public static List<string> List()
	{
		var folders = new List<string>();
		string value = Environment.GetEnvironmentVariable(Setting);
		if (value != null)
			foreach (string folder in value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
				folders.Add(Path.GetFullPath(folder));
		return folders;
	}

	public static MediaState State(string folder)
	{
		if (!Directory.Exists(folder)) return MediaState.NotPresent;
		if (File.Exists(Path.Combine(folder, "WRITE_PROTECTED"))) return MediaState.WriteProtected;
		if (File.Exists(Path.Combine(folder, "INCOMPATIBLE"))) return MediaState.Incompatible;
		return MediaState.Ready;
	}

	public static ulong Capacity(string folder)
	{
		return (ulong)new DriveInfo(Path.GetPathRoot(Path.GetFullPath(folder))).AvailableFreeSpace;
	}
}
