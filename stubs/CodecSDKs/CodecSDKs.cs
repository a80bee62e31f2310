/*
 * Stand-in for the codec SDKs the export encoders build on, as DirectShow filters of the
 * stand-in in stubs/DirectShowFilters: MainConcept (MPEG-2, H.264, H.263 and MPEG-4 video
 * encoders, AAC, AC-3, PCM and MPEG audio encoders, its MPEG-2 encoder that takes video and audio
 * together, and the MPEG and MP4 multiplexers), NVIDIA NVENC (its H.264 encoder, and the probe
 * that says which codecs it can encode: only H.264 here) and Intel Media SDK (H.264 and MPEG-2
 * video encoders, AAC and AC-3 audio encoders, MP4 and MPEG-2 muxers). Each SDK offers the
 * components listed below and no other; an encoder keeps the settings and parameter blocks it is
 * given and passes every sample on unchanged (nothing is encoded), a multiplexer forwards each
 * input's samples numbered by input.
 */
using System;

internal static unsafe class CodecSDKs
{
	public const int REGDB_E_CLASSNOTREG = unchecked((int)0x80040154);

	static readonly string[] mainConcept = {
		"MPEG-2 Video Encoder", "H.264 Video Encoder", "H.263 Video Encoder", "MPEG-4 Video Encoder",
		"AAC Encoder", "AC-3 Encoder", "PCM Encoder", "MPEG Audio Encoder" };
	static readonly string[] mainConceptMuxes = { "MPEG-2 Encoder", "MPEG Multiplexer", "MP4 Multiplexer" };
	static readonly string[] nvenc = { "H.264 Encoder" };
	static readonly string[] intel = { "H.264 Encoder", "MPEG-2 Encoder", "AAC Encoder", "AC-3 Encoder" };
	static readonly string[] intelMuxes = { "MP4 Muxer", "MPEG-2 Muxer" };

	static int Create(string sdk, string[] encoders, string[] muxes, string component, void** filter)
	{
		bool mux = Array.IndexOf(muxes, component) >= 0;
		if (!mux && Array.IndexOf(encoders, component) < 0)
		{
			*filter = null;
			return REGDB_E_CLASSNOTREG;
		}
		*filter = DShow.CreateCodecFilter(sdk + " " + component, mux);
		return DShow.S_OK;
	}

	public static int CreateMainConceptFilter(string component, void** filter)
	{
		return Create("MainConcept", mainConcept, mainConceptMuxes, component, filter);
	}

	public static int CreateNvEncFilter(string component, void** filter)
	{
		return Create("NVENC", nvenc, new string[0], component, filter);
	}

	/// <summary>
	/// The NVENC probe: whether an encoder for the named codec is there.
	/// </summary>
	public static bool NvEncSupports(string codec)
	{
		return codec == "H264";
	}

	public static int CreateIntelFilter(string component, void** filter)
	{
		return Create("Intel Media SDK", intel, intelMuxes, component, filter);
	}
}
