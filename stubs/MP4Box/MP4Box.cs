/*
 * Stand-in for MP4Box (GPAC's command-line muxer), which the device MP4 and NVENC encoders run as
 * plugins\MP4Box.exe to join their temporary video and audio files into one MP4. It takes the
 * arguments those callers give: -add <file> (once per input track), -fps <rate>, -tmp <folder>
 * and -new <output>. Nothing is muxed: the output is one text line naming the rate and each
 * track (its file and size), then the bytes of every input in order. A missing input or output
 * argument, or an input that cannot be read, is an error: a message and exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

static class MP4Box
{
    static int Main(string[] args)
    {
        List<string> tracks = new List<string>();
        string fps = null, output = null;
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "-add": tracks.Add(args[i + 1]); break;
                case "-fps": fps = args[i + 1]; break;
                case "-tmp": break;
                case "-new": output = args[i + 1]; break;
                default:
                    Console.Error.WriteLine("MP4Box: unknown option " + args[i]);
                    return 1;
            }
        }
        if (tracks.Count == 0 || output == null)
        {
            Console.Error.WriteLine("MP4Box: need -add and -new");
            return 1;
        }
        try
        {
            List<byte[]> contents = tracks.ConvertAll(File.ReadAllBytes);
            StringBuilder header = new StringBuilder("MP4Box stand-in: fps " + (fps ?? "default"));
            for (int i = 0; i < tracks.Count; i++)
            {
                header.AppendFormat(CultureInfo.InvariantCulture, "; track {0}: {1} ({2} bytes)", i + 1, Path.GetFileName(tracks[i]), contents[i].Length);
            }
            using (FileStream file = File.Create(output))
            {
                byte[] line = Encoding.UTF8.GetBytes(header + "\n");
                file.Write(line, 0, line.Length);
                foreach (byte[] content in contents)
                {
                    file.Write(content, 0, content.Length);
                }
            }
            return 0;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("MP4Box: " + e.Message);
            return 1;
        }
    }
}
