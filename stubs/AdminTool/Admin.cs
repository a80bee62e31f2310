/*
 * Stand-in for admin.exe, the program the engine starts (with administrator rights) to repair the
 * integrated codec's registry entries (IntegratedCodecManager.checkRegistry). Its arguments are the
 * root key (0: HKEY_LOCAL_MACHINE, 1: HKEY_CURRENT_USER), then triples of key path, value name and
 * string data. It writes each value (under Mono the registry is Mono's own store of files) and
 * exits 0; bad arguments, or a key it may not write, give a message and exit code 1.
 */
using System;
using Microsoft.Win32;

static class Admin
{
    static int Main(string[] args)
    {
        if (args.Length < 1 || (args.Length - 1) % 3 != 0 || (args[0] != "0" && args[0] != "1"))
        {
            Console.Error.WriteLine("admin: expected <root> then <key> <name> <data> triples");
            return 1;
        }
        RegistryKey root = args[0] == "0" ? Registry.LocalMachine : Registry.CurrentUser;
        try
        {
            for (int i = 1; i < args.Length; i += 3)
            {
                using (RegistryKey key = root.CreateSubKey(args[i]))
                {
                    key.SetValue(args[i + 1], args[i + 2], RegistryValueKind.String);
                }
            }
        }
        catch (Exception exc) when (exc is UnauthorizedAccessException || exc is System.Security.SecurityException || exc is System.IO.IOException)
        {
            Console.Error.WriteLine("admin: " + exc.Message);
            return 1;
        }
        return 0;
    }
}
