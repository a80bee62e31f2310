#pragma warning disable 1591

using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace AudioPlayback {

    #region Engine
    public sealed partial class Engine {

        public static bool IsDebugMode {
            get {
#if DEBUG
                return true;
#else
                return false;
#endif
            }
        }

        public static void SetDllDir() {
            string codec_dir = getCodecDirPath();
            string plugin_dir = getPluginDirPath();
            string path = Environment.GetEnvironmentVariable(
                "PATH", EnvironmentVariableTarget.Process);
            Environment.SetEnvironmentVariable(
                "PATH", string.Join(Path.PathSeparator.ToString(), codec_dir, plugin_dir,
                       Path.Combine(Path.GetDirectoryName(
                           Assembly.GetExecutingAssembly().Location),
                           "DVDWriter" + Path.DirectorySeparatorChar),
                       Path.Combine(Path.GetDirectoryName(
                           Assembly.GetExecutingAssembly().Location),
                           "BDWriter" + Path.DirectorySeparatorChar), path),
                           EnvironmentVariableTarget.Process);
        }

        /// <summary>
        /// Starts the engine on the host's window: the engine lock and the plug-in lists, the
        /// folders the plug-ins' own libraries are found in, Direct3D (the drawing resources'
        /// lost/reset broadcast, the device and its capabilities, the DXVA decoder budget from the
        /// GPU), the engine's shaders and textures, the sound output, and the plug-ins found.
        /// The engine draws only into its own render targets, so the device's back buffer is
        /// never shown and is the smallest there is.
        /// </summary>
        public static unsafe void initialize(IntPtr parent_hwnd) {
            s_mutex = new Object();
            s_parent_hwnd = parent_hwnd;
            s_forceFallBackType = new List<string>();
            s_file_source_list = new List<FileSourcePluginFactory>();
            s_text_source_list = new List<TextSourcePluginFactory>();
            s_effect_list = new List<EffectPluginFactory>();
            s_cap_list = new List<CaptorPluginFactory>();
            CultureInfo = CultureInfo.CurrentUICulture;
            SetDllDir();
            DrawingResourceManager.initialize();
            Drawing.initialize(parent_hwnd, 1, 1);
            DXVASchedule.initialize();
            resource = new EngineResource();
            s_soundout_ex = new DSSoundOut((WindowHandle*)parent_hwnd.ToPointer());
            UpdatePluginLists();
        }

        /// <summary>
        /// Stops what initialize started, in the reverse order; a start that stopped half way
        /// stops as far as it went.
        /// </summary>
        public static void uninitialize() {
            s_plugin_resource = null;
            IDisposable sound_out = s_soundout_ex as IDisposable;
            if(sound_out != null) {
                sound_out.Dispose();
            }
            s_soundout_ex = null;
            resource = null;
            if(Drawing.D3D9_GetDeviceIntPtr() != IntPtr.Zero) {
                Drawing.uninitialize();
            }
            DrawingResourceManager.uninitialize();
        }

        public static System.Collections.Generic.IList<CaptorPluginFactory> CaptorPluginList {
            get { return s_cap_list.AsReadOnly(); }
        }

        public static bool verifyDevice() {
            bool result = false;
            if(Drawing.isDeviceLost()) {
                try {
                    Lock();
                    result = Drawing.resetDevice();
                }
                finally {
                    Unlock();
                }
            }
            else {
                result = true;
            }
            return result;
        }

        public static bool isDeviceLost() {
            return Drawing.isDeviceLost();
        }

        public static Graph CreateGraph() {
            Graph g = new Graph();
            g.SetPluginResource(s_plugin_resource);
            AudioSetting setting = getSoundOutAudioSetting();
            g.audioSetting = setting;
            return g;
        }

        public static FileSourceElement CreateFileSourceElement(
            string path, int fall_back_level, bool? use_integrated_codec)
        {
            string extension = Path.GetExtension(path);
            if(extension.Length >= 1
                && extension[0] == '.')
            {
                extension = extension.Remove(0, 1);
            }
            List<FileSourcePluginFactory> list =
                new List<FileSourcePluginFactory>();

            extension = extension.ToLower();

            bool force_fallback = false;
            if(isForceFallBackFileType(path)) {
                if(fall_back_level == 0) {
                    force_fallback = true;
                }
                else {
                    return null;
                }
            }

            foreach(FileSourcePluginFactory child in s_file_source_list) {
                Debug.Assert(child.ExtList != null);
                if(child.ExtList != null) {
                    foreach(string ext in child.ExtList) {
                        if(extension == ext.ToLower()) {
                            list.Add(child);
                        }
                    }
                }
            }

            bool isIntegratedCodec =
                (IntegratedCodecManager.decodeMode != IntegratedCodecManager.DecodeMode.Disabled);
            if(use_integrated_codec != null) {
                isIntegratedCodec = (bool)use_integrated_codec;
            }
            list.Sort(new FileSourcePluginFactoryComparer(isIntegratedCodec));

            FileSourceElement e = null;
            if(force_fallback) {
                if(list.Count > 0) {
                    e = (FileSourceElement)list[list.Count - 1].CreateInstance();
                    e.fileUri = path;
                }
            }
            else if(list.Count > fall_back_level) {
                e = (FileSourceElement)list[fall_back_level].CreateInstance();
                e.fileUri = path;
            }
            IForceIntegratedCodecState s =
                (e as IForceIntegratedCodecState);
            if(s != null) {
                s.UseIntegratedCodec = use_integrated_codec;
            }
            return e;
        }

        public static FileSourceElement CreateFileSourceElement(
            string path, int fall_back_level)
        {
            return CreateFileSourceElement(path, fall_back_level, null);
        }

        public static TextSourceElement CreateTextSourceElement() {
            foreach(TextSourcePluginFactory p in s_text_source_list) {
                Element e = (Element)p.CreateInstance();
                return (e as TextSourceElement);
            }
            return null;
        }

        public static EffectElement CreateEffectElement(string char_code) {
            foreach(EffectPluginFactory p in s_effect_list.AsReadOnly()) {
                if(p.charCode == char_code) {
                    Element e = (Element)p.CreateInstance();
                    return (e as EffectElement);
                }
            }
            return null;
        }

        public static CaptureGraph CreateCaptureGraph() {
            CaptureSourceElement e = null;
            CaptureGraph g = null;
            if(s_cap_list != null) {
                foreach(CaptorPluginFactory p in s_cap_list) {
                    Element tmp = (Element)p.CreateInstance();
                    e = (tmp as CaptureSourceElement);
                    if(e != null) {
                        g = new CaptureGraph(e);
                        break;
                    }
                }
            }
            return g;
        }

        public static unsafe void String2string(MarshalAnsiString* to, string from) {
            System.IntPtr ptr = System.Runtime.InteropServices
                .Marshal.StringToHGlobalAnsi(from);
            Unmanaged.MarshalAnsi0(to);
            Unmanaged.MarshalAnsi1(to, (sbyte*)ptr.ToPointer());
            System.Runtime.InteropServices.Marshal.FreeHGlobal(ptr);
        }

        public static unsafe void String2wstring(MarshalUni* to, string from) {
            System.IntPtr ptr =
                System.Runtime.InteropServices.Marshal.
                    StringToHGlobalUni(from);
            Unmanaged.MarshalUni0(to);
            Unmanaged.MarshalUni1(to, (char*)ptr.ToPointer());
            System.Runtime.InteropServices.Marshal.FreeHGlobal(ptr);
        }

        public static void Lock() {
            System.Threading.Monitor.Enter(s_mutex);
        }

        public static void Unlock() {
            System.Threading.Monitor.Exit(s_mutex);
        }

        // pluginfactories
        public static void UpdatePluginLists() {
            Debug.Log("# Plugin Assembly");
            get_assemblies();
            Debug.Log("\n# VisualFileSource Plugin");
            get_pluginlist(s_file_source_list, typeof(FileSourceElement));
            Debug.Log("\n# VisualTextSource Plugin");
            get_pluginlist(s_text_source_list, typeof(TextSourceElement));
            Debug.Log("\n# VisualEffect Plugin");
            get_pluginlist(s_effect_list, typeof(EffectElement));
            Debug.Log("\n# Captor Plugin");
            get_pluginlist(s_cap_list, typeof(CaptureSourceElement));
            s_plugin_resource = (new Graph()).CreatePluginResource();
        }

        public static System.Collections.Generic.IList<FileSourcePluginFactory> FileSourcePluginList {
            get { return s_file_source_list.AsReadOnly(); }
        }

        public static System.Collections.Generic.IList<TextSourcePluginFactory> TextSourcePluginList {
            get { return s_text_source_list.AsReadOnly(); }
        }

        public static System.Collections.Generic.IList<EffectPluginFactory> VisualEffectPluginList {
            get { return s_effect_list.AsReadOnly(); }
        }

        public static IntPtr getParentHWND() {
            return s_parent_hwnd;
        }

        public static void soundStart(Object graph) {
            if(s_soundout_ex != null) {
                s_soundout_ex.start(graph);
            }
        }

        public static void soundOut(Object graph, AudioPacket packet) {
            if(packet != null
                && s_soundout_ex != null)
            {
                packet.bufferableTime = 1000000000L;   // the output may hold a second ahead: a burst of packets is kept whole
                s_soundout_ex.soundOut(graph, packet);
            }
        }

        public static void soundStop(Object graph) {
            if(s_soundout_ex != null) {
                s_soundout_ex.stop(graph);
            }
        }

        public static void soundReset(Object graph) {
            if(s_soundout_ex != null) {
                AudioPacket p = new AudioPacket();
                p.needReset = true;
                p.sampleCount = 0;
                s_soundout_ex.soundOut(graph, p);
            }
        }

        public static AudioSetting getSoundOutAudioSetting() {
            if(s_soundout_ex != null) {
                return s_soundout_ex.getAudioSetting();
            }
            else {
                AudioSetting setting = new AudioSetting();
                setting.bitPerSample = 16;
                setting.numChannels = 2;
                setting.samplesPerSec = 44100;
                return setting;
            }
        }

        public static InternalResolutionSetting ResolutionSetting {
            get {
                return s_resolution_setting;
            }
            set {
                s_resolution_setting = value;
            }
        }

        public static InternalResolutionSetting DefaultResolutionSetting {
            get {
                return s_default_resolution_setting;
            }
            set {
                s_default_resolution_setting = value;
            }
        }

        public static InternalResolutionSetting FullScreenResolutionSetting {
            get {
                return s_fs_resolution_setting;
            }
            set {
                s_fs_resolution_setting = value;
            }
        }

        public static bool moduleTest() {
            return true;
        }

        public static string getExeDirPath() {
            return Path.GetDirectoryName(
                Assembly.GetExecutingAssembly().Location);
        }

        public static string getPluginDirPath() {
            return Path.Combine(Path.GetDirectoryName(
                Assembly.GetExecutingAssembly().Location), "plugins")
                + Path.DirectorySeparatorChar;
        }

        public static string getCodecDirPath() {
            return Path.Combine(Path.GetDirectoryName(
                Assembly.GetExecutingAssembly().Location), "DravoNia.Codec")
                + Path.DirectorySeparatorChar;
        }

        public static void resetCurrentDir() {
            try {
                Directory.SetCurrentDirectory(getExeDirPath());
            }
            catch(Exception) {
            }
        }

        public static bool ValidWidth(int width) {
            return !(width < 1 ||
                            2048 < width);
        }

        public static bool ValidHeight(int height) {
            return !(height < 1 ||
                            2048 < height);
        }

        public static bool ValidFPS(double fps) {
            return (FrameRateMinFPS <= fps
                && fps <= FrameRateMaxFPS)? true: false;
        }

        public static bool isFallBackVideoFileType(string path) {
            string ext = Path.GetExtension(path).ToLower();
            return (   ext == ".mov"
                    || ext == ".m4v");
        }

        public static bool isFallBackAudioFileType(string path) {
            return (Path.GetExtension(path).ToLower() == ".m4a");
        }

        public static bool isForceFallBackFileType(string path) {
            string ext = Path.GetExtension(path).ToLower();
            foreach(string str in s_forceFallBackType) {
                if(ext == str) {
                    return true;
                }
            }
            return false;
        }

        public static void setForceFallBackFileType(string ext,
                                                           bool force_fallback)
        {
            bool result = true;
            string ext_lower = ext.ToLower();
            if(force_fallback) {
                s_forceFallBackType.Add(ext_lower);
            }
            else {
                while(result == s_forceFallBackType.Remove(ext_lower)) {
                }
            }
        }

        public static void setCashDir(string dir) {
            s_cashDir = dir;
        }

        public static string getCashDir() {
            return s_cashDir;
        }

        public static string getStringHash(string src_path) {
            string dest = null;
            byte[] src =Encoding.UTF8.GetBytes(src_path.ToLower());
            byte[] filesize = BitConverter.GetBytes(new FileInfo(src_path).Length);
            byte[] buff = new byte[filesize.Length + src.Length];
            src.CopyTo(buff, 0);
            filesize.CopyTo(buff, src.Length);
            using(MD5CryptoServiceProvider m = new MD5CryptoServiceProvider()) {
                dest =BitConverter.ToString(m.ComputeHash(buff)).ToLower().Replace("-","");
            }
            return dest;
        }

        public static string getCashFilePath(string src_path) {
            string extension = Path.GetExtension(src_path).ToLower();
            string ext = ".png";      //default png
            if(extension == ".jpg" || extension == ".jpeg") {
                ext = ".jpg";
            }
            string dest_path = Path.Combine(s_cashDir, getStringHash(src_path) + ".dravonia" + ext);
            return dest_path;
        }


        public static BackgroundDispatcher bgDispatcher { 
            get
            {
                if(s_background_dispatcher != null) {
                    return s_background_dispatcher;
                }
                s_background_dispatcher =
                    new BackgroundDispatcher("Engine");
                return s_background_dispatcher;
            }
        }

        public class PluginInfo2 {
            public string Name;
            public string Auth;
            public int Version;
        }
        #region enum

        public enum InternalResolutionSetting {
            FULL = 0,
            LIMIT720P = 1,
        }

        #endregion

        #region publicmember

        public static bool needConvertingDurationForNoMovieSource = false;

        public static CultureInfo CultureInfo;

        public static int ResolutionMinWidth = 0;
        public static int ResolutionMaxWidth = 2048;
        public static int ResolutionMinHeight = 0;
        public static int ResolutionMaxHeight = 2048;

        public static double FrameRateMinFPS = 1.0;
        public static double FrameRateMaxFPS = 60.0;


        public static int SamplesPerSec = 44100;
        public static int BitPerSample = 16;
        public static int NumChannels = 2;
        public static int NumChannels5p1 = 6;

        public static bool deauthorizePenPressure;

        public static EngineResource resource;
        #endregion

        #region privatemethod
        // the assemblies scanned for plug-ins: the engine's own and each one in the plug-in folder
        private static void get_assemblies() {
            s_assemblies = new List<Assembly>();
            s_assemblies.Add(Assembly.GetExecutingAssembly());
            string dir = getPluginDirPath();
            if(Directory.Exists(dir)) {
                foreach(string path in Directory.GetFiles(dir, "*.dll")) {
                    try {
                        Assembly asm = Assembly.LoadFrom(path);
                        s_assemblies.Add(asm);
                        Debug.Log(" " + asm.FullName);
                    }
                    catch(Exception) {
                    }
                }
            }
        }

        private static void get_pluginlist(List<FileSourcePluginFactory> factories,
                                                     Type targetType)
        {
            FileSourcePluginFactory factory = null;
            factories.Clear();
            foreach(Assembly asm in s_assemblies) {
                foreach(Type type in asm.GetTypes()) {
                    if(type.IsClass
                        && type.IsPublic
                        && !type.IsAbstract
                        && type.IsSubclassOf(targetType))
                    {
                        try {
                            factory = Module1.CreateFileSourceFactory(
                                asm, type);
                            factories.Add(factory);
                            Debug.Log(string.Format(
                                " auth: {0,-16} | name: {1,-24} | ver: {2}.{3}.{4}",
                                factory.Info.Auth, factory.Info.Name,
                                factory.Info.MajorVersion, factory.Info.MinorVersion,
                                factory.Info.BuildVersion));
                        }
                        catch(Exception) {
                        }
                    }
                }
            }
        }

        private static void get_pluginlist(List<TextSourcePluginFactory> factories,
                                                     Type targetType)
        {
            TextSourcePluginFactory factory = null;
            factories.Clear();
            foreach(Assembly asm in s_assemblies) {
                foreach(Type type in asm.GetTypes()) {
                    if(type.IsClass
                        && type.IsPublic
                        && !type.IsAbstract
                        && type.IsSubclassOf(targetType))
                    {
                        try {
                            factory = Module1.CreateTextSourceFactory(
                                asm, type);
                            factories.Add(factory);
                            Debug.Log(string.Format(
                                " auth: {0,-16} | name: {1,-24} | ver: {2}.{3}.{4}",
                                factory.Info.Auth, factory.Info.Name,
                                factory.Info.MajorVersion, factory.Info.MinorVersion,
                                factory.Info.BuildVersion));
                        }
                        catch(Exception) {
                        }
                    }
                }
            }
        }

        private static void get_pluginlist(List<EffectPluginFactory> factories,
                                                     Type targetType)
        {
            EffectPluginFactory factory = null;
            factories.Clear();
            foreach(Assembly asm in s_assemblies) {
                foreach(Type type in asm.GetTypes()) {
                    if(type.IsClass
                        && type.IsPublic
                        && !type.IsAbstract
                        && type.IsSubclassOf(targetType))
                    {
                        try {
                            factory = Module1.CreateEffectFactory(
                                asm, type);
                            factories.Add(factory);
                            Debug.Log(string.Format(
                                " auth: {0,-16} | name: {1,-24} | ver: {2}.{3}.{4}",
                                factory.Info.Auth, factory.Info.Name,
                                factory.Info.MajorVersion, factory.Info.MinorVersion,
                                factory.Info.BuildVersion));
                        }
                        catch(Exception) {
                        }
                    }
                }
            }
        }

        private static void get_pluginlist(List<CaptorPluginFactory> factories,
                                                     Type targetType)
        {
            CaptorPluginFactory factory = null;
            factories.Clear();
            foreach(Assembly asm in s_assemblies) {
                foreach(Type type in asm.GetTypes()) {
                    if(type.IsClass
                        && type.IsPublic
                        && !type.IsAbstract
                        && type.IsSubclassOf(targetType))
                    {
                        try {
                            factory = Module1.CreateCaptorFactory(
                                asm, type);
                            factories.Add(factory);
                            Debug.Log(string.Format(
                                " auth: {0,-16} | name: {1,-24} | ver: {2}.{3}.{4}",
                                factory.Info.Auth, factory.Info.Name,
                                factory.Info.MajorVersion, factory.Info.MinorVersion,
                                factory.Info.BuildVersion));
                        }
                        catch(Exception) {
                        }
                    }
                }
            }
        }
        #endregion

        #region privatemember

        static IntPtr s_parent_hwnd;
        #endregion

        #region member

        static List<string> s_forceFallBackType;

        // dll, plugins
        #region plugins

        // file source
        static List<FileSourcePluginFactory> s_file_source_list;
        static List<TextSourcePluginFactory> s_text_source_list;
        static List<EffectPluginFactory> s_effect_list;
        static List<CaptorPluginFactory> s_cap_list;

        static List<Assembly> s_assemblies;
        static PluginResource s_plugin_resource;
        #endregion

        static Object s_mutex;

        static SoundOutModule s_soundout_ex;

        static string s_cashDir;

        static BackgroundDispatcher s_background_dispatcher;

        static InternalResolutionSetting s_resolution_setting;
        static InternalResolutionSetting s_default_resolution_setting;
        static InternalResolutionSetting s_fs_resolution_setting;
        #endregion
    }

    #endregion
    #region utility
    public class DrawingGPUInfo
    {
            #region fields
            string _name;
            string _description;
            string _deviceName;
            long _driverVersion;
            uint _vendorId;
            uint _deviceId;
            uint _subSysId;
            ValueType _deviceIdentifier;
            bool _isWHQLDriver;
            ValueType _WHQLDate;
            #endregion
        #region properties
        public string name
            {
                set { this._name = value;}
                get { return this._name;}
            }
            public string description
            {
                set { this._description = value;}
                get { return this._description;}
            }
            public string deviceName
            {
                set { this._deviceName = value;}
                get { return this._deviceName;}
            }
            public long driverVersion
            {
                set { this._driverVersion = value;}
                get { return this._driverVersion;}
            }
            public uint vendorId
            {
                set { this._vendorId = value;}
                get { return this._vendorId;}
            }
            public uint deviceId
            {
                set { this._deviceId = value;}
                get { return this._deviceId;}
            }
            public uint subSysId
            {
                set { this._subSysId = value;}
                get { return this._subSysId;}
            }
            public ValueType deviceIdentifier
            {
                set { this._deviceIdentifier = value;}
                get { return this._deviceIdentifier;}
            }
            public bool isWHQLDriver
            {
                set { this._isWHQLDriver = value;}
                get { return this._isWHQLDriver;}
            }
            public ValueType WHQLDate
            {
                set { this._WHQLDate = value;}
                get { return this._WHQLDate;}
            }

        public bool isPoorGPU
        {
            get
            {
                if (string.IsNullOrEmpty(_description))
                {
                    return false;
                }
                switch (this._vendorId)
                {
                    // INTEL
                    case 0x8086:
                        if (System.Array.IndexOf(new uint[]{
                        0x2572,0x2772,0x27a2,0x27ae,0x2592,
                        0x2a02,0x2a42,0x2582,0x29a2,0x2992,
                        0x29c2,0x2972,0x2e22,0x2982,0x2e32,
                        0xa011,0x29b2},
                        this._deviceId) >= 0)
                        {
                            return true;
                        }
                        break;
                        // NVIDIA
                    case 0x10de:
                        if (System.Array.IndexOf(new uint[]{
                        0x165,0x427,0x221,0x322,0x221,
                        0x221,0x16a,0x322,0x221,0x326,
                        0x244,0x1d3,0x1d3,0x7e1,0x244,
                        0x1df,0x1df,0x221,0x84b,0x422,
                        0x1d7,0x87f,0x3d0,0x42d,0x165,
                        0x7e1,0x6e4,0x531,0x7e3,0x3d0,
                        0x1d0,0x6e4,0x42e,0x7e1,0x7e1,
                        0x244,0x342,0x7e1,0x7e1,0x1d8,
                        0x7e5,0x3d0,0x322,0x6e4,0x86f,
                        0x423,0x1d7,0x6e4,0x87d,0x6e4,
                        0x6e4,0x3d0,0x427,0x6e9,0x7e1,
                        0x404,0x876,0x427,0x87d,0x3d0,
                        0x165,0x343,0x421,0x6ec,0x141,
                        0x84b,0xa65,0x87d,0x34e,0x86f,
                        0x422,0x343,0x6e4,0x427,0x87d,
                        0x6e4,0x1d7,0x423,0x6e9,0x848,
                        0x6e8,0x6e9,0x40c,0x6e4,0x86f,
                        0x6e5,0x6e4,0x322,0x427,0x6e1,
                        0x6eb,0x86a,0x1d8,0x860,0x161,
                        0x6e5,0x845,0x6e4,0x6e4,0x427,
                        0x6e8,0x87d,0x860,0xa65,0x6ef,
                        0x87d,0x87d,0xa65,0x871,0x6e9,
                        0x426,0x427,0x427,0x407,0x422,
                        0x876,0x407,0x427,0x422,0x40f,
                        0x404,0x849,0x844,0x6e0,0x247,
                        0x393,0x6ec}, this._deviceId) >= 0)
                        {
                            return true;
                        }
                        break;
                        // ATI
                    case 0x1002:
                        if (System.Array.IndexOf(new uint[]{
                        0x5975,0x5974,0x4153,0x5b60,0x5b60,
                        0x5975,0x5975,0x5a62,0x5a62,0x5a61,
                        0x5975,0x5460,0x5a62,0x5a62,0x9612,
                        0x5a62,0x791e,0x9612,0x9610,0x5a42,
                        0x5a42,0x5a42,0x71c5,0x5a42,0x9610,
                        0x4150,0x94c3,0x791f,0x5b60,0x9610,
                        0x954f,0x95c5,0x95c6,0x5b62,0x4150,
                        0x954f,0x954f,0x954f,0x95c5,0x7145,
                        0x5a42,0x7145,0x94c1,0x9712,0x94c1,
                        0x3150,0x5a61,0x9714,0x71c2,0x94c9,
                        0x95c5,0x7183,0x9612,0x7942,0x7183,
                        0x9710,0x9710,0x95c5,0x71c2,0x9581,
                        0x954f,0x9610,0x9589,0x95c4,0x791f,
                        0x791f,0x9612,0x7942,0x7942,0x7942},
                        this._deviceId) >= 0)
                        {
                            return true;
                        }
                        break;
                    default:
                        return true;
                }
                return false;
            }
        }
        #endregion
    }
    #endregion
}
