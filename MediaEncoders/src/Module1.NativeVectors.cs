/*
 * Frees and resolves GCHandles whose IntPtr value is kept in a 32-bit slot, and manages a
 * reference-counted wide-string block. It reports busy and playback state from fixed offsets of a
 * native pipeline, and picks a DXVA or a software filter chain when manual setup is allowed.
 * Bounds-checked access, iterators, range moves and reserve routines act on native vectors that
 * keep begin, end and capacity pointers at offsets 12, 16 and 20. The H264 side keeps a slot table
 * reached through a 16-byte order array, marks slots from bucket links and reads codes and
 * trailing bits from a bit reader. Every pointer is cast through a 32-bit int, so all of this
 * assumes a 32-bit process.
 */
using System;
using System.Runtime.InteropServices;
using MediaEncoders;

internal partial class Module1
{
    /// <summary>
    /// Casts the pipeline pointer to a context pointer at the same address and passes value through
    /// unchanged, so the context must be readable at the start of the pipeline.
    /// </summary>
    internal static unsafe int ConvertAndForward(NativeVideoPipeline* pipeline, long value)
    {
        return ForwardToContext((NativeContext*)pipeline, value);
    }

    /// <summary>
    /// The slot keeps a GCHandle's IntPtr value in its first 4 bytes. Free lets the target be
    /// collected, and the slot is then set to 0 so it no longer holds the freed handle.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe void FreeGCHandle(YuvTextureSetHandle* slot)
    {
        IntPtr handlePtr = new IntPtr(*(int*)slot);
        GCHandle handle = (GCHandle)handlePtr;
        handle.Free();
        *(int*)slot = 0;
    }

    /// <summary>
    /// Reads the same slot layout as FreeGCHandle but leaves the handle allocated. The cast throws
    /// InvalidCastException if the target is some other type, and yields null if the target is
    /// null.
    /// </summary>
    internal static unsafe PlanerYUVTextureSetYV GetYuvTextureSet(YuvTextureSetHandle* slot)
    {
        IntPtr handlePtr = new IntPtr(*(int*)slot);
        GCHandle handle = (GCHandle)handlePtr;
        return (PlanerYUVTextureSetYV)handle.Target;
    }

    /// <summary>
    /// Same release sequence as the YuvTextureSetHandle overload: free the handle, then zero the
    /// slot.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe void FreeGCHandle(ManagedObjectHandle* slot)
    {
        IntPtr handlePtr = new IntPtr(*(int*)slot);
        GCHandle handle = (GCHandle)handlePtr;
        handle.Free();
        *(int*)slot = 0;
    }

    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe void FreeGCHandle(ScheduleHelperHandle* slot)
    {
        IntPtr handlePtr = new IntPtr(*(int*)slot);
        GCHandle handle = (GCHandle)handlePtr;
        handle.Free();
        *(int*)slot = 0;
    }

    /// <summary>
    /// Returns the helper kept alive by the handle in the slot without freeing it. The slot must
    /// still hold a live handle, so it is valid only until FreeGCHandle is called on the same slot.
    /// </summary>
    internal static unsafe DXVAScheduleHelper GetScheduleHelper(ScheduleHelperHandle* slot)
    {
        IntPtr handlePtr = new IntPtr(*(int*)slot);
        GCHandle handle = (GCHandle)handlePtr;
        return (DXVAScheduleHelper)handle.Target;
    }

    /// <summary>
    /// Resolves the slot exactly as GetScheduleHelper does.
    /// </summary>
    internal static unsafe DXVAScheduleHelper ResolveScheduleHelper(ScheduleHelperHandle* slot)
    {
        IntPtr handlePtr = new IntPtr(*(int*)slot);
        GCHandle handle = (GCHandle)handlePtr;
        return (DXVAScheduleHelper)handle.Target;
    }

    /// <summary>
    /// Builds a 12-byte shared block. Offset 0 holds the duplicated character buffer, offset 4 a
    /// second pointer that starts at 0 and is later freed with DeleteArray, and offset 8 a
    /// reference count that starts at 1. The block address is written into target, and target is
    /// returned.
    /// </summary>
    internal static unsafe ComString* AllocateWideString(ComString* target, char* text)
    {
        ComString.Data* pp = (ComString.Data*)AllocateMemory(12u);
        bool constructed = false;
        ComString.Data* result;
        try
        {
            if (pp != null)
            {
                *(int*)((byte*)pp + 4) = 0;
                *(int*)((byte*)pp + 8) = 1;
                // The buffer pointer is stored before the check. If the check throws, constructed
                // stays false, the finally block deletes pp, and target is never written.
                char* pch = DuplicateString(text);
                *(int*)pp = (int)pch;
                // A null buffer counts as a failure only when text was non-null.
                if (pch == null && text != null)
                {
                    ThrowComError(unchecked((int)0x8007000E));
                }
                result = pp;
            }
            else
            {
                result = null;
            }
            // Reached only when no exception escaped the try block. Otherwise the finally block
            // frees the partly built block.
            constructed = true;
        }
        finally
        {
            if (!constructed)
            {
                DeleteMemory(pp);
            }
        }
        *(int*)target = (int)result;
        // A failed allocation is reported after target has been set to 0, so the caller's slot is
        // empty when this throws.
        if (result == null)
        {
            ThrowComError(unchecked((int)0x8007000E));
        }
        return target;
    }

    /// <summary>
    /// Drops one reference from the block held in target and zeroes the slot. A second call finds 0
    /// and does nothing, which makes repeated release calls on one slot cost nothing.
    /// </summary>
    internal static unsafe void FreeWideString(ComString* target)
    {
        uint data = (uint)(*(int*)target);
        if (data != 0)
        {
            DecrementAndFree((ComString.Data*)data);
            *(int*)target = 0;
        }
    }

    /// <summary>
    /// Atomically lowers the count at offset 8 and returns the new value. Only the call that brings
    /// it to 0 frees the character buffer, the array at offset 4 and the block itself. For example,
    /// a count of 2 returns 1 and frees nothing; a count of 1 returns 0 and frees all three.
    /// </summary>
    internal static unsafe uint DecrementAndFree(ComString.Data* data)
    {
        uint num;
        uint num2;
        uint num3 = (uint)InterlockedDecrement((int*)((byte*)data + 8));
        if ((num3 == 0) && (data != null))
        {
            num2 = (uint)(*(int*)data);
            if (num2 != 0)
            {
                FreeStringBuffer((char*)num2);
            }
            num = (uint)(*(int*)((byte*)data + 4));
            if (num != 0)
            {
                DeleteArray((void*)num);
            }
            DeleteMemory(data);
        }
        return num3;
    }

