/*
 * Keeps process-wide switches for the bundled codec: the static constructor enables it only when
 * the directory returned by Engine.getCodecDirPath exists, and setEncodeMode turns that flag plus
 * the two unavailable flags into the public decodeMode and encodeMode. disableIntegratedDecode and
 * disableIntegratedEncode change one flag and recompute both modes. checkRegistry compares four
 * machine-wide registry values with expected strings and, on any mismatch, runs admin.exe to
 * rewrite them and reports the outcome in a message box. getInfo summarises the current state.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace AudioPlayback
{
    /// <summary>
    /// IntegratedCodecManagerのデコード機能、エンコード機能の有効無効を外部から操作するクラス
    /// </summary>
    public class IntegratedCodecManager
    {
        /// <summary>
        /// Set only through the disable methods; either being true forces the matching mode to
        /// Disabled.
        /// </summary>
        static bool decodeUnavailable;
        static bool encodeUnavailable;
        static bool __useIntegratedCodec;
        public enum DecodeMode { Disabled, Full };
        public enum EncodeMode { Disabled, Full };
        /// <summary>
        /// Public and writable, but every call to setEncodeMode overwrites both from the flags.
        /// </summary>
        public static DecodeMode decodeMode;
        public static EncodeMode encodeMode;

        /// <summary>
        /// Recomputes both modes, not only the encode one: a mode is Full only when the codec is
        /// usable and its unavailable flag is false.
        /// </summary>
        static void setEncodeMode()
        {
            if (__useIntegratedCodec && !decodeUnavailable)
                decodeMode = DecodeMode.Full;
            else
                decodeMode = DecodeMode.Disabled;
            if (__useIntegratedCodec && !encodeUnavailable)
                encodeMode = EncodeMode.Full;
            else
                encodeMode = EncodeMode.Disabled;
        }
        static bool _useH264LightMode = true;

        static IntegratedCodecManager()
        {
            Microsoft.Win32.RegistryKey my_key = null;

            if (System.IO.Directory.Exists(Engine.getCodecDirPath()))
                __useIntegratedCodec = true;
            else
                __useIntegratedCodec = false;

            // Must follow the directory test, because both modes depend on __useIntegratedCodec.
            setEncodeMode();

            _useH264LightMode = true;

            // Creates the current-user key if missing and sets ui.trayicon to DWORD 0; any failure
            // is caught and only passed to Debug.Print, so type initialization does not fail on
            // it.
            try
            {
                my_key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Haali\Matroska Splitter");
                UInt32 value = 0;
                my_key.SetValue("ui.trayicon", value, Microsoft.Win32.RegistryValueKind.DWord);
                my_key.Close();
            }
            catch(Exception)
            {
                Debug.Print("failed to set Haali tray icon");
            }
        }

        public static void checkRegistry(Window main_wnd)
        {
            string reg_path = null;
            List<string> file_in = null;
            List<string> data = null;
            Microsoft.Win32.RegistryKey rkey = null;
            string data_str = null;
            string arg_files = null;
            System.Diagnostics.Process proc = null;

            // Nothing is checked when the codec is not usable, and every exception thrown in the
            // body is swallowed.
            if (__useIntegratedCodec)
            try
            {
                reg_path = @"SOFTWARE\HaaliMkx\Input";
                file_in = new List<string>();
                data = new List<string>();
                file_in.Add("mp4.1");
                data.Add("00000000ffffffff,0000000066747970,{B3DE7EDC-0CD4-4d07-B1C5-92219CD475CC}");
                file_in.Add("mp4.2");
                data.Add("00000000ffffffff,000000006d6f6f76,{B3DE7EDC-0CD4-4d07-B1C5-92219CD475CC}");
                file_in.Add("mp4.3");
                data.Add("00000000ffffffff,000000006d646174,{B3DE7EDC-0CD4-4d07-B1C5-92219CD475CC}");
                file_in.Add("ts.1");
                data.Add("ff,47,{B841F346-4835-4de8-AA5E-2E7CD2D4C435}");
                // Stays true only when the key exists and all four values are present and equal
                // the expected strings; the loop stops at the first mismatch.
                bool rep_flg = true;
                rkey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(reg_path);
                if (rkey != null)
                {
                    for (int i = 0; i < file_in.Count; i++)
                    {
                        data_str = rkey.GetValue(file_in[i]) as string;
                        if (data_str != null && 0 == String.Compare(data_str, data[i]))
                            continue;
                        rep_flg = false;
                        break;
                    }
                    rkey.Close();
                }
                else
                {
                    rep_flg = false;
                }
                if (rep_flg == false)
                {
                    SimpleMessageBox.ShowMessage(main_wnd, MessageTable.get("mesRegRepairStart"));
                    bool result_flg = false;
                    try
                    {
                        // The argument string is " 0 " followed, for each entry in list order, by
                        // the key path, the value name and the expected data, each followed by a
                        // space.
                        arg_files = " 0 ";
                        for (int i = 0; i < file_in.Count; i++)
                            arg_files = arg_files + reg_path + " " + file_in[i] + " " + data[i] + " ";

                        // Runs admin.exe from the program directory and blocks the calling thread
                        // until it exits; only exit code 0 counts as success, and a failed start
                        // or any exception counts as failure.
                        proc = System.Diagnostics.Process.Start(Engine.getExeDirPath() + "\\admin.exe", arg_files);
                        if (proc != null)
                        {
                            proc.WaitForExit();
                            if (0 == proc.ExitCode)
                                result_flg = true;
                        }
                    }
                    catch (Exception)
                    {
                        result_flg = false;
                    }
                    if (proc != null)
                        proc.Dispose();
                    if (result_flg)
                        SimpleMessageBox.ShowMessage(main_wnd, MessageTable.get("mesRegRepairSuccess"));
                    else
                        SimpleMessageBox.ShowMessage(main_wnd, MessageTable.get("mesRegRepairFail"));
                }
            }
            catch (Exception)
            {
            }
        }

        public static void disableIntegratedDecode(bool b)
        {
            decodeUnavailable = b;
            setEncodeMode();
        }

        public static void disableIntegratedEncode(bool b)
        {
            encodeUnavailable = b;
            setEncodeMode();
        }

        /// <summary>
        /// H264のデフォルトエンコードパラメータを外部ファイルに依存せず、CODEC内のものを使うように設定するのに使用。
        /// </summary>
        public static bool useH264LightMode
        {
            get { return _useH264LightMode; }
            set { _useH264LightMode = value; }
        }

        /// <summary>
        /// 統合CODECが使えるマシン環境かどうかを確認するのに使用。
        /// </summary>
        public static bool canUseIntegratedCodec
        {
            get { return __useIntegratedCodec; }
        }

        /// <summary>
        /// Returns three lines, for example "Integrated CODEC=True\nDecode=Full\nEncode=Disabled"
        /// after disableIntegratedEncode(true) on a machine where the codec directory exists.
        /// </summary>
        public static string getInfo()
        {
            bool engine = __useIntegratedCodec;
            return String.Format("Integrated CODEC={0}\nDecode={1}\nEncode={2}",
                engine, decodeMode.ToString(), encodeMode.ToString());
        }
    }
}
