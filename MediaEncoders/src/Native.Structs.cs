/*
 * The native structs of this part's C++ side (DirectShow filters and pins, the H.264 parser and
 * decoder state, the audio deque, STL vectors, nodes and iterators, COM helpers), each declared
 * once as a plain struct. Managed code reaches their contents only through byte offsets, so none
 * carries fields; the callers allocate the sizes they read. The few kept by value (iterators,
 * comparers) have the size their readers reach.
 */
using System.Runtime.InteropServices;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Tests")]

/// <summary>
/// None of these structs has fields, so sizeof or Marshal.SizeOf reports one byte for each of them
/// and never the native size. Allocating with either would reserve a single byte. As pointer
/// targets, the separate types keep a pointer to one native object from being passed where another
/// is expected without an explicit cast.
/// </summary>
internal struct ListViewHandle { }
internal struct NodeViewHandle { }
/// <summary>
/// Unlike most of its neighbours this struct is public, so it can appear in public member
/// signatures and be used from other assemblies. Putting an internal type in a public signature is
/// a compile error.
/// </summary>
public struct AnsiString { }
internal struct AnsiStringHolder { }
internal struct ArrayCopier { }
internal struct ArrayPointer { }
internal struct ArrayWrapper { }
internal struct AudioPacketRoot { }
internal struct AudioSink { }
internal struct FieldOrderCounts { }
internal struct bi { }
internal struct BitBuffer { }
internal struct BitReader { }
internal struct BlockList { }
internal struct BlockPointer { }
internal struct BlockRecord { }
internal struct BlockStorage { }
internal struct BucketStorage { }
internal struct BucketTable { }
internal struct BufferInfo { }
internal struct BufferOwner { }
internal struct BufferSpec { }
internal struct BufferState { }
internal struct ByteRange { }
internal struct Channel { }
internal struct ChannelArgs { }
internal struct ChannelHandle { }
internal struct ChildNode { }
internal struct ClockRef { }
internal struct ConfigBlock { }
internal struct ContextHandle { }
internal struct ContextOwner { }
internal struct CoreHandle { }
internal struct CostTable { }
internal struct CreateFilterResult { }
internal struct DataSource { }
internal struct DecodedFrame { }
internal struct DecoderInput { }
internal struct DequeNative { }
internal struct DrHandle { }
internal struct DynamicTextureRoot { }
internal struct ElementBuffer { }
internal struct Encoder { }
internal struct EncoderContext { }
internal struct EncoderNative { }
internal struct EntryStorage { }
internal struct EntryV1 { }
internal struct EntryV2 { }
internal struct FileSink { }
internal struct FramePointerList { }
internal struct FrameStorage { }
internal struct GcHandleRef { }
internal struct GcRef { }
internal struct HandleRef { }
/// <summary>
/// Public for the same reason as AnsiString: it can appear in public signatures, which an internal
/// type cannot.
/// </summary>
public struct HandleValue { }
internal struct HandleWrapper { }
internal struct HeaderBlock { }
internal struct HGlobalBuffer { }
internal struct IntList { }
internal struct IntStorage { }
internal struct Item { }
internal struct ItemArray { }
internal struct ItemIterator { }
internal struct ItemList { }
internal struct ItemPointer { }
internal struct ItemRecord { }
internal struct ItemRef { }
internal struct ItemStorage { }
internal struct IteratorTag { }
internal struct CropWindow { }
internal struct JoHandle { }
internal struct LayerState { }
internal struct LinkStorage { }
internal struct LinkVector { }
internal struct ListBase { }
internal struct ListBlockHolder { }
internal struct ListCache { }
internal struct ListHandle { }
internal struct LockGuard { }
internal struct LockTarget { }
internal struct LayerItem { }
internal struct PictureParameterSet { }
internal struct SequenceParameterSet { }
internal struct ManagedObjectHandle { }
internal struct IteratorCategory { }
internal struct MemoryHolder { }
internal struct MemoryRef { }
internal struct LayerItemVector { }
internal struct mj { }
internal struct mk { }
internal struct PictureItemVector { }
internal struct PictureItem { }
internal struct H264BucketVector { }
internal struct ModuleAnchor { }
internal struct ModuleLoader { }
/// <summary>
/// Public, so pointers to it can appear in public signatures and be used by other assemblies.
/// </summary>
public struct NativeAudioRenderer { }
internal struct NativeAudioSink { }
internal struct NativeAudioStream { }
internal struct NativeAudioStub { }
internal struct NativeBlock { }
internal struct NativeBuffer { }
internal struct NativeCaptureDevice { }
internal struct NativeCell { }
internal struct NativeConfig { }
internal struct NativeContext { }
internal struct NativeDecoder { }
internal struct NativeElement { }
internal struct NativeEntry { }
public struct NativeErrorInfo { }
internal struct NativeFilter { }
internal struct NativeFilterBuilder { }
internal struct NativeFlag { }
internal struct NativeH264Decoder { }
internal struct NativeHolderA { }
internal struct NativeHolderB { }
internal struct NativeHolderC { }
internal struct NativeHolderD { }
internal struct NativeHolderE { }
internal struct NativeHolderF { }
internal struct NativeHolderG { }
internal struct NativeHolderH { }
internal struct NativeHolderI { }
internal struct NativeImage { }
internal struct NativeIoMode { }
internal struct NativeItem { }
internal struct NativeMessage { }
internal struct NativeModuleHandle { }
internal struct NativeName { }
internal struct NativeNode { }
public struct NativePlayerContext { }
internal struct NativeQuery { }
internal struct NativeQueryArgs { }
internal struct NativeQueryTarget { }
internal struct NativeRecord { }
internal struct NativeRef { }
internal struct NativeRequest { }
internal struct NativeResponse { }
internal struct NativeSession { }
internal struct NativeSlot { }
internal struct NativeSubtitleRenderer { }
internal struct NativeSyncController { }
internal struct NativeTag { }
internal struct NativeValue { }
internal struct NativeVideoPipeline { }
internal struct NodeBlockHolder { }
internal struct NodeHandle { }
internal struct NodeHolder { }
internal struct NodeRef { }
internal struct H264LinkVector { }
internal struct ny { }
internal struct ObjectRoot { }
internal struct OutputBits { }
internal struct OutputConfig { }
/// <summary>
/// Size = 8 sets the struct's layout size to eight bytes even though it has no fields. Locals,
/// array elements and by-value copies then reserve and copy eight bytes. Without it the struct
/// would be one byte, and a read of an int at offset 4, covering bytes 4 to 7, would run past its
/// end.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct H264PictureInputIterator { }
internal struct PairCache { }
internal struct PathHolder { }
/// <summary>
/// Fixed at eight bytes like H264PictureInputIterator, so a copied position keeps every byte its
/// readers reach.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct H264PictureListPosition { }
internal struct H264PictureRange { }
internal struct H264PictureEntry { }
internal struct PictureEntry { }
/// <summary>
/// The plain picture iterator also carries an explicit eight-byte size, so copies of it keep all
/// eight bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct PictureInputIterator { }
internal struct PictureIterator { }
internal struct PictureList { }
/// <summary>
/// An explicit eight-byte size, so the position survives being copied by value with all eight bytes
/// intact.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct PictureListPosition { }
internal struct PictureStorage { }
internal struct H264PictureList { }
internal struct H264PictureAllocator { }
internal struct PocComparer { }
internal struct PocStorage { }
internal struct PointerTag { }
internal struct H264PictureIterator { }
internal struct H264LinkIterator { }
/// <summary>
/// The comparer is fixed at eight bytes because it is kept by value. A copy handed to a sort or
/// search routine then brings all eight bytes its readers use.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct PocDistanceComparer { }
internal struct SecondFieldComparer { }
/// <summary>
/// Size = 4 gives this comparer room for exactly one 32-bit value, for example an int read at
/// offset 0. The other comparers are left at the default one-byte size.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct LowerPocComparer { }
internal struct MinPocAscendingComparer { }
internal struct MinPocDescendingComparer { }
internal struct H264BucketIterator { }
internal struct qt { }
internal struct Query { }
internal struct PictureItemIterator { }
internal struct HrdParameters { }
internal struct RangeCursor { }
public struct ExportSource { }
internal struct RecordData { }
internal struct RecordList { }
internal struct RecordStorage { }
internal struct RefCounter { }
internal struct RefHandle { }
internal struct ReleaseHandle { }
internal struct ReleaseTarget { }
internal struct ReleaseWrapper { }
internal struct ResourceHandle { }
internal struct ResourceHolder { }
internal struct ExportVideoPin { }
internal struct RingCounter { }
internal struct IntelExportSink { }
internal struct SampleEntry { }
internal struct SampleEntryIterator { }
internal struct SampleEntryList { }
internal struct ScheduleHelperHandle { }
internal struct ScopedLock { }
internal struct ScopedRelease { }
internal struct SegmentRef { }
internal struct SegmentStorage { }
internal struct Session { }
internal struct SessionArgs { }
internal struct SessionObject { }
internal struct SessionState { }
internal struct SlotEntry { }
internal struct SlotTable { }
internal struct SpanView { }
internal struct StoreHandle { }
internal struct StreamOwner { }
internal struct StreamState { }
internal struct StringRoot { }
internal struct TextureSink { }
internal struct TimeSource { }
internal struct TypeTable { }
internal struct UsSpan { }
internal struct VideoInfoHeader { }
internal struct VideoInfoHeader2 { }
internal struct WrapperRef { }
internal struct YjRef { }
internal struct YsRef { }
internal struct YtRef { }
internal struct YuRef { }
internal struct YuvTextureSetHandle { }
internal struct YyRef { }
internal struct ZeroTarget { }
/// <summary>
/// A nested struct adds no field to its outer struct, so Bucket stays empty. Its inner type is
/// named Bucket.Link, which keeps it a distinct type from H264Bucket.Link.
/// </summary>
internal struct Bucket { internal struct Link { } }
internal struct ComFactory { internal struct FactoryArgs { } }
internal struct ComString { internal struct Data { } }
internal struct DeviceState { internal struct SubState { } }
internal struct EncoderState { internal struct EncoderFlags { } }
internal struct HandleBase { internal struct SegmentInfo { } }
internal struct ListBlockOwner { internal struct BlockEntry { } }
internal struct ListOwner { internal struct ListEntry { } }
/// <summary>
/// Both nested types are reached through the outer name, as H264Parser.LayerData and
/// H264Parser.PictureData. Like the other outer structs, H264Parser itself stays fieldless.
/// </summary>
internal struct H264Parser { internal struct LayerData { } internal struct PictureData { } }
/// <summary>
/// H264Bucket.Link and Bucket.Link share a simple name, but nesting makes them two unrelated types.
/// A pointer to one cannot be used as the other without a cast.
/// </summary>
internal struct H264Bucket { internal struct Link { } }
internal struct NodeList { internal struct ListNode { } }
/// <summary>
/// PocState.SliceFlags is reached only through its outer name. The nesting adds nothing to
/// PocState's own size.
/// </summary>
internal struct PocState { internal struct SliceFlags { } }
internal struct ResourceOwner { internal struct ResourceEntry { } }
internal struct YeRoot { internal struct YfKey { } }
internal struct YvHolder { internal struct YvNode { } }