    /// <summary>
    /// The byte at offset 528 is the busy flag and the long at offset 536 is the NanoClock stamp it
    /// is measured against.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsBusyWithTimeout(NativeVideoPipeline* pipeline)
    {
        // A nonzero int at offset 112 clears the busy flag before the timeout test, so in that
        // case this returns false without throwing.
        if (*(int*)((byte*)pipeline + 112) != 0)
        {
            *((byte*)pipeline + 528) = 0;
        }
        // Once busy has lasted more than 10000000000 NanoClock units, the flag is cleared before
        // the throw. The next call then returns false instead of throwing again.
        if (*((byte*)pipeline + 528) != 0 && NanoClock.Now - *(long*)((byte*)pipeline + 536) > 10000000000L)
        {
            *((byte*)pipeline + 528) = 0;
            throw new DShowTimeoutException("DirectShow rendering is timeout. in isBusy");
        }
        return *((byte*)pipeline + 528) != 0;
    }

    /// <summary>
    /// The int at offset 548, written by SetPlaybackState, overrides the answer. 1 forces true and
    /// 2 forces false. Any other value, including 0, falls back to the byte at offset 545.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsPlaybackActive(NativeVideoPipeline* pipeline)
    {
        int num = *(int*)((byte*)pipeline + 548);
        if (num == 1)
        {
            return true;
        }
        if (num == 2)
        {
            return false;
        }
        return *((byte*)pipeline + 545) != 0;
    }

    /// <summary>
    /// Sets the byte at offset 584 to 1.
    /// </summary>
    internal static unsafe void SetFlagPending(NativeVideoPipeline* pipeline)
    {
        *((byte*)pipeline + 584) = 1;
    }

    /// <summary>
    /// Always returns 0; neither argument is read.
    /// </summary>
    internal static unsafe int GetStubResult(NativeAudioSink* sink, NativeResponse* response)
    {
        return 0;
    }

    /// <summary>
    /// Forwards to the six-argument overload with the last argument true.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool TrySetupFilter(NativeFilterBuilder* builder, NativeErrorInfo* firstInfo, NativeFlag* firstFlag, NativeErrorInfo* secondInfo, NativeFlag* secondFlag)
    {
        return TrySetupFilter(builder, firstInfo, firstFlag, secondInfo, secondFlag, true);
    }

    /// <summary>
    /// A first int of 0 means success. The codes 1 to 4 are the failures that
    /// DescribeCreateFilterResult turns into text.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsSuccess(CreateFilterResult* result)
    {
        return 0 == *(int*)result;
    }

    /// <summary>
    /// Subtracting 1 maps codes 1 to 4 onto cases 0 to 3. Success (0) and any unknown code return
    /// null. For example, code 3 becomes case 2, whose text carries the HRESULT at offset 4.
    /// </summary>
    internal static unsafe string DescribeCreateFilterResult(CreateFilterResult* result)
    {
        int errorId;
        switch (*(int*)result - 1)
        {
            case 0:
                // For a load failure, the text comes from the wide characters of the stream that
                // starts 8 bytes into the result.
                return "CreateFilterResult.LoadLibraryError: " + new string(GetWideChars((NativeStream*)((byte*)result + 8)));

            case 1:
                return "CreateFilterResult.GetProcAddressError";

            case 2:
                // The HRESULT is printed in decimal, so failure codes appear as negative numbers.
                errorId = *(int*)((byte*)result + 4);
                return "CreateFilterResult.GetClassObjectError: hr = " + errorId.ToString();

            case 3:
                errorId = *(int*)((byte*)result + 4);
                return "CreateFilterResult.CreateInstanceError: hr = " + errorId.ToString();
        }
        return null;
    }

    /// <summary>
    /// Always returns null; neither argument is read.
    /// </summary>
    internal static unsafe void* GetNullPointer(NativeQueryTarget* target, NativeQueryArgs* args)
    {
        return null;
    }

    /// <summary>
    /// The first byte acts as an armed flag. ReleaseScope runs only while it is nonzero, and the
    /// flag itself is not cleared here.
    /// </summary>
    internal static unsafe void ReleaseIfSet(ScopedRelease* scope)
    {
        if (*(byte*)scope != 0)
        {
            ReleaseScope();
        }
    }

    /// <summary>
    /// Frees the HGLOBAL whose value sits in the first 4 bytes. The slot is not zeroed, so the
    /// caller must not pass the same buffer again.
    /// </summary>
    internal static unsafe void FreeHGlobalBuffer(HGlobalBuffer* buffer)
    {
        IntPtr hglobal = new IntPtr(*(int*)buffer);
        Marshal.FreeHGlobal(hglobal);
    }

    /// <summary>
    /// A negative hr is a failed HRESULT, so 0 and positive success codes such as 1 pass without
    /// throwing. The message contains the hr in decimal, then a newline, then the caller's text.
    /// </summary>
    internal static void ThrowIfFailed(int hr, string message)
    {
        if (hr < 0)
        {
            throw new NormalError((String.Format("error @ ProxyHelper: hr = {0}\n{1}", hr, message)));
        }
    }

    /// <summary>
    /// Passes the wrapper to ReleaseCore as a ReleaseTarget at the same address.
    /// </summary>
    internal static unsafe void ForwardReleaseKt(ReleaseWrapper* wrapper)
    {
        ReleaseCore((ReleaseTarget*)wrapper);
    }

    /// <summary>
    /// The image is handed to ReleaseLock as a lock guard at the same address.
    /// </summary>
    internal static unsafe void ReleaseImage(NativeImage* image)
    {
        ReleaseLock((LockGuard*)image);
    }

    /// <summary>
    /// The child node begins 4 bytes into the message, so only that nested part is released.
    /// </summary>
    internal static unsafe void ReleaseNestedBuffer(NativeMessage* message)
    {
        ReleaseChild((ChildNode*)((byte*)message + 4));
    }

    /// <summary>
    /// Passes the int held in the first 4 bytes to ReleaseNativeHandle.
    /// </summary>
    internal static unsafe void ReleaseLaHandle(ResourceHandle* resource)
    {
        ReleaseNativeHandle(*(int*)resource);
    }

    /// <summary>
    /// Always returns 0; neither argument is read.
    /// </summary>
    internal static unsafe int QueryStubStatus(NativeAudioStub* stub, NativeErrorInfo* info)
    {
        return 0;
    }

