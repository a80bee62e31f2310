/*
 * The QuickTime and Windows Media part of the export command: the formats it offers (QuickTime's
 * exportable file list with the presets of the devices that have them, and wmv with its codecs and
 * audio formats), the encoder for a format set up from the command's options, and the end of an
 * export: the QuickTime conversion's progress or cancel, and whether the WMV index was made.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using AudioPlayback;

namespace melvimex
{
	public static class QuickTimeWMV
	{
		// a QuickTime format's name on the command line: its filter's name in lower case, no spaces
		static string Name(ExportableFileInfo info)
		{
			return info.filter.Substring(0, info.filter.IndexOf('(')).Replace(" ", "").ToLowerInvariant();
		}

		internal static string Option(string[] args, string name, string fallback)
		{
			int at = Array.IndexOf(args, name);
			return at >= 0 && at + 1 < args.Length ? args[at + 1] : fallback;
		}

		/// <summary>The usage lines of the formats, their presets and the wmv options.</summary>
		public static string Usage()
		{
			StringBuilder text = new StringBuilder("           QuickTime formats:");
			foreach (ExportableFileInfo info in QTEncoder.getExportableFileList())
				text.Append(" " + Name(info) + " (" + info.extention + ")");
			text.Append("\n           --preset for");
			foreach (QTOutPresetInfo preset in QTEncoder.getPresetList())
				text.Append(" " + preset.deviceType + ":" + preset.presetType);
			using (WMVEncoder wmv = new WMVEncoder())
			{
				text.Append("\n           wmv (.wmv) --video-codec (" + string.Join(", ", wmv.getExportableVideoCodecList()));
				text.Append(") --audio-codec (" + string.Join(", ", wmv.getExportableAudioCodecList()) + ")");
			}
			text.Append("\n           --audio-format (" + string.Join("; ", WMFormat.AUDIO_FORMAT_TABLE.Select((f, i) => i + ": " + f.Trim())) + ") --aspect w:h");
			return text.ToString();
		}

		/// <summary>
		/// The encoder for the format, set up from the options, or null when the format is neither
		/// QuickTime's nor wmv. The program's licence is not limited, so the QuickTime encoder asks
		/// for QuickTime's session licence.
		/// </summary>
		public static IEncoder Create(string format, string[] args)
		{
			if (format == "wmv")
			{
				WMVEncoder wmv = new WMVEncoder();
				string[] aspect = Option(args, "--aspect", "0:0").Split(':');
				wmv.setProfile(Option(args, "--video-codec", wmv.getExportableVideoCodecList()[0]),
					Option(args, "--audio-codec", wmv.getExportableAudioCodecList()[0]),
					int.Parse(Option(args, "--audio-format", "4")), int.Parse(aspect[0]), int.Parse(aspect[1]));
				return wmv;
			}
			foreach (ExportableFileInfo info in QTEncoder.getExportableFileList())
			{
				if (Name(info) != format)
					continue;
				string preset = Option(args, "--preset", null);
				QTOutPresetInfo preset_info = new QTOutPresetInfo(info.deviceType, preset == null ? QTFILEOUT_PRESETTYPE.noSelect
					: (QTFILEOUT_PRESETTYPE)Enum.Parse(typeof(QTFILEOUT_PRESETTYPE), preset, true), null);
				preset_info.format = info.format;
				QTEncoder qt = new QTEncoder(false);
				qt.setExportFileInfo(QTEncoder.getFileInfoForExportComponent(preset_info));
				return qt;
			}
			return null;
		}

		/// <summary>Ctrl+C: cancels a QuickTime conversion (it runs in end).</summary>
		public static void Cancel(IEncoder encoder)
		{
			QTEncoder qt = encoder as QTEncoder;
			if (qt != null)
				qt.cancelConvert();
		}

		/// <summary>After end: how far the QuickTime conversion went, or whether the WMV index was made.</summary>
		public static string Finished(IEncoder encoder)
		{
			QTEncoder qt = encoder as QTEncoder;
			if (qt != null)
				return string.Format(QTEncoder.gUserCancelled ? "conversion cancelled at {0:0%}" : "converted {0:0%}", qt.getConvertProgress());
			WMVEncoder wmv = encoder as WMVEncoder;
			if (wmv == null)
				return null;
			for (int i = 0; i < 1000 && !wmv.createIndexPolling(); i++)
				Thread.Sleep(10);
			return wmv.isCreateIndexSucceeded() ? "index created" : "index not created";
		}
	}
}
