/*
 * The native side of playback and of the DXVA H.264 decoder that DShowPlayer and
 * DXVADecoderH264Managed reach, as far as the decoding job needs it declared: the process-wide
 * DXVA switch, whether the integrated decoder can run here (it needs DXVA 2, which the Direct3D
 * stand-in does not offer), the codec checks, the decoder's construction and slot table, and the
 * DirectShow base-filter calls of the pipeline (which answer S_OK). The manual filter set-ups
 * build nothing and answer false, so playback takes the ordinary filter path.
 */
using System;

internal unsafe partial class Module1
{
	// DXVAManagerManaged.isDXVAEnabled
	internal static bool ayc;

	static bool DecoderSupported
	{
		get { return false; }
	}

	static CodecKind ClassifyCodec(NativeFlag subtype, NativeFlag format)
	{
		return CodecKind.Other;
	}

	static StreamCodecType DetectCodecType(NativeStream* source, NativeStream* mediaType)
	{
		return StreamCodecType.None;
	}

	static bool SetupDxvaFilter(NativePlayerContext** context, NativeVideoPipeline** pipeline, NativeAudioStream** audio, NativeStream* source, StreamCodecType codecType, bool firstOption, bool thirdOption, DXVAScheduleHelper helper, out VideoStreamType videoStreamType, out AudioStreamType audioStreamType)
	{
		videoStreamType = default(VideoStreamType);
		audioStreamType = default(AudioStreamType);
		return false;
	}

	static bool SetupSoftwareFilter(NativePlayerContext** context, NativeVideoPipeline** pipeline, NativeAudioStream** audio, NativeStream* source, StreamCodecType codecType, bool firstOption, DXVAScheduleHelper helper, bool secondOption, bool thirdOption, out VideoStreamType videoStreamType, out AudioStreamType audioStreamType)
	{
		videoStreamType = default(VideoStreamType);
		audioStreamType = default(AudioStreamType);
		return false;
	}

	internal static bool TrySetupFilter(NativeFilterBuilder* builder, NativeErrorInfo* firstInfo, NativeFlag* firstFlag, NativeErrorInfo* secondInfo, NativeFlag* secondFlag, bool connectDirect)
	{
		return false;
	}

	/// <summary>
	/// The decoder in its 296 bytes: cleared, with the frame duration at 16; no slot table yet.
	/// </summary>
	internal static NativeH264Decoder* ConstructH264Decoder(NativeH264Decoder* memory, int width, int height, long frameTime)
	{
		ClearBytes(memory, 296);
		*(long*)((byte*)memory + 16) = frameTime;
		return memory;
	}

	static bool CanQueueInput(NativeH264Decoder* decoder, DecoderInput* input)
	{
		return *(int*)((byte*)decoder + 92) != 0;
	}

	// the slot table's ring counter: capacity 20, head 24, count 28
	static void ClearCounter(RingCounter* counter)
	{
		*(int*)((byte*)counter + 24) = 0;
		*(int*)((byte*)counter + 28) = 0;
	}

	static void ResetSlots(SlotTable* table)
	{
		ReleaseAllSlots(table);
	}

	static void DestroySlotTable(SlotTable* table)
	{
		ReleaseAllSlots(table);
	}

	static void SubmitSample(SlotTable* table, DecodedFrame* frame, long time, bool flag, long referenceTime)
	{
	}

	static void MarkSlot(SlotTable* table, int index, int frameNumber, int value, PictureStructure structure)
	{
	}

	static void DestroyBuckets(Bucket* first, Bucket* last, NativeSurfaceInfo* allocator, ItemRef tag)
	{
	}

	static PictureEntry* AllocatePictures(NativePtrPairB* allocator, uint count)
	{
		return (PictureEntry*)AllocateHeap(count * 16u);
	}

	static Bucket.Link* AllocateLinks(NativePtrPairA* allocator, uint count)
	{
		return (Bucket.Link*)AllocateHeap(count * 8u);
	}

	static byte* AllocateBytes(NativeSlot* allocator, uint count)
	{
		return (byte*)AllocateHeap(count);
	}

	static PictureEntry* CopyPictures(PictureInputIterator first, PictureInputIterator last, PictureEntry* destination, NativePtrPairB* allocator)
	{
		int from = *(int*)((byte*)&first + 4);
		int bytes = *(int*)((byte*)&last + 4) - from;
		if (bytes > 0)
		{
			MoveMemory(destination, (uint)bytes, (void*)from, (uint)bytes);
		}
		return (PictureEntry*)((byte*)destination + Math.Max(bytes, 0));
	}

	static void InsertPictures(PictureList* list, PictureListPosition position, PictureInputIterator first, PictureInputIterator last, IteratorTag tag)
	{
		InsertPictureEntries((H264PictureList*)list, *(H264PictureListPosition*)&position, *(H264PictureInputIterator*)&first, *(H264PictureInputIterator*)&last, default(IteratorCategory));
	}

	static void MoveBytesTagged(NativeBlock* block, byte* start, byte* end, ByteRange tag)
	{
		ReverseBytes(block, start, end);
	}

	// the pipeline's DirectShow base-filter calls
	static int ForwardToContext(NativeContext* context, long value)
	{
		return 0;
	}

	static int StopContext(NativeContext* context)
	{
		return 0;
	}

	static int CloseContext(NativeContext* context)
	{
		return 0;
	}

	static int FlushContext(NativeContext* context)
	{
		return 0;
	}

	static void DisposeContext(NativeContext* context)
	{
	}

	static int QueryFilters(NativeQuery* query, NativeFilter** outputPins)
	{
		*outputPins = null;
		return 0;
	}

	static void ReleaseSource(DataSource* source)
	{
	}

	// whether decoded YV12 / NV12 frames come upside down
	internal static bool IsDecodedFrameFlipped(NativeVideoPipeline* pipeline)
	{
		return false;
	}

	// LoadLibrary of a codec module: there are none here
	internal static NativeModuleHandle* LoadCodecModule(char* path)
	{
		return null;
	}
}