    /// <summary>
    /// Stores the override that IsPlaybackActive checks before it looks at its fallback byte.
    /// </summary>
    internal static unsafe void SetPlaybackState(NativeVideoPipeline* pipeline, PlaybackState state)
    {
        *(int*)((byte*)pipeline + 548) = (int)state;
    }

    /// <summary>
    /// Returns true when a DXVA chain or, failing that, a software chain was built for the source.
    /// Both out values keep their defaults when setup is skipped before either builder runs.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool TrySetupManualFilter(NativePlayerContext** context, NativeVideoPipeline** pipeline, NativeAudioStream** audio, NativeStream* source, NativeStream* mediaType, bool? manualSetup, [MarshalAs(UnmanagedType.U1)] bool skipDxva, DXVAScheduleHelper helper, [MarshalAs(UnmanagedType.U1)] bool firstOption, [MarshalAs(UnmanagedType.U1)] bool secondOption, [MarshalAs(UnmanagedType.U1)] bool thirdOption, out VideoStreamType videoStreamType, out AudioStreamType audioStreamType)
    {
        bool flag2 = false;
        videoStreamType = default(VideoStreamType);
        audioStreamType = default(AudioStreamType);

        // By default, manual setup is skipped when the integrated decoder is disabled. A manualSetup
        // value overrides that either way: true forces an attempt, and false returns false at
        // once.
        bool flag = (IntegratedCodecManager.decodeMode == IntegratedCodecManager.DecodeMode.Disabled);
        if (manualSetup.HasValue)
        {
            flag = !manualSetup.Value;
        }
        if (flag)
        {
            return false;
        }
        // A codec type of 0 skips both attempts; the method then prints the message and returns
        // false.
        StreamCodecType codecType = DetectCodecType(source, mediaType);
        if (codecType != 0)
        {
            // The lock is created with helper even when helper is null. It spans both the DXVA and
            // the software attempt and is disposed before the result is returned.
            using (DXVAScheduleLock dxvaScheduleLock = new DXVAScheduleLock(helper))
            {
                if (!skipDxva && DecoderSupported)
                {
                    // A null helper needs no scheduling. A non-null helper must report that it is
                    // available, and it is booked before setup.
                    if (helper == null || helper.isAvailable())
                    {
                        if (helper != null)
                        {
                            helper.book();
                        }
                        flag2 = SetupDxvaFilter(context, pipeline, audio, source, codecType, firstOption, thirdOption, helper, out videoStreamType, out audioStreamType);
                        if (!flag2)
                        {
                            if (helper != null)
                            {
                                // The booking is cleared when DXVA setup fails, so the software
                                // path below starts without it.
                                helper.clear();
                            }
                        }
                        else
                        {
                            Debug.Print("DXVA manual filter setup");
                        }
                    }
                }
                // The software chain is tried whenever DXVA was skipped, unsupported, unavailable
                // or failed. Unlike the DXVA call, it also receives secondOption.
                if (!flag2)
                {
                    flag2 = SetupSoftwareFilter(context, pipeline, audio, source, codecType, firstOption, helper, secondOption, thirdOption, out videoStreamType, out audioStreamType);
                    if (flag2)
                    {
                        Debug.Print("CPU manual filter setup");
                    }
                }
            }
            if (flag2)
            {
                return flag2;
            }
        }
        Debug.Print("not manual filter setup");
        return flag2;
    }

    /// <summary>
    /// Does nothing; neither pointer is read.
    /// </summary>
    internal static unsafe void NoOpCopy(void* destination, void* source)
    {
    }

    /// <summary>
    /// Writes only the mode at offset 24, leaving offsets 84 and 88 as they are, unlike
    /// SetOutputMode.
    /// </summary>
    internal static unsafe void SetStatusCode(NativeDecoder* decoder, DecoderMode mode)
    {
        *(int*)((byte*)decoder + 24) = (int)mode;
    }

    /// <summary>
    /// Does nothing with the buffer.
    /// </summary>
    internal static unsafe void ProcessBuffer(NativeDecoder* decoder, byte* data, int length)
    {
    }

    /// <summary>
    /// When a slot table is attached at offset 92, its slots are reset and its byte at offset 108
    /// is cleared. The byte at offset 288 is set to 1 whether or not a table exists.
    /// </summary>
    internal static unsafe void ResetOutputState(NativeH264Decoder* decoder)
    {
        uint num = (uint)(*(int*)((byte*)decoder + 92));
        if (num != 0)
        {
            SlotTable* slots = (SlotTable*)num;
            ResetSlots(slots);
            *((byte*)slots + 108) = 0;
        }
        *((byte*)decoder + 288) = 1;
    }

    /// <summary>
    /// Mode 0 turns off the byte at offset 84. Level1 and Level2 turn it on and set the int at
    /// offset 88 to 2 and 4 respectively. Any other mode only stores the mode and hits the assert.
    /// </summary>
    internal static unsafe void SetOutputMode(NativeH264Decoder* decoder, DecoderMode mode)
    {
        *(int*)((byte*)decoder + 24) = (int)mode;
        if (mode == 0)
        {
            *((byte*)decoder + 84) = 0;
        }
        else if (mode == DecoderMode.Level1)
        {
            *(int*)((byte*)decoder + 88) = 2;
            *((byte*)decoder + 84) = 1;
        }
        else if (mode == DecoderMode.Level2)
        {
            *(int*)((byte*)decoder + 88) = 4;
            *((byte*)decoder + 84) = 1;
        }
        else
        {
            Debug.Assert(false);
        }
    }

    /// <summary>
    /// Runs DestroySlotTable, then frees the memory only when bit 0 of flags is set. For example,
    /// flags 1 frees it and flags 0 only destroys it. The returned pointer is the same address in
    /// both cases and must not be read after a freeing call.
    /// </summary>
    internal static unsafe void* ReleaseAndMaybeFree(SlotTable* table, uint flags)
    {
        DestroySlotTable(table);
        if (0 != (flags & 1u))
        {
            DeleteMemory(table);
        }
        return table;
    }

    /// <summary>
    /// Returns false without submitting when no slot table is attached at offset 92. Otherwise the
    /// table receives the frame, the time, the flag and the long at offset 16 converted by
    /// NanoClock.toREFERENCE_TIME.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool TrySubmitSample(NativeH264Decoder* decoder, DecodedFrame* frame, long time, [MarshalAs(UnmanagedType.U1)] bool flag)
    {
        if (*(int*)((byte*)decoder + 92) == 0)
        {
            return false;
        }
        SubmitSample((SlotTable*)(*(int*)((byte*)decoder + 92)), frame, time, flag, NanoClock.toREFERENCE_TIME(*(long*)((byte*)decoder + 16)));
        return true;
    }

