/*
 * Stand-in for the native Blu-ray authoring engine (an outside library, not rebuilt here). It keeps
 * what the writer gives it: titles (their stream files), menus (background movie, buttons with
 * position and overlay image) and the links between them. Its drives are the folders of the
 * disc-drive stand-in (stubs/DiscDrives). On write it copies every file it was given into
 * BDMV/STREAM of the drive folder and describes the disc (options, titles, menus, buttons, links)
 * in disc.txt there, reporting progress per stage; a progress callback that answers false cancels
 * the write (error 33). A failed call leaves its reason on the object it was called on.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// Keeps a disc layout in managed objects behind unmanaged handles: create allocates the struct and
/// stores in its state field a GCHandle to the object, of reads that object back, and release frees
/// both. Titles, menus and buttons are numbered in the order they are added, and a link is checked
/// against those counts when it is made, so it must come after what it names. write copies each
/// distinct file once into BDMV/STREAM of the drive folder, named by a five-digit counter plus its
/// extension (the second file, a.m2ts, becomes 00001.m2ts), then writes disc.txt. It asks the
/// progress callback before each copy and at each stage's start and end, and a false answer returns
/// E_CANCELLED. A failing writer call leaves its reason on the writer for getErrorInfo.
/// </summary>
internal static unsafe class engine
{
	public const int E_FAILED = 1, E_FILE_NOT_FOUND = 2, E_NO_DRIVE = 3, E_MEDIA_NOT_PRESENT = 4,
		E_MEDIA_WRITE_PROTECTED = 5, E_MEDIA_INCOMPATIBLE = 6, E_CANCELLED = 33;

	public enum LinkTarget { Title, Menu }

	/// <summary>Answers false to cancel.</summary>
	public delegate bool ProgressCallback(double stage_progress, uint stage, uint stage_count);
	public delegate void MessageCallback(string message);

	class Obj { public string error; }
	class MediumDrive : Obj { public string folder; }
	class Link
	{
		public LinkTarget target; public int index;
		public override string ToString() { return (target == LinkTarget.Title ? "title " : "menu ") + index; }
		public static string Of(Link link) { return link != null ? link.ToString() : "none"; }
	}
	class Title { public string[] streams; public Link end; }
	class Button { public string name; public Point position; public string overlay; public Link link; }
	class Menu { public string background; public List<Button> buttons = new List<Button>(); }
	class MediaWriter : Obj
	{
		public List<Title> titles = new List<Title>();
		public List<Menu> menus = new List<Menu>();
		public Link firstPlay;
	}

	static string language;

	static T* create<T>(Obj state) where T : unmanaged
	{
		T* p = (T*)Marshal.AllocHGlobal(sizeof(T));
		*p = default(T);
		((cs_object*)p)->state = GCHandle.ToIntPtr(GCHandle.Alloc(state));
		return p;
	}

	static void release(cs_object* obj)
	{
		GCHandle.FromIntPtr(obj->state).Free();
		Marshal.FreeHGlobal((IntPtr)obj);
	}

	static T of<T>(cs_object* obj) where T : Obj { return (T)GCHandle.FromIntPtr(obj->state).Target; }

	static int fail(Obj obj, int error, string reason) { obj.error = reason; return error; }

	public static string getErrorInfo(cs_object* obj) { return of<Obj>(obj).error; }

	public static int init_medium_system(string lang) { language = lang; return 0; }
	public static void release_medium_system() { language = null; }

	public static int getDriveCount(uint* count) { *count = (uint)DriveFolders.List().Count; return 0; }

	public static int getDriveInfo(uint index, out string name, out string product)
	{
		var folders = DriveFolders.List();
		name = index < folders.Count ? folders[(int)index] : null;
		product = "folder drive";
		return name != null ? 0 : E_NO_DRIVE;
	}

	static int mediaState(string folder)
	{
		switch (DriveFolders.State(folder))
		{
			case DriveFolders.MediaState.NotPresent: return E_MEDIA_NOT_PRESENT;
			case DriveFolders.MediaState.WriteProtected: return E_MEDIA_WRITE_PROTECTED;
			case DriveFolders.MediaState.Incompatible: return E_MEDIA_INCOMPATIBLE;
		}
		return 0;
	}

	public static int getMediaCapacity(string name, ulong* capacity)
	{
		int result = mediaState(name);
		if (result == 0) *capacity = DriveFolders.Capacity(name);
		return result;
	}

	public static int openMediumDrive(string name, cs_medium_drive** md)
	{
		if (!DriveFolders.List().Contains(Path.GetFullPath(name))) return E_NO_DRIVE;
		int result = mediaState(name);
		if (result != 0) return result;
		*md = create<cs_medium_drive>(new MediumDrive { folder = Path.GetFullPath(name) });
		(*md)->drive.obj = (*md)->obj;
		return 0;
	}

	public static cs_drive_handle* getDriveHandle(cs_medium_drive* md) { return &md->drive; }
	public static void releaseMediumDrive(cs_medium_drive* md) { release(&md->obj); }

	public static int createMediaWriter(cs_media_writer** writer)
	{
		*writer = create<cs_media_writer>(new MediaWriter());
		return 0;
	}

	public static void releaseMediaWriter(cs_media_writer* writer) { release(&writer->obj); }

	public static int addTitle(cs_media_writer* writer, string[] streams, int* title)
	{
		var w = of<MediaWriter>(&writer->obj);
		foreach (string stream in streams)
			if (!File.Exists(stream)) return fail(w, E_FILE_NOT_FOUND, "no such movie file: " + stream);
		w.titles.Add(new Title { streams = streams });
		*title = w.titles.Count - 1;
		return 0;
	}

	public static int addMenu(cs_media_writer* writer, string background, int* menu)
	{
		var w = of<MediaWriter>(&writer->obj);
		if (!File.Exists(background)) return fail(w, E_FILE_NOT_FOUND, "no such background movie: " + background);
		w.menus.Add(new Menu { background = background });
		*menu = w.menus.Count - 1;
		return 0;
	}

	public static int addButton(cs_media_writer* writer, int menu, string name, Point position, string overlay, int* button)
	{
		var w = of<MediaWriter>(&writer->obj);
		if (menu < 0 || menu >= w.menus.Count) return fail(w, E_FAILED, "no menu " + menu);
		if (overlay != null && !File.Exists(overlay)) return fail(w, E_FILE_NOT_FOUND, "no such overlay image: " + overlay);
		var buttons = w.menus[menu].buttons;
		buttons.Add(new Button { name = name, position = position, overlay = overlay });
		*button = buttons.Count - 1;
		return 0;
	}

	static Link link(MediaWriter w, LinkTarget target, int index)
	{
		int count = target == LinkTarget.Title ? w.titles.Count : w.menus.Count;
		return index >= 0 && index < count ? new Link { target = target, index = index } : null;
	}

	public static int linkButton(cs_media_writer* writer, int menu, int button, LinkTarget target, int index)
	{
		var w = of<MediaWriter>(&writer->obj);
		Link to = link(w, target, index);
		if (to == null || menu < 0 || menu >= w.menus.Count || button < 0 || button >= w.menus[menu].buttons.Count)
			return fail(w, E_FAILED, String.Format("cannot link button {0} of menu {1} to {2} {3}", button, menu, target, index));
		w.menus[menu].buttons[button].link = to;
		return 0;
	}

	public static int linkTitleEnd(cs_media_writer* writer, int title, LinkTarget target, int index)
	{
		var w = of<MediaWriter>(&writer->obj);
		Link to = link(w, target, index);
		if (to == null || title < 0 || title >= w.titles.Count)
			return fail(w, E_FAILED, String.Format("cannot link the end of title {0} to {1} {2}", title, target, index));
		w.titles[title].end = to;
		return 0;
	}

	public static int linkFirstPlay(cs_media_writer* writer, LinkTarget target, int index)
	{
		var w = of<MediaWriter>(&writer->obj);
		Link to = link(w, target, index);
		if (to == null) return fail(w, E_FAILED, String.Format("cannot play {0} {1} first", target, index));
		w.firstPlay = to;
		return 0;
	}

	public static int write(cs_media_writer* writer, cs_drive_handle* drive, string label, bool eject,
		ProgressCallback progress, MessageCallback message)
	{
		var w = of<MediaWriter>(&writer->obj);
		string folder = of<MediumDrive>(&drive->obj).folder;
		int result = mediaState(folder);
		if (result != 0) return fail(w, result, "the media in " + folder + " cannot be written");
		var files = new List<string>();
		foreach (var title in w.titles) files.AddRange(title.streams);
		foreach (var menu in w.menus)
		{
			files.Add(menu.background);
			foreach (var button in menu.buttons) if (button.overlay != null) files.Add(button.overlay);
		}
		var copied = new Dictionary<string, string>();
		message("Copying movies");
		Directory.CreateDirectory(Path.Combine(folder, "BDMV", "STREAM"));
		for (int i = 0; i < files.Count; i++)
		{
			if (!progress((double)i / files.Count, 1, 2)) return fail(w, E_CANCELLED, "cancelled");
			if (copied.ContainsKey(files[i])) continue;
			string name = "BDMV/STREAM/" + copied.Count.ToString("00000") + Path.GetExtension(files[i]);
			File.Copy(files[i], Path.Combine(folder, name), true);
			copied[files[i]] = name;
		}
		if (!progress(1.0, 1, 2)) return fail(w, E_CANCELLED, "cancelled");
		message("Writing menus and links");
		if (!progress(0.0, 2, 2)) return fail(w, E_CANCELLED, "cancelled");
		var text = new StringBuilder();
		text.AppendFormat("Blu-ray disc \"{0}\"\nlanguage: {1}\neject when written: {2}\nfirst play: {3}\n",
			label, language, eject ? "yes" : "no", Link.Of(w.firstPlay));
		for (int t = 0; t < w.titles.Count; t++)
		{
			text.AppendFormat("title {0}:", t);
			foreach (string stream in w.titles[t].streams) text.AppendFormat(" {0} ({1})", copied[stream], stream);
			text.AppendFormat("\n  at end: {0}\n", Link.Of(w.titles[t].end));
		}
		for (int m = 0; m < w.menus.Count; m++)
		{
			text.AppendFormat("menu {0}: background {1} ({2})\n", m, copied[w.menus[m].background], w.menus[m].background);
			foreach (var b in w.menus[m].buttons)
				text.AppendFormat("  button {0} at {1},{2}, overlay {3} -> {4}\n", b.name, b.position.X, b.position.Y,
					b.overlay != null ? copied[b.overlay] : "none", Link.Of(b.link));
		}
		File.WriteAllText(Path.Combine(folder, "disc.txt"), text.ToString());
		if (!progress(1.0, 2, 2)) return fail(w, E_CANCELLED, "cancelled");
		return 0;
	}
}