/// <summary>
/// Other is 0, so a default or zero-initialised CodecKind reads as Other and never as H264. Only
/// the value 1 selects H264.
/// </summary>
internal enum CodecKind { Other = 0, H264 = 1 }
/// <summary>
/// None is the only named member. A default value is None, and any other number cast to this enum
/// is still accepted as an unnamed value.
/// </summary>
internal enum StreamCodecType { None = 0 }
/// <summary>
/// Decoder output mode kept at decoder offset 24; 0 turns the output flag off.
/// </summary>
internal enum DecoderMode { Off = 0, Level1 = 1, Level2 = 2 }
/// <summary>
/// Override kept at pipeline offset 548: 1 forces interlaced, 2 forces progressive.
/// </summary>
internal enum PlaybackState { Auto = 0, Interlaced = 1, Progressive = 2 }
/// <summary>
/// Picture structure as the H.264 entries keep it in their byte 3.
/// </summary>
internal enum PictureStructure { TopField = 1, BottomField = 2, Frame = 3 }
/// <summary>
/// Status of the codec SDK session calls: 0 is success, negative values are failures.
/// </summary>
internal enum ResultCode { Success = 0 }
/// <summary>
/// ValueArg has no members and an int underlying type, so every value comes from a cast. For
/// example, (ValueArg)5 holds 5, and default(ValueArg) holds 0.
/// </summary>
internal enum ValueArg { }