    /// <summary>
    /// A nonzero byte at offset 289 accepts the input without calling CanQueueInput. Otherwise
    /// CanQueueInput's answer is returned.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool CanAcceptInput(NativeH264Decoder* decoder, DecoderInput* input)
    {
        int num;
        if (*((byte*)decoder + 289) == 0 && !CanQueueInput(decoder, input))
        {
            num = 0;
        }
        else
        {
            num = 1;
        }
        return (num != 0);
    }

    /// <summary>
    /// The element count is (end − begin) / 4, computed with a shift. For example, begin 0x1000 and
    /// end 0x1010 give 4 elements: index 3 returns 0x100C and index 4 throws.
    /// </summary>
    internal static unsafe DecodedFrame** GetSlotPointer4(FramePointerList* list, uint index)
    {
        if (index >= (uint)((*(int*)((byte*)list + 16) - *(int*)((byte*)list + 12)) >> 2))
        {
            ThrowOutOfRange();
        }
        return (DecodedFrame**)((int)(index * 4u) + *(int*)((byte*)list + 12));
    }

    /// <summary>
    /// Same bounds check with 48-byte elements. A 96-byte span holds 2 entries, so index 1 is at
    /// begin + 48 and index 2 throws.
    /// </summary>
    internal static unsafe SampleEntry* GetEntryAt48(SampleEntryList* list, uint index)
    {
        if (index >= (uint)((*(int*)((byte*)list + 16) - *(int*)((byte*)list + 12)) / 48))
        {
            ThrowOutOfRange();
        }
        return (SampleEntry*)((int)(index * 48u) + *(int*)((byte*)list + 12));
    }

    /// <summary>
    /// Same pattern with 10-byte records, divided rather than shifted. A 25-byte span counts as 2
    /// records, because the remainder is dropped.
    /// </summary>
    internal static unsafe ItemRecord* GetItemAt10(ItemList* list, uint index)
    {
        if (index >= (uint)((*(int*)((byte*)list + 16) - *(int*)((byte*)list + 12)) / 10))
        {
            ThrowOutOfRange();
        }
        return (ItemRecord*)((int)(index * 10u) + *(int*)((byte*)list + 12));
    }

    /// <summary>
    /// Same pattern with 864-byte blocks.
    /// </summary>
    internal static unsafe BlockRecord* GetBlockAt864(BlockList* list, uint index)
    {
        if (index >= (uint)((*(int*)((byte*)list + 16) - *(int*)((byte*)list + 12)) / 864))
        {
            ThrowOutOfRange();
        }
        return (BlockRecord*)((int)(index * 864u) + *(int*)((byte*)list + 12));
    }

    /// <summary>
    /// Same pattern with 2660-byte records.
    /// </summary>
    internal static unsafe RecordData* GetRecordAt2660(RecordList* list, uint index)
    {
        if (index >= (uint)((*(int*)((byte*)list + 16) - *(int*)((byte*)list + 12)) / 2660))
        {
            ThrowOutOfRange();
        }
        return (RecordData*)((int)(index * 2660u) + *(int*)((byte*)list + 12));
    }

    /// <summary>
    /// Frees the pointer held in the first 4 bytes without zeroing it. The other FreeHandle
    /// overloads below do the same for their storage types.
    /// </summary>
    internal static unsafe void FreeHandle(EntryStorage* storage)
    {
        DeleteMemory((void*)(*(int*)storage));
    }

    internal static unsafe void FreeHandle(ItemStorage* storage)
    {
        DeleteMemory((void*)(*(int*)storage));
    }

    internal static unsafe void FreeHandle(BlockStorage* storage)
    {
        DeleteMemory((void*)(*(int*)storage));
    }

    internal static unsafe void FreeHandle(RecordStorage* storage)
    {
        DeleteMemory((void*)(*(int*)storage));
    }

    internal static unsafe void FreeHandle(BucketStorage* storage)
    {
        DeleteMemory((void*)(*(int*)storage));
    }

    internal static unsafe void FreeHandle(FrameStorage* storage)
    {
        DeleteMemory((void*)(*(int*)storage));
    }

    /// <summary>
    /// Destroys every bucket from begin to end with the allocator at offset 8, then frees the
    /// array. Begin, end and capacity are zeroed even when the vector was already empty, so it
    /// always ends up reading as empty.
    /// </summary>
    internal static unsafe void ClearBuckets(BucketTable* table)
    {
        uint num = (uint)(*(int*)((byte*)table + 12));
        if (num != 0)
        {
            ItemRef tag = new ItemRef();
            DestroyBuckets((Bucket*)num, (Bucket*)(*(int*)((byte*)table + 16)), (NativeSurfaceInfo*)((byte*)table + 8), tag);
            DeleteMemory((void*)(*(int*)((byte*)table + 12)));
        }
        *(int*)((byte*)table + 12) = 0;
        *(int*)((byte*)table + 16) = 0;
        *(int*)((byte*)table + 20) = 0;
    }

    /// <summary>
    /// Only the block pointer matters here: the whole block goes back through DeleteMemory whatever
    /// the count.
    /// </summary>
    internal static unsafe void ReleaseSlots(NativeFrameBuffer* allocator, DecodedFrame** block, uint count)
    {
        DeleteMemory(block);
    }

    /// <summary>
    /// The iterator is zeroed first and then checked, so a throw leaves its first field 0. On
    /// success it holds the list's first int and the begin pointer.
    /// </summary>
    internal static unsafe SampleEntryIterator* GetBeginIterator(SampleEntryList* list, SampleEntryIterator* iterator)
    {
        SampleEntry* pv = (SampleEntry*)(*(int*)((byte*)list + 12));
        *(int*)iterator = 0;
        if (!((uint)pv <= (uint)(*(int*)((byte*)list + 16))))
        {
            ThrowOutOfRange();
        }
        *(int*)iterator = *(int*)list;
        *(int*)((byte*)iterator + 4) = (int)pv;
        return iterator;
    }

    /// <summary>
    /// The end iterator applies the same begin ≤ end check before it stores the end pointer.
    /// </summary>
    internal static unsafe SampleEntryIterator* GetEndIterator(SampleEntryList* list, SampleEntryIterator* iterator)
    {
        SampleEntry* pv = (SampleEntry*)(*(int*)((byte*)list + 16));
        *(int*)iterator = 0;
        if (!((uint)(*(int*)((byte*)list + 12)) <= (uint)pv))
        {
            ThrowOutOfRange();
        }
        *(int*)iterator = *(int*)list;
        *(int*)((byte*)iterator + 4) = (int)pv;
        return iterator;
    }

