/*
 * Stand-in for the DVD-Video authoring and burning engine (the native vbc_dvdwriter library that
 * DVDWriter's Module1 imports): its start and shutdown, its devices (the drive folders of
 * stubs/DiscDrives), and its project: titles imported from movie files, menu pages with their
 * background movie and overlay image, buttons with their colours and links, where each title goes
 * when it ends, and the burn. It keeps what it is given; the burn copies the movies, backgrounds
 * and overlays into the drive folder's VIDEO_TS folder and writes DISC.txt there, a readable
 * description of the titles, menus, buttons and links, reporting progress over its three steps
 * and stopping (error 33) when the progress callback answers nonzero.
 * Handles: a device is its index plus 1; a project (and its menu root) a GCHandle; a title its
 * project and number; a menu page its number. Every call returns 0 or an error code, whose text
 * GetNativeText gives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

static unsafe class DVDAuthoring
{
    public const int BadArgument = 1, FileNotFound = 2, NoSuchDevice = 5, NoMedia = 7,
        WriteProtected = 8, Incompatible = 9, Cancelled = 33;

    sealed class Title { public int Number; public List<string> Streams = new List<string>(); public int? End; }
    sealed class Menu { public int Number; public ToHandle.ToTp Kind; public string Background, Overlay; }

    sealed class Project
    {
        public string Work;
        public HpHandle.VideoStandard Standard;
        public HpHandle.Callbacks Callbacks;
        public List<Title> Titles = new List<Title>();
        public List<Menu> Menus = new List<Menu>();
        public List<RrItem> Buttons = new List<RrItem>();
        public bool SkipMenu;
    }

    static string lastError = "";
    static uint language;
    static readonly Dictionary<string, bool> eject = new Dictionary<string, bool>();

    static int Fail(int code, string text)
    {
        lastError = text;
        return code;
    }

    static string Text(PwHandle* text) => text == null || text->text == null ? null : new string(text->text);
    static string Text(char* text) => text == null ? null : new string(text);
    static Project Of(nint handle) => handle == 0 ? null : GCHandle.FromIntPtr(handle).Target as Project;

    static string Folder(nint device)
    {
        var folders = DriveFolders.List();
        return device > 0 && device <= folders.Count ? folders[(int)device - 1] : null;
    }

    public static int NativeStartup()
    {
        lastError = "";
        return 0;
    }

    public static void NativeTerminate()
    {
        eject.Clear();
    }

    public static int SetNativeOption(uint option)
    {
        language = option;
        return 0;
    }

    public static int GetNativeText(uint length, sbyte* text)
    {
        byte[] bytes = Encoding.ASCII.GetBytes(lastError);
        int n = Math.Min(bytes.Length, (int)length - 1);
        for (int i = 0; i < n; i++) text[i] = (sbyte)bytes[i];
        text[n] = 0;
        return 0;
    }

    public static int FreeNativeString(PwHandle* text)
    {
        Marshal.FreeHGlobal((IntPtr)text->text);
        text->text = null;
        return 0;
    }

    public static int ValidatePath(PwHandle* path)
    {
        string file = Text(path);
        return file != null && File.Exists(file) ? 0 : Fail(FileNotFound, "file not found: " + file);
    }

    // Devices.

    public static int GetDeviceCount(uint* count)
    {
        *count = (uint)DriveFolders.List().Count;
        return 0;
    }

    public static int SelectNativeDevice(uint index, DeviceContext* device)
    {
        if (index >= DriveFolders.List().Count) return Fail(NoSuchDevice, "no drive at index " + index);
        device->value = (nint)index + 1;
        return 0;
    }

    public static int ReleaseDevice(DeviceContext* device)
    {
        return Folder(device->value) == null ? Fail(NoSuchDevice, "no such drive") : 0;
    }

    public static int GetDeviceName(DeviceContext* device, PwHandle* name)
    {
        string folder = Folder(device->value);
        if (folder == null) return Fail(NoSuchDevice, "no such drive");
        name->text = (char*)Marshal.StringToHGlobalUni(folder);
        return 0;
    }

    public static int GetDeviceStrings(DeviceContext* device, PwHandle* first, PwHandle* second, PwHandle* third)
    {
        if (Folder(device->value) == null) return Fail(NoSuchDevice, "no such drive");
        first->text = (char*)Marshal.StringToHGlobalUni("stand-in");
        second->text = (char*)Marshal.StringToHGlobalUni("drive folder");
        third->text = (char*)Marshal.StringToHGlobalUni("1.0");
        return 0;
    }

    public static int QueryDeviceStatus(DeviceStatus* status)
    {
        string folder = Folder(status->device);
        if (folder == null) return Fail(NoSuchDevice, "no such drive");
        status->media = (int)DriveFolders.State(folder);
        return 0;
    }

    public static int GetDeviceCapacity(DeviceContext* device, ulong* capacity)
    {
        string folder = Folder(device->value);
        if (folder == null) return Fail(NoSuchDevice, "no such drive");
        if (DriveFolders.State(folder) == DriveFolders.MediaState.NotPresent) return Fail(NoMedia, "no media in " + folder);
        *capacity = DriveFolders.Capacity(folder);
        return 0;
    }

    public static int SetDeviceOption(DeviceContext* device, bool enabled)
    {
        string folder = Folder(device->value);
        if (folder == null) return Fail(NoSuchDevice, "no such drive");
        eject[folder] = enabled;
        return 0;
    }

    // The project.

    public static int CreateHp(PwHandle* path, HpHandle.VideoStandard first, HpHandle.Callbacks second, HpHandle* project)
    {
        var x = new Project { Work = Text(path), Standard = first, Callbacks = second };
        project->value = GCHandle.ToIntPtr(GCHandle.Alloc(x));
        return 0;
    }

    public static int ReleaseQx(QxHandle* handle)
    {
        if (Of(handle->value) == null) return Fail(BadArgument, "not a project");
        GCHandle.FromIntPtr(handle->value).Free();
        handle->value = 0;
        return 0;
    }

    public static int SetHpFlag(HpHandle* project, bool flag)
    {
        Of(project->value).SkipMenu = flag;
        return 0;
    }

    /// <summary>Imports a movie file: a new title when value holds none yet, else one more stream of it.</summary>
    public static int GetHpTt(HpHandle* project, PwHandle* path, TtHandle* value)
    {
        var x = Of(project->value);
        string file = Text(path);
        if (file == null || !File.Exists(file)) return Fail(FileNotFound, "file not found: " + file);
        if (value->number == 0)
        {
            x.Titles.Add(new Title { Number = x.Titles.Count + 1 });
            value->project = project->value;
            value->number = x.Titles.Count;
        }
        x.Titles[value->number - 1].Streams.Add(file);
        return 0;
    }

    public static int GetTtItem(TtHandle* handle, uint index, TiHandle* item)
    {
        if (handle->number == 0 || index != 0) return Fail(BadArgument, "no title " + index + " in this title set");
        item->project = handle->project;
        item->number = handle->number;
        return 0;
    }

    public static int GetHpRf(HpHandle* project, RfHandle* value)
    {
        value->value = project->value;
        return 0;
    }

    public static int CreateRfTo(RfHandle* handle, ToHandle.ToTp kind, ToHandle* value)
    {
        var x = Of(handle->value);
        var menu = new Menu { Number = x.Menus.Count, Kind = kind, Background = Text(value->background), Overlay = Text(value->overlay) };
        if (menu.Background != null && !File.Exists(menu.Background)) return Fail(FileNotFound, "file not found: " + menu.Background);
        if (menu.Overlay != null && !File.Exists(menu.Overlay)) return Fail(FileNotFound, "file not found: " + menu.Overlay);
        x.Menus.Add(menu);
        value->value = menu.Number;
        return 0;
    }

    static bool Valid(Project x, int target) => target > 0 ? target <= x.Titles.Count : -target < x.Menus.Count;

    public static int AddHpRr(HpHandle* project, RrItem* item)
    {
        var x = Of(project->value);
        if (item->menu < 0 || item->menu >= x.Menus.Count || !Valid(x, item->link)) return Fail(BadArgument, "button on a missing menu or to a missing target");
        x.Buttons.Add(*item);
        return 0;
    }

    public static int AddTiTl(TiHandle* handle, TlHandle* value)
    {
        var x = Of(handle->project);
        if (handle->number < 1 || handle->number > x.Titles.Count || !Valid(x, value->target)) return Fail(BadArgument, "link of a missing title or to a missing target");
        x.Titles[handle->number - 1].End = value->target;
        return 0;
    }

    // The burn.

    static string Target(int target) => target > 0 ? "title " + target : "menu " + -target;

    /// <summary>Burns the project into the drive folder under the volume label given as path.</summary>
    public static int RunHpOnDevice(HpHandle* project, DeviceContext* device, PwHandle* path)
    {
        var x = Of(project->value);
        string folder = Folder(device->value);
        if (folder == null) return Fail(NoSuchDevice, "no such drive");
        switch (DriveFolders.State(folder))
        {
            case DriveFolders.MediaState.NotPresent: return Fail(NoMedia, "no media in " + folder);
            case DriveFolders.MediaState.WriteProtected: return Fail(WriteProtected, "media write-protected in " + folder);
            case DriveFolders.MediaState.Incompatible: return Fail(Incompatible, "media incompatible in " + folder);
        }
        string disc = Path.Combine(folder, "VIDEO_TS");
        Directory.CreateDirectory(disc);
        var text = new StringBuilder();
        text.AppendFormat("DVD-Video \"{0}\", {1}\n", Text(path), x.Standard);
        text.AppendFormat("first play: {0}\n", x.SkipMenu || x.Menus.Count == 0 ? "title 1" : "menu 0");
        eject.TryGetValue(folder, out bool ejecting);
        text.AppendFormat("eject after writing: {0}\n", ejecting ? "yes" : "no");

        // Step 1: the titles; step 2: the menus' backgrounds and overlays; step 3: the description.
        var titleFiles = new List<KeyValuePair<string, string>>();
        foreach (var title in x.Titles)
        {
            var names = new List<string>();
            for (int i = 0; i < title.Streams.Count; i++)
            {
                string name = string.Format("TITLE{0:00}_{1}{2}", title.Number, i, Path.GetExtension(title.Streams[i]));
                titleFiles.Add(new KeyValuePair<string, string>(title.Streams[i], name));
                names.Add(name);
            }
            text.AppendFormat("title {0}: {1}; then {2}\n", title.Number, string.Join(", ", names), title.End.HasValue ? Target(title.End.Value) : "stop");
        }
        var menuFiles = new List<KeyValuePair<string, string>>();
        foreach (var menu in x.Menus)
        {
            string background = menu.Background == null ? null : string.Format("MENU{0:00}_BACKGROUND{1}", menu.Number, Path.GetExtension(menu.Background));
            string overlay = menu.Overlay == null ? null : string.Format("MENU{0:00}_OVERLAY{1}", menu.Number, Path.GetExtension(menu.Overlay));
            if (background != null) menuFiles.Add(new KeyValuePair<string, string>(menu.Background, background));
            if (overlay != null) menuFiles.Add(new KeyValuePair<string, string>(menu.Overlay, overlay));
            text.AppendFormat("menu {0} ({1}): background {2}, overlay {3}\n", menu.Number, menu.Kind, background ?? "none", overlay ?? "none");
            foreach (var b in x.Buttons)
            {
                if (b.menu == menu.Number)
                    text.AppendFormat("  button {0},{1} {2}x{3} colours {4:X6} {5:X6} {6:X6} -> {7}\n", b.left, b.top, b.width, b.height, b.color1, b.color2, b.color3, Target(b.link));
            }
        }
        int result = Copy(x, 1, titleFiles, disc);
        if (result == 0) result = Copy(x, 2, menuFiles, disc);
        if (result != 0) return result;
        Message(x, "Writing the disc description");
        File.WriteAllText(Path.Combine(disc, "DISC.txt"), text.ToString());
        return Progress(x, 3, 1.0);
    }

    static void Message(Project x, string text)
    {
        fixed (char* t = text) ((delegate*<void*, char*, void>)x.Callbacks.message)(x.Callbacks.context, t);
    }

    static int Progress(Project x, uint step, double value)
    {
        if (0 != ((delegate*<void*, uint, uint, double, int>)x.Callbacks.progress)(x.Callbacks.context, step, 3, value))
            return Fail(Cancelled, "cancelled");
        return 0;
    }

    static int Copy(Project x, uint step, List<KeyValuePair<string, string>> files, string disc)
    {
        long total = 0, done = 0;
        foreach (var f in files) total += new FileInfo(f.Key).Length;
        var buffer = new byte[65536];
        foreach (var f in files)
        {
            Message(x, "Writing " + f.Value);
            using (var source = File.OpenRead(f.Key))
            using (var target = File.Create(Path.Combine(disc, f.Value)))
            {
                for (int n; (n = source.Read(buffer, 0, buffer.Length)) > 0; )
                {
                    target.Write(buffer, 0, n);
                    done += n;
                    int result = Progress(x, step, (double)done / total);
                    if (result != 0) return result;
                }
            }
        }
        return Progress(x, step, 1.0);
    }
}