    internal static unsafe void ReleaseEntries(NativeMediaSample* allocator, SampleEntry* block, uint count)
    {
        DeleteMemory(block);
    }

    /// <summary>
    /// Same begin-cursor sequence as GetBeginIterator, applied to ItemList.
    /// </summary>
    internal static unsafe ItemIterator* GetBeginCursor(ItemList* list, ItemIterator* iterator)
    {
        ItemRecord* pv = (ItemRecord*)(*(int*)((byte*)list + 12));
        *(int*)iterator = 0;
        if (!((uint)pv <= (uint)(*(int*)((byte*)list + 16))))
        {
            ThrowOutOfRange();
        }
        *(int*)iterator = *(int*)list;
        *(int*)((byte*)iterator + 4) = (int)pv;
        return iterator;
    }

    /// <summary>
    /// Same end-cursor sequence as GetEndIterator, applied to ItemList.
    /// </summary>
    internal static unsafe ItemIterator* GetEndCursor(ItemList* list, ItemIterator* iterator)
    {
        ItemRecord* pv = (ItemRecord*)(*(int*)((byte*)list + 16));
        *(int*)iterator = 0;
        if (!((uint)(*(int*)((byte*)list + 12)) <= (uint)pv))
        {
            ThrowOutOfRange();
        }
        *(int*)iterator = *(int*)list;
        *(int*)((byte*)iterator + 4) = (int)pv;
        return iterator;
    }

    internal static unsafe void ReleaseItems(NativeTimeline* allocator, ItemRecord* block, uint count)
    {
        DeleteMemory(block);
    }

    internal static unsafe void ReleaseBlocks(NativeChannelMap* allocator, BlockRecord* block, uint count)
    {
        DeleteMemory(block);
    }

    internal static unsafe void ReleaseRecords(NativePlanarLayout* allocator, RecordData* block, uint count)
    {
        DeleteMemory(block);
    }

    /// <summary>
    /// Destroys the buckets in the range first to last with the allocator at offset 8. It neither
    /// frees the array nor changes the vector's pointers.
    /// </summary>
    internal static unsafe void RehashBuckets(BucketTable* table, Bucket* first, Bucket* last)
    {
        ItemRef tag = new ItemRef();
        DestroyBuckets(first, last, (NativeSurfaceInfo*)((byte*)table + 8), tag);
    }

    internal static unsafe void ReleaseBucketArray(NativeSurfaceInfo* allocator, Bucket* block, uint count)
    {
        DeleteMemory(block);
    }

    /// <summary>
    /// Writes *value into count consecutive slots and returns the address just past them. For
    /// example, count 3 from 0x2000 returns 0x200C, and count 0 returns first unchanged.
    /// </summary>
    internal static unsafe DecodedFrame** CopyPointers(FramePointerList* list, DecodedFrame** first, uint count, DecodedFrame** value)
    {
        uint num = count;
        DecodedFrame** pv2 = first;
        if (0u < count)
        {
            do
            {
                *(int*)pv2 = *(int*)value;
                num--;
                pv2 = (DecodedFrame**)((byte*)pv2 + 4);
            }
            while (num > 0u);
        }
        return (DecodedFrame**)((int)(count * 4u) + (int)first);
    }

    /// <summary>
    /// Copies the pointers from first to last so they start at destination, and returns the address
    /// just past the copy. For example, 3 pointers make 12 bytes and the result is destination +
    /// 12. The byte size is passed as both the destination and the source size.
    /// </summary>
    internal static unsafe DecodedFrame** MoveRangeBackward(FramePointerList* list, DecodedFrame** first, DecodedFrame** last, DecodedFrame** destination)
    {
        uint num = (uint)((int)((byte*)last - (byte*)first) >> 2);
        int size = (int)num * 4;
        byte* end = (byte*)destination + size;
        if (num > 0u)
        {
            MoveMemory(destination, (uint)size, first, (uint)size);
        }
        return (DecodedFrame**)end;
    }

    /// <summary>
    /// Places the range so that it ends at destinationEnd and returns its new start. For example, 2
    /// pointers with destinationEnd 0x3010 are copied to 0x3008, and 0x3008 is returned. This
    /// direction suits shifting a range toward higher addresses.
    /// </summary>
    internal static unsafe DecodedFrame** MoveRangeForward(DecodedFrame** first, DecodedFrame** last, DecodedFrame** destinationEnd)
    {
        int num = (int)((byte*)last - (byte*)first) >> 2;
        int size = num * 4;
        DecodedFrame** pv = (DecodedFrame**)((byte*)destinationEnd - size);
        if (num > 0)
        {
            MoveMemory(pv, (uint)size, first, (uint)size);
        }
        return pv;
    }

    internal static unsafe void FreeHandle(LinkStorage* storage)
    {
        DeleteMemory((void*)(*(int*)storage));
    }

    /// <summary>
    /// Frees the raw array and zeroes begin, end and capacity. Unlike ClearBuckets, no element is
    /// destroyed first.
    /// </summary>
    internal static unsafe void ClearBuffer(LinkVector* vector)
    {
        uint num = (uint)(*(int*)((byte*)vector + 12));
        if (num != 0)
        {
            DeleteMemory((void*)num);
        }
        *(int*)((byte*)vector + 12) = 0;
        *(int*)((byte*)vector + 16) = 0;
        *(int*)((byte*)vector + 20) = 0;
    }

    internal static unsafe void ReleaseMpBlocks(NativePtrPairA* allocator, Bucket.Link* block, uint count)
    {
        DeleteMemory(block);
    }

    /// <summary>
    /// Returns null when decoding is unsupported or the codec is not H264. subtype and format only
    /// choose the codec; size and frame time go to the constructor.
    /// </summary>
    internal static unsafe NativeDecoder* TryCreateDecoder(NativeFlag subtype, NativeFlag format, int width, int height, long frameTime)
    {
        if (!DecoderSupported)
        {
            return null;
        }
        if (ClassifyCodec(subtype, format) == CodecKind.H264)
        {
            NativeH264Decoder* memory = (NativeH264Decoder*)AllocateMemory(296u);
            bool constructed = false;
            NativeH264Decoder* decoder;
            try
            {
                // A failed 296-byte allocation returns null instead of throwing. If the
                // constructor throws, constructed stays false and the finally block frees the
                // memory.
                if (memory != null)
                {
                    decoder = ConstructH264Decoder(memory, width, height, frameTime);
                }
                else
                {
                    decoder = null;
                }
                constructed = true;
            }
            finally
            {
                if (!constructed)
                {
                    DeleteMemory(memory);
                }
            }
            return (NativeDecoder*)decoder;
        }
        return null;
    }

    /// <summary>
    /// Entries are 32 bytes. One whose byte 5 is 1 while byte 6 is 0 only has byte 5 cleared and
    /// stays counted. Any other entry is wiped from offset 4 to offset 31, and the table's count at
    /// offset 20 drops by one.
    /// </summary>
    internal static unsafe void ReleaseSlotEntry(SlotTable* table, SlotEntry* entry)
    {
        if (*((byte*)entry + 5) == 1 && *((byte*)entry + 6) == 0)
        {
            *((byte*)entry + 5) = 0;
        }
        else
        {
            *((byte*)entry + 4) = 0;
            *((byte*)entry + 5) = 0;
            *((byte*)entry + 6) = 0;
            *(short*)((byte*)entry + 12) = 0;
            *(long*)((byte*)entry + 16) = 0L;
            *(int*)((byte*)entry + 24) = 0;
            *(int*)((byte*)entry + 28) = 0;
            *((byte*)entry + 7) = 0;
            *(int*)((byte*)entry + 8) = 0;
            *(int*)((byte*)table + 20) += -1;
        }
    }

    /// <summary>
    /// The 16 bytes from offset 24 list slot indices, and 255 marks an empty position. The low 7
    /// bits select a 32-byte entry in the array whose pointer is at offset 0; for example, 0x83
    /// selects entry 3 at base + 96. Every position is reset to 255, and the ring counter at offset
    /// 76 is then cleared.
    /// </summary>
    internal static unsafe void ReleaseAllSlots(SlotTable* table)
    {
        byte* pv1 = (byte*)table + 24;
        uint num = 16u;
        do
        {
            byte index = *pv1;
            if (index != 255)
            {
                ReleaseSlotEntry(table, (SlotEntry*)((index & 127) * 32 + *(int*)table));
            }
            *pv1 = 255;
            pv1++;
            num--;
        }
        while (num > 0u);
        ClearCounter((RingCounter*)((byte*)table + 76));
    }

    /// <summary>
    /// Scans the first n order positions, where n is the int at offset 4. It returns the entry
    /// whose key at offset 12 matches and whose bytes 4 and 5 are both nonzero.
    /// </summary>
    internal static unsafe byte FindSlotByKey(SlotTable* table, ushort key)
    {
        int num4 = 0;
        int num3 = *(int*)((byte*)table + 4);
        if (0 < num3)
        {
            byte* pv3 = (byte*)table + 24;
            do
            {
                // 127 is both the stop marker and the not-found result. An empty position (255)
                // masks to 127, so the scan ends at the first empty position.
                byte num2 = (byte)(pv3[num4] & 127);
                if (num2 == 127)
                {
                    return 127;
                }
                SlotEntry* pv = (SlotEntry*)(num2 * 32 + *(int*)table);
                if (*(ushort*)((byte*)pv + 12) == key && *((byte*)pv + 5) != 0 && *((byte*)pv + 4) != 0)
                {
                    return num2;
                }
                num4++;
            }
            while (num4 < num3);
        }
        return 127;
    }

    /// <summary>
    /// The number of elements held is the int at offset 28.
    /// </summary>
    internal static unsafe uint GetCount(RingCounter* counter)
    {
        return (uint)(*(int*)((byte*)counter + 28));
    }

    /// <summary>
    /// Removes one element by advancing the head index at offset 24, wrapping to 0 when it reaches
    /// the capacity at offset 20. For example, capacity 4, head 3 and count 2 become head 0 and
    /// count 1. When the count reaches 0 the head also resets to 0. A count of 0 changes nothing.
    /// </summary>
    internal static unsafe void DecrementCount(RingCounter* counter)
    {
        uint num = (uint)(*(int*)((byte*)counter + 28));
        if (num != 0)
        {
            *(int*)((byte*)counter + 24) += 1;
            if ((uint)(*(int*)((byte*)counter + 20)) <= (uint)(*(int*)((byte*)counter + 24)))
            {
                *(int*)((byte*)counter + 24) = 0;
            }
            num = num - 1u;
            *(int*)((byte*)counter + 28) = (int)num;
            if (num == 0)
            {
                *(int*)((byte*)counter + 24) = 0;
            }
        }
    }

    internal static unsafe void FreeHandle(PictureStorage* storage)
    {
        DeleteMemory((void*)(*(int*)storage));
    }

    internal static unsafe void FreeHandle(IntStorage* storage)
    {
        DeleteMemory((void*)(*(int*)storage));
    }

    internal static unsafe void FreeHandle(PocStorage* storage)
    {
        DeleteMemory((void*)(*(int*)storage));
    }

    /// <summary>
    /// Integer counterpart of CopyPointers: it fills count ints with *value and returns first +
    /// count * 4.
    /// </summary>
    internal static unsafe int* CopyInts(IntList* list, int* first, uint count, int* value)
    {
        uint num = count;
        int* pv = first;
        if (0u < count)
        {
            do
            {
                *pv = *value;
                num--;
                pv = (int*)((byte*)pv + 4);
            }
            while (num > 0u);
        }
        return (int*)((int)(count * 4u) + (int)first);
    }

    /// <summary>
    /// Frees the array and zeroes begin, end and capacity without touching the entries.
    /// </summary>
    internal static unsafe void ClearList(PictureList* list)
    {
        uint num = (uint)(*(int*)((byte*)list + 12));
        if (num != 0)
        {
            DeleteMemory((void*)num);
        }
        *(int*)((byte*)list + 12) = 0;
        *(int*)((byte*)list + 16) = 0;
        *(int*)((byte*)list + 20) = 0;
    }

    internal static unsafe void ReleaseListItems(NativePtrPairB* allocator, PictureEntry* block, uint count)
    {
        DeleteMemory(block);
    }

    internal static unsafe void ReleaseIntBuffer(NativePtrPairC* allocator, int* block, uint count)
    {
        DeleteMemory(block);
    }

    /// <summary>
    /// Copies the pointers from first to last so they start at destination, and returns the address
    /// just past the copy. The tag is not read.
    /// </summary>
    internal static unsafe PictureEntry** MoveRangeForwardH264PictureEntry(PictureEntry** first, PictureEntry** last, PictureEntry** destination, PointerTag* tag)
    {
        uint num = (uint)((int)((byte*)last - (byte*)first) >> 2);
        int size = (int)num * 4;
        byte* end = (byte*)destination + size;
        if (num > 0u)
        {
            MoveMemory(destination, (uint)size, first, (uint)size);
        }
        return (PictureEntry**)end;
    }

    /// <summary>
    /// Integer counterpart of MoveRangeBackward: the result is destination + (last − first).
    /// </summary>
    internal static unsafe int* MoveRangeBackwardInt(IntList* list, int* first, int* last, int* destination)
    {
        uint num = (uint)((int)((byte*)last - (byte*)first) >> 2);
        int size = (int)num * 4;
        byte* end = (byte*)destination + size;
        if (num > 0u)
        {
            MoveMemory(destination, (uint)size, first, (uint)size);
        }
        return (int*)end;
    }

    /// <summary>
    /// Integer counterpart of MoveRangeForward: the range ends at destinationEnd and its new start
    /// is returned.
    /// </summary>
    internal static unsafe int* MoveRangeForwardInt(int* first, int* last, int* destinationEnd)
    {
        int num = (int)((byte*)last - (byte*)first) >> 2;
        int size = num * 4;
        int* pv = (int*)((byte*)destinationEnd - size);
        if (num > 0)
        {
            MoveMemory(pv, (uint)size, first, (uint)size);
        }
        return pv;
    }

    /// <summary>
    /// Same zero-then-check begin sequence as GetBeginIterator, applied to the picture list.
    /// </summary>
    internal static unsafe PictureIterator* GetBeginIteratorH264PictureIterator(PictureList* list, PictureIterator* iterator)
    {
        PictureEntry* pv = (PictureEntry*)(*(int*)((byte*)list + 12));
        *(int*)iterator = 0;
        if (!((uint)pv <= (uint)(*(int*)((byte*)list + 16))))
        {
            ThrowOutOfRange();
        }
        *(int*)iterator = *(int*)list;
        *(int*)((byte*)iterator + 4) = (int)pv;
        return iterator;
    }

    /// <summary>
    /// Zeroes the three pointers without freeing earlier storage, so the list must not own a block
    /// yet. A count of 0 returns false with the list empty. Above 268435455 it throws, because that
    /// is the largest count whose 16-byte size fits in 32 bits. For example, count 3 at 0x4000 sets
    /// begin and end to 0x4000 and capacity to 0x4030.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool ReserveItems(PictureList* list, uint count)
    {
        *(int*)((byte*)list + 12) = 0;
        *(int*)((byte*)list + 16) = 0;
        *(int*)((byte*)list + 20) = 0;
        if (count == 0)
        {
            return false;
        }
        if (268435455u < count)
        {
            ThrowLengthError();
        }
        PictureEntry* pv2 = AllocatePictures((NativePtrPairB*)((byte*)list + 8), count);
        *(int*)((byte*)list + 12) = (int)pv2;
        *(int*)((byte*)list + 16) = (int)pv2;
        *(int*)((byte*)list + 20) = (int)count * 16 + (int)pv2;
        return true;
    }

    /// <summary>
    /// Forwards to InsertPictures with a default-constructed tag.
    /// </summary>
    internal static unsafe void InsertWithDefault(PictureList* list, PictureListPosition position, PictureInputIterator first, PictureInputIterator last)
    {
        IteratorTag tag = new IteratorTag();
        InsertPictures(list, position, first, last, tag);
    }

    /// <summary>
    /// Compares only the ints at offset 4 of the two counters.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool AreDifferent(RefCounter* left, RefCounter* right)
    {
        return *(int*)((byte*)left + 4) != *(int*)((byte*)right + 4);
    }

    /// <summary>
    /// Adds one to the int at offset 4 and returns the same pointer.
    /// </summary>
    internal static unsafe RefCounter* AddRef(RefCounter* counter)
    {
        *(int*)((byte*)counter + 4) += 1;
        return counter;
    }

    /// <summary>
    /// Copies the pictures from first to last into destination using the allocator at offset 8, and
    /// returns CopyPictures' result.
    /// </summary>
    internal static unsafe PictureEntry* AllocateFromPool(PictureList* list, PictureInputIterator first, PictureInputIterator last, PictureEntry* destination)
    {
        return CopyPictures(first, last, destination, (NativePtrPairB*)((byte*)list + 8));
    }

    /// <summary>
    /// For structure 3 the limit is the int at offset 24; for any other structure it is twice that
    /// value plus one. For example, value 5 with a structure other than 3 gives limit 11.
    /// </summary>
    internal static unsafe void NotifyBuckets(Bucket* bucket, SlotTable* slots)
    {
        int* frameNumber;
        int limit;
        if (3 == *(int*)((byte*)bucket + 32))
        {
            frameNumber = (int*)((byte*)bucket + 24);
            limit = *frameNumber;
        }
        else
        {
            frameNumber = (int*)((byte*)bucket + 24);
            limit = *frameNumber * 2 + 1;
        }
        int num = 0;
        // Links are 8 bytes, and the count is taken once. The check inside the loop recomputes it
        // and throws if the index passes the current end.
        int count = (*(int*)((byte*)bucket + 16) - *(int*)((byte*)bucket + 12)) >> 3;
        if (0 < count)
        {
            do
            {
                if ((uint)num >= (uint)((*(int*)((byte*)bucket + 16) - *(int*)((byte*)bucket + 12)) >> 3))
                {
                    ThrowOutOfRange();
                }
                Bucket.Link* link = (Bucket.Link*)(num * 8 + *(int*)((byte*)bucket + 12));
                // Only links whose first int is 1 mark a slot, at index limit − link value − 1.
                // For example, limit 11 and a link value of 2 mark index 8, passing the int at
                // offset 24, the int at offset 28 and the structure.
                if (*(int*)link == 1)
                {
                    MarkSlot(slots, limit - *(int*)((byte*)link + 4) - 1, *frameNumber, *(int*)((byte*)bucket + 28), (PictureStructure)(*(int*)((byte*)bucket + 32)));
                }
                num++;
            }
            while (num < count);
        }
    }

    /// <summary>
    /// Works like ReserveItems with 8-byte links. The limit 536870911 is the largest count whose
    /// byte size fits in 32 bits, and for example count 2 at 0x5000 gives capacity 0x5010.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool ReserveBits(LinkVector* vector, uint count)
    {
        *(int*)((byte*)vector + 12) = 0;
        *(int*)((byte*)vector + 16) = 0;
        *(int*)((byte*)vector + 20) = 0;
        if (count == 0)
        {
            return false;
        }
        if (536870911u < count)
        {
            ThrowCapacityError();
        }
        Bucket.Link* pv2 = AllocateLinks((NativePtrPairA*)((byte*)vector + 8), count);
        *(int*)((byte*)vector + 12) = (int)pv2;
        *(int*)((byte*)vector + 16) = (int)pv2;
        *(int*)((byte*)vector + 20) = (int)count * 8 + (int)pv2;
        return true;
    }

    /// <summary>
    /// Returns true once the bit position at offset 12 reaches the byte length at offset 8 times 8.
    /// For example, with 4 bytes, position 31 gives false and position 32 gives true.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsFull(BitBuffer* buffer)
    {
        int num;
        if (*(int*)((byte*)buffer + 12) < *(int*)((byte*)buffer + 8) << 3)
        {
            num = 0;
        }
        else
        {
            num = 1;
        }
        return (num != 0);
    }

    /// <summary>
    /// Returns the unsigned code read by ReadExpGolombCode.
    /// </summary>
    internal static unsafe uint ReadBits(BitReader* reader)
    {
        return ReadExpGolombCode(reader);
    }

    /// <summary>
    /// Maps the code k to (k+1)/2, making it negative when k is even. So 0→0, 1→1, 2→−1, 3→2, 4→−2.
    /// </summary>
    internal static unsafe int ReadSignedBits(BitReader* reader)
    {
        int num;
        uint num2 = ReadExpGolombCode(reader);
        num = (int)((num2 + 1u) >> 1);
        if ((num2 & 1u) == 0)
        {
            num = -num;
        }
        return num;
    }

    /// <summary>
    /// Returns true when the reader's position has reached the last set bit of the data, or has
    /// passed the end of the data. The data start is at offset 0 (pointer-sized), the byte length
    /// at offset 8 and the bit position at offset 12.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool HasMoreBits(BitReader* reader)
    {
        int num2 = *(int*)((byte*)reader + 8);
        int num4 = *(int*)((byte*)reader + 12);
        if (num4 >= num2 << 3)
        {
            return true;
        }
        nint num3 = *(nint*)reader;
        // Starts at the final byte and walks back past zero bytes to find the last byte that has a
        // set bit.
        byte* pv2 = (byte*)(num2 + num3 - 1);
        if (*pv2 == 0)
        {
            while (!((nuint)num3 > (nuint)pv2))
            {
                pv2--;
                if (*pv2 != 0)
                {
                    break;
                }
            }
        }
        // If no nonzero byte is found, the method reports true.
        if (!((nuint)pv2 >= (nuint)num3))
        {
            Debug.DebugAssert(false);
            return true;
        }
        int num = 0;
        byte num6 = *pv2;
        // Counts the zero bits below the lowest set bit. The byte is nonzero here, so the loop
        // always stops.
        if ((num6 & 1) == 0)
        {
            do
            {
                num++;
            }
            while (((num6 >> num) & 1) == 0);
        }
        // Bits are counted from the most significant bit of the first byte. For example, if the
        // last nonzero byte is 0x80 at offset 1, the count is 7 and the result is 1*8 − 7 + 7 = 8.
        // Position 8 then returns true and position 7 returns false.
        return ((((int)(pv2 - (byte*)num3) << 3) - num + 7) <= num4);
    }

    /// <summary>
    /// Tries the pattern at each start position while enough bytes remain, and returns the first
    /// match or last when there is none. An empty pattern matches at first. The two int pointers
    /// are not read.
    /// </summary>
    internal static unsafe byte* FindSubsequence(byte* first, byte* last, byte* patternFirst, byte* patternLast, int* reserved1, int* reserved2)
    {
        int num = (int)(last - first);
        int num2 = (int)(patternLast - patternFirst);
        if (num2 <= num)
        {
            do
            {
                byte* pv = patternFirst;
                while (true)
                {
                    if (pv == patternLast)
                    {
                        return first;
                    }
                    if (*(first + (pv - patternFirst)) != *pv)
                    {
                        break;
                    }
                    pv++;
                }
                first++;
                num--;
            }
            while (num2 <= num);
        }
        return last;
    }

    /// <summary>
    /// Returns the bit position at offset 12, the same field that IsFull compares.
    /// </summary>
    internal static unsafe int GetUsedCount(BitBuffer* buffer)
    {
        return *(int*)((byte*)buffer + 12);
    }

    /// <summary>
    /// A stored value above threshold is lowered by wrap. For example, threshold 10, wrap 16 and
    /// value 14 give −2. A frame returns that number. A field doubles it and adds 1 when byte 3
    /// equals the structure, so a matching field with −2 gives −3.
    /// </summary>
    internal static unsafe int ComputeSlotSize(PictureEntry* entry, int threshold, int wrap, PictureStructure structure)
    {
        int num;
        ushort value = *(ushort*)entry;
        if (value > threshold)
        {
            num = value - wrap;
        }
        else
        {
            num = value;
        }
        if (PictureStructure.Frame == structure)
        {
            return num;
        }
        int num2 = (*((byte*)entry + 3) == (int)structure) ? 1 : 0;
        return num * 2 + num2;
    }

    /// <summary>
    /// Computes the same key for both entries with ComputeSlotSize's rules, reading threshold, wrap
    /// and structure from offsets 0, 4 and 8. It returns true when left's key is larger, which
    /// gives a descending order. For example, with threshold 10 and wrap 16 for frames, left 3
    /// against right 14 (key −2) returns true.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool CompareSlots(PocComparer* comparer, PictureEntry* left, PictureEntry* right)
    {
        int num3;
        int num4 = *(int*)comparer;
        PictureStructure structure = (PictureStructure)(*(int*)((byte*)comparer + 8));
        ushort num2 = *(ushort*)left;
        int num;
        if (num2 > num4)
        {
            num = num2 - *(int*)((byte*)comparer + 4);
        }
        else
        {
            num = num2;
        }
        int num8;
        if (PictureStructure.Frame == structure)
        {
            num8 = num;
        }
        else
        {
            int num5 = (*((byte*)left + 3) == (int)structure) ? 1 : 0;
            num8 = num * 2 + num5;
        }
        ushort num6 = *(ushort*)right;
        if (num6 > num4)
        {
            num3 = num6 - *(int*)((byte*)comparer + 4);
        }
        else
        {
            num3 = num6;
        }
        int num9;
        if (PictureStructure.Frame == structure)
        {
            num9 = num3;
        }
        else
        {
            int num7 = (*((byte*)right + 3) == (int)structure) ? 1 : 0;
            num9 = num3 * 2 + num7;
        }
        return num8 > num9;
    }
}
