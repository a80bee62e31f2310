/*
 * Keeps a list of recorded stroke groups (RecordInfo), each with its own timeline of drawing,
 * fully drawn, erasing, aging and erased phases, and works out which strokes are visible at a
 * given time. readRecordInfo rebuilds every record's current shape and the cached composite
 * last_read_result_collection, but only when the time reaches last_ending_time, the earliest
 * moment anything can change. The write, remove, replace, scale and clear methods edit the records
 * and patch that cache in place. Each of them publishes the result through ValueNotAnimated, whose
 * setter raises isUpdated and whose getter lowers it. The read, write, clear, shake and pointer
 * methods take a Monitor on syncronized_object, and renderers can hold the same lock across calls
 * with startReference/endReference. WriteToProject and ReadFromXml store the records as indexed
 * XML attributes, with point timestamps as Base64 bytes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml;

namespace AudioPlayback
{
    /**
     * @brief 描画に関するパラメータを扱うクラス
     */

    public class ParamStrokeCollection : ParamBase<GUIDStrokeCollection>
    {
        /// <summary>
        /// Per-record particle settings. durationOfLife is the length of the aging phase that
        /// follows the erase window, and also decides at construction whether an erase window
        /// exists at all. isContinuum false makes every rebuild pass the strokes through
        /// StrokeUtil.TransformLastPoint. declaredDead is set back to false by a refresh or
        /// backward-seek read.
        /// </summary>
        public class ParticleInfo
        {
            public string Name;
            public bool isContinuum;
            public long durationOfLife;
            public Guid bindParticleSystemGuid;
            public string iconPath;
            public TemplateViewMode viewMode;
            public bool declaredDead;

            /// <summary>
            /// Defaults are a continuous stroke with no aging (durationOfLife 0) and no bound
            /// particle system. With these defaults RecordInfo.init puts the erase window at
            /// long.MaxValue.
            /// </summary>
            public ParticleInfo()
            {
                Name = "";
                isContinuum = true;
                durationOfLife = 0;
                bindParticleSystemGuid = Guid.Empty;
                iconPath = "";
                viewMode.reset();
                declaredDead = false;
            }

            /// <summary>
            /// Copies field by field. Of viewMode, only mode is carried over, onto the value that
            /// the new instance's constructor has just reset.
            /// </summary>
            public ParticleInfo Clone()
            {
                ParticleInfo next = new ParticleInfo();
                next.Name = this.Name;
                next.isContinuum = this.isContinuum;
                next.durationOfLife = this.durationOfLife;
                next.bindParticleSystemGuid = this.bindParticleSystemGuid;
                next.iconPath = this.iconPath;
                next.viewMode.mode = viewMode.mode;
                next.declaredDead = declaredDead;
                return next;
            }
        }

        /// <summary>
        /// One recorded stroke group on the timeline. Before drawStartTime nothing is shown. Up to
        /// drawEndTime the stroke is drawn progressively from the point timestamps. Up to
        /// eraseStartTime it is shown whole. Up to eraseEndTime an erase animation runs, then aging
        /// lasts for particleInfo.durationOfLife, and after that the stroke is erased.
        /// recordCollection holds the timestamped source points; nowStateCollection holds the shape
        /// from the last rebuild.
        /// </summary>
        public class RecordInfo
        {
            /// <summary>
            /// One value per branch that readRecordInfo takes for a record. writeRecordInfo and
            /// clearRecordInfo also set Aging or Erased directly.
            /// </summary>
            public enum StrokeState
            {
                BeforeDraw	= 0,
                Drawing		= 1,
                Drew		= 2,
                Erasing		= 3,
                Aging		= 4,
                Erased		= 5,
            }

            /// <summary>
            /// All four times are compared with read_time in readRecordInfo. When eraseStartTime
            /// and eraseEndTime are long.MaxValue, the stroke is never erased.
            /// </summary>
            public long drawStartTime;
            public long drawEndTime;
            public long eraseStartTime;
            public long eraseEndTime;
            /// <summary>
            /// Source points that carry per-point timestamps; the draw and erase animations in
            /// readRecordInfo are computed from this collection.
            /// </summary>
            public CustomStrokeCollection recordCollection;
            /// <summary>
            /// Derived display shape, cleared and recomputed on each rebuild. Methods that match
            /// strokes by StrokeUtil.PrepareStroke compare against this collection, not against
            /// recordCollection.
            /// </summary>
            public GUIDStrokeCollection nowStateCollection;

            public StrokeStyleMode styleMode;
            public StrokeState strokeState;

            public ParticleInfo particleInfo;

            /// <summary>
            /// Shared by both constructors. The erase window is derived from the particle lifespan
            /// here, not passed in, so callers control erasing only through durationOfLife.
            /// </summary>
            private void init(long start_time, long end_time, CustomStrokeCollection record_collection, StrokeStyleMode style_mode, ParticleInfo particle_info)
            {
                drawStartTime = start_time;
                drawEndTime = end_time;



                if (record_collection != null)
                {
                    // The stored record is a clone, so later edits to the caller's collection do
                    // not reach it. The current shape starts as the full, undrawn-in conversion of
                    // that collection.
                    recordCollection = record_collection.Clone();
                    nowStateCollection = record_collection.ConvertToStrokeCollection();
                }
                else
                {
                    recordCollection = new CustomStrokeCollection();
                    nowStateCollection = new GUIDStrokeCollection();
                }
                styleMode = style_mode;
                if(particle_info != null)
                {
                    particleInfo = particle_info.Clone();
                    // The copied particle settings are detached from any particle system, so the
                    // new record starts unbound even if the caller's info was bound.
                    particleInfo.bindParticleSystemGuid = Guid.Empty;
                }
                else
                {
                    particleInfo = new ParamStrokeCollection.ParticleInfo();
                }
                ParamStrokeCollection.ParticleInfo pI = particleInfo;

                //lodが0より大きいときのみgeneratorのstrokeを残す。
                if (pI.durationOfLife > 0)
                {
                    // This is a zero-length erase window at the draw end. For example, end_time
                    // 2000 and durationOfLife 500 give an erase window of 2000..2000, so
                    // readRecordInfo moves straight from drawn to aging, which lasts until 2500.
                    eraseStartTime = drawEndTime;
                    eraseEndTime = eraseStartTime;
                }
                else
                {
                    // With no lifespan, the erase window is pushed to long.MaxValue, so
                    // readRecordInfo keeps the record in the drawn state for good.
                    eraseStartTime = long.MaxValue;
                    eraseEndTime = long.MaxValue;
                }

                if (!pI.isContinuum)
                {
                    // Applies the same last-point transform that readRecordInfo applies on every
                    // rebuild, so the first shape already matches later reads.
                    nowStateCollection = StrokeUtil.TransformLastPoint(nowStateCollection);
                }

                // The state starts as Drew whatever the times are. The next rebuild in
                // readRecordInfo recomputes it from read_time.
                strokeState = StrokeState.Drew;
            }

            public RecordInfo(long start_time, long end_time, CustomStrokeCollection record_collection, StrokeStyleMode style_mode, ParticleInfo particle_info)
            {
                init(start_time, end_time, record_collection, style_mode, particle_info);
            }

            /// <summary>
            /// Used by Clone and ReadFromXml, which overwrite the fields afterwards. Because
            /// durationOfLife is 0 here, the erase times start at long.MaxValue.
            /// </summary>
            public RecordInfo()
            {
                init(0, 0, null, StrokeStyleMode.Normal, null);
            }

            /**
             * @brief noawStateCollectionとrecordCollectionの不一致を疑似的に解消するメソッド
             *        この措置は散発する末尾の筆圧0消失の悪影響を防ぐのに有効
             */
            public void remakeRecordSynchronizedWithNowState()
            {
                // Cuts the first recorded stroke at the end point of the first displayed stroke,
                // so the timed points end where the display was cut off. Both collections must
                // hold at least one stroke, because index 0 is read directly.
                GUIDStrokeCollection gsc_buf = StrokeUtil.CoordinateMultipleStrokeCollection(nowStateCollection);
                CustomStroke cs_remake;
                CustomStylusPointCollection csp_buf;
                
                cs_remake = recordCollection[0];

                Stroke s_buf = gsc_buf[0];
                // The last point of the first coordinated stroke marks where the cut is made.
                StylusPoint sp = s_buf.StylusPoints[s_buf.StylusPoints.Count - 1];
                
                double min_x = sp.X;
                double min_y = sp.Y;

                csp_buf = new CustomStylusPointCollection();

                //新たなガイドをもとに、新しいCustomStylusPointCollectionを作る
                foreach (CustomStylusPoint csp2 in cs_remake.CustomStylusPoints)
                {
                    // Points are copied in order, and the copy stops right after the first point
                    // whose X and Y exactly equal the end point. If no point matches, the whole
                    // stroke is kept. For example, points (0,0),(5,5),(10,10) with an end point of
                    // (5,5) keep (0,0),(5,5).
                    csp_buf.Add(csp2);

                    if (csp2.X == min_x && csp2.Y == min_y)
                    {
                        break;
                    }
                }

                // Only this one rebuilt stroke remains. Any further strokes in recordCollection
                // are dropped, while the drawing attributes and Guid of the first stroke are kept.
                CustomStrokeCollection csc = new CustomStrokeCollection();
                csc.Add(new CustomStroke(csp_buf, cs_remake.drawingAttributes, cs_remake.Guid));

                recordCollection = csc;
            }

            

            /// <summary>
            /// strokeState is not copied and stays at the Drew value set by the default
            /// constructor; the next rebuild in readRecordInfo sets it from the times.
            /// </summary>
            public RecordInfo Clone()
            {
                RecordInfo next = new RecordInfo();
                next.drawStartTime = this.drawStartTime;
                next.drawEndTime = this.drawEndTime;
                next.eraseStartTime = this.eraseStartTime;
                next.eraseEndTime = this.eraseEndTime;
                next.recordCollection = this.recordCollection.Clone();
                next.nowStateCollection = this.nowStateCollection.Clone();
                next.styleMode = this.styleMode;
                next.particleInfo = this.particleInfo.Clone();
                return next;
            }
        }

        /// <summary>
        /// Lock object for Monitor. deepCopy gives each copy its own, so copies never block each
        /// other.
        /// </summary>
        private object syncronized_object;
        private List<RecordInfo> record_info_list;
        /// <summary>
        /// Time of the last full rebuild. The value 0 means there is no valid cache, and the next
        /// readRecordInfo rebuilds.
        /// </summary>
        private long last_read_time;
        /// <summary>
        /// Earliest time at which any record's visible shape can change. Reads at later, different
        /// times before this point reuse last_read_result_collection unchanged.
        /// </summary>
        private long last_ending_time;
        /// <summary>
        /// Whether the previous shakeProc call changed the strokes, so the call after a change
        /// still republishes ValueNotAnimated once.
        /// </summary>
        private bool last_shake_changed;
        private long last_shake_time;

        /// <summary>
        /// Composite of every record's current shape. readRecordInfo rebuilds it, and the write,
        /// remove, replace, scale and clear paths edit it in place.
        /// </summary>
        private GUIDStrokeCollection last_read_result_collection;

        #region マウスポインタ情報
        private bool mousePointer_isVisible_;
        private Point mousePointer_position_;
        private double mousePointer_opacity_;
        private float mousePointer_pressure_;
        #endregion マウスポインタ情報

        /// <summary>
        /// Set after a rebuild and consumed by the check that follows in the same readRecordInfo
        /// call.
        /// </summary>
        private bool last_read_shake_changed;

        public bool restrictRendering; //ストローク描画に必要なサイズの検査を行わない（Reader用）
        /// <summary>
        /// Raised by the ValueNotAnimated setter and by both clear methods, and lowered by any read
        /// of ValueNotAnimated.
        /// </summary>
        public bool isUpdated;
        public bool isClearMode; //クリアモードフラグ。1フレームだけ動作モード変更の為使用する。

        //ポーズ時はrecord_info_listに加えた情報で勝手に消滅させているため、
        //もう一度de/undoしたstrokeをadd/removeしたときには本来の挙動にもどしてから、
        //branch先のテキストVOUもdisableすることで反映。
        //しかし、branchのdisable中は一切VOUがPL上で動かず、それも出来ない一瞬の操作になる。
        //その間、ここにrecordで管理しているParticleのGUIDを記憶しておき、動作再開時に存在しない
        //GUIDを読んだ際に、再度生成火花を上げるためのリスト。
        public List<Guid> procRecordInfoGuidWhenPause;

        /// <summary>
        /// Monitor.Enter is reentrant for the owning thread, so a renderer holding the lock through
        /// startReference can still call the locking methods here. Every Enter needs a matching
        /// Exit on the same thread.
        /// </summary>
        private void lock_record_info_list()
        {
            Monitor.Enter(syncronized_object);
        }

        private void unlock_record_info_list()
        {
            Monitor.Exit(syncronized_object);
        }

        #region store
        /// <summary>
        /// Shared by removeRecordInfo (reference_list null) and replaceRecordInfo. Each source
        /// stroke is matched against every record's current strokes. On a match, the record is
        /// either reshaped to fit the paired reference stroke or marked for deletion. The cache is
        /// then patched in a single call.
        /// </summary>
        private void core_store(GUIDStrokeCollection source_list, GUIDStrokeCollection reference_list, bool check_size)
        {
            // Null or empty input returns before anything is read or changed, and ValueNotAnimated
            // is not republished.
            if (source_list == null || source_list.Count == 0) return;

            // Both lists are coordinated the same way, so source_list[i] pairs with
            // reference_list[i]. replaceRecordInfo has already checked that their counts are
            // equal.
            source_list = StrokeUtil.CoordinateMultipleStrokeCollection(source_list);

            if (reference_list != null) { reference_list = StrokeUtil.CoordinateMultipleStrokeCollection(reference_list); }


            GUIDStrokeCollection setCollection = new GUIDStrokeCollection();
            GUIDStrokeCollection addCollection = new GUIDStrokeCollection();
            List<RecordInfo> remove_definition = new List<RecordInfo>();

            // Records are marked during the scan and removed only afterwards, because
            // record_info_list cannot be changed while foreach is enumerating it.
            for (int i = 0; i < source_list.Count; ++i)
            {
                foreach (RecordInfo record_info in record_info_list)
                {
                    foreach (GUIDStroke stroke in record_info.nowStateCollection)
                    {
                        // Only the first matching stroke in a record counts, because of the break
                        // below. The outer loop still goes on to the other records, so one source
                        // stroke can affect several records.
                        if (!StrokeUtil.PrepareStroke(stroke, source_list[i])) continue;

                        if (reference_list != null)
                        {
                            core_store(record_info, source_list[i], reference_list[i], setCollection, addCollection);
                        }
                        else
                        {
                            // In remove mode the styled current stroke goes into setCollection,
                            // and nothing goes into an add list.
                            core_store(record_info, null, null, setCollection, null);
                            //削除対象
                            remove_definition.Add(record_info);
                        }
                        break;
                    }

                    // A source stroke with Guid.Empty also marks every record holding a recorded
                    // stroke with Guid.Empty, whether or not the shapes matched. This happens in
                    // replace mode too. A record marked twice is harmless, because List.Remove
                    // returns false once the item is gone.
                    if(source_list[i].Guid == Guid.Empty)
                    {
                        foreach(CustomStroke stroke in record_info.recordCollection)
                        {
                            if(stroke.Guid == Guid.Empty)
                            {
                                remove_definition.Add(record_info);
                                break;
                            }
                        }
                    }
                }
            }

            //定義からの削除
            foreach (RecordInfo record_info in remove_definition)
            {
                // The particle-system Guid of each removed record is remembered once in
                // procRecordInfoGuidWhenPause.
                record_info_list.Remove(record_info);
                if (!procRecordInfoGuidWhenPause.Contains(record_info.particleInfo.bindParticleSystemGuid))
                {
                    procRecordInfoGuidWhenPause.Add(record_info.particleInfo.bindParticleSystemGuid);
                }
            }

            // setCollection goes in the slot that writeRecordInfo uses for removed strokes, and
            // addCollection in the slot for added ones. So the old styled strokes leave the cache
            // and any reshaped ones take their place.
            StrokeUtil.ApplyChangeToCollection(addCollection, setCollection, last_read_result_collection);

            // Publishing through the setter raises isUpdated for readers.
            ValueNotAnimated = last_read_result_collection.Clone();
        }

        /// <summary>
        /// Chooses the stroke that represents the record for its style: index 0 for Normal, 1 for
        /// TwoStrokes, 2 for the three-stroke modes. The index is clamped to the last stroke; for
        /// example, a TwoStrokes record with one stroke uses index 0. The caller only gets here
        /// after a stroke of nowStateCollection has matched, so the count is at least 1.
        /// </summary>
        private static void core_store(RecordInfo record_info, GUIDStroke of_record_stroke, GUIDStroke of_reference_stroke, GUIDStrokeCollection setCollection, GUIDStrokeCollection addCollection)
        {
            GUIDStrokeCollection _setCollection;

            CustomInkCanvas stillStatusStrokesInkCanvas;

            int recordIndex;
            switch(record_info.styleMode)
            {
                case StrokeStyleMode.Normal:
                    recordIndex = 0;
                    break;
                case StrokeStyleMode.TwoStrokes:
                    recordIndex = 1;
                    break;
                case StrokeStyleMode.ThreeStrokes1stBackIsMono:
                case StrokeStyleMode.ThreeStrokes2ndBackIsMono:
                    recordIndex = 2;
                    break;
                default:
                    recordIndex = 0;
                    break;
            }
            if (recordIndex >= record_info.nowStateCollection.Count) recordIndex = record_info.nowStateCollection.Count - 1;


            _setCollection = StrokeUtil.CreateStyleStrokeCollectionCore(record_info.styleMode, record_info.nowStateCollection[recordIndex]);
            setCollection.Add(_setCollection);

            // This part runs only on the replace path, where both strokes and an add list are
            // given. It maps the record onto the reference stroke by comparing the two strokes'
            // selection bounds.
            if (of_record_stroke != null && of_reference_stroke != null && addCollection != null)
            {
                stillStatusStrokesInkCanvas = new CustomInkCanvas();

                GUIDStrokeCollection getStrokeCollection = new GUIDStrokeCollection();
                getStrokeCollection.Add(of_record_stroke);
                stillStatusStrokesInkCanvas.AddGuidStrokes(getStrokeCollection);
                stillStatusStrokesInkCanvas.SelectGuidStrokes(getStrokeCollection);
                Rect recordRect = stillStatusStrokesInkCanvas.GetSelectionBounds();
                // The scratch canvas is emptied between measurements, so the second selection
                // bounds cover the reference stroke alone.
                stillStatusStrokesInkCanvas.Strokes.Clear();
                getStrokeCollection.Clear();
                getStrokeCollection.Add(of_reference_stroke);
                stillStatusStrokesInkCanvas.AddGuidStrokes(getStrokeCollection);
                stillStatusStrokesInkCanvas.SelectGuidStrokes(getStrokeCollection);
                Rect referenceRect = stillStatusStrokesInkCanvas.GetSelectionBounds();

                Point offset = new Point(recordRect.X, recordRect.Y);
                Point shift = new Point(referenceRect.X, referenceRect.Y);
                // The scale is the ratio of the reference size to the record size. For example, a
                // record 100 wide and a reference 50 wide give x_rate 0.5. The offset moves the
                // record's origin onto the reference's origin.
                double x_rate = referenceRect.Width / recordRect.Width;
                double y_rate = referenceRect.Height / recordRect.Height;

                // The same shift and scale go to the cache additions, the current shape and the
                // timed source points, so later rebuilds from recordCollection match what was put
                // into the cache.
                addCollection.Add(StrokeUtil.CreateShiftStrokeCollection(_setCollection, of_reference_stroke, offset, shift, x_rate, y_rate));

                GUIDStrokeCollection nowStateCollection = StrokeUtil.CreateShiftStrokeCollection(_setCollection, of_reference_stroke, offset, shift, x_rate, y_rate);
                record_info.nowStateCollection.Clear();
                record_info.nowStateCollection.Add(nowStateCollection);

                CustomStrokeCollection recordCollection = StrokeUtil.CreateShiftStrokeCollection(record_info.recordCollection, of_reference_stroke, offset, shift, x_rate, y_rate);
                record_info.recordCollection.Clear();
                record_info.recordCollection.Add(recordCollection);
            }
        }
        #endregion store

        /// <summary>
        /// Allocates unmanaged memory with Marshal.AllocHGlobal. The caller must release it with
        /// free_memory.
        /// </summary>
        private static unsafe void* alloc_memory(uint size)
        {
            return (void*)Marshal.AllocHGlobal(new IntPtr((long)size));
        }

        /// <summary>
        /// Copies count bytes one at a time, capped at dest_size, so a shorter destination gets a
        /// truncated copy. For example, count 20 and dest_size 16 copy 16 bytes.
        /// </summary>
        private static unsafe void copy_memory(void* dest, uint dest_size, void* src, uint count)
        {
            byte* dest_p = (byte*)dest;
            byte* src_p = (byte*)src;
            uint length = count < dest_size ? count : dest_size;
            for (uint i = 0; i < length; i++)
            {
                *(dest_p + i) = *(src_p + i);
            }
        }

        /// <summary>
        /// Releases memory obtained from alloc_memory through Marshal.FreeHGlobal.
        /// </summary>
        private static unsafe void free_memory(void* p)
        {
            Marshal.FreeHGlobal((IntPtr)p);
        }

        //内部メソッド
        private static unsafe void write_record_info_stroke(ProjectWriter prj_writer, string name, CustomStrokeCollection record_collection)
        {
            int numSer;
            long[] record_plotTimeArray = record_collection.GetPlotTimeArray(0);
            
            if (record_plotTimeArray != null)
            {
                {
                    uint memSize;
                    // 536870911 is the largest count whose size times 8 bytes still fits in a uint
                    // (536870911 × 8 = 4294967288). Larger counts fall back to uint.MaxValue.
                    if ((uint)record_plotTimeArray.Length <= (uint)536870911)
                    {
                        memSize = (uint)((uint)record_plotTimeArray.Length * (uint)sizeof(long));
                    }
                    else
                    {
                        memSize = (uint)4294967295;
                    }
                    long* record_plotTimeArray_p = (long*)alloc_memory(memSize);
                    for (int i = 0; i < record_plotTimeArray.Length; i++) //タイムスタンプ
                    {
                        *(record_plotTimeArray_p + i) = record_plotTimeArray[i];
                    }
                    // The byte count is 8 per timestamp; for example, 3 timestamps make 24 bytes,
                    // which encode to 32 Base64 characters.
                    numSer = record_plotTimeArray.Length * sizeof(long);
                    byte* record_plotTimeArray_byte = (byte*)alloc_memory((uint)numSer);
                    copy_memory(record_plotTimeArray_byte, (uint)numSer, record_plotTimeArray_p, (uint)numSer);

                    // The bytes follow the machine's in-memory layout of long, so the reader must
                    // decode them with the same layout.
                    byte[] record_plotTimeArray_byte_array = new byte[numSer];
                    for (int i = 0; i < numSer; i++)
                    {
                        record_plotTimeArray_byte_array[i] = *(record_plotTimeArray_byte + i);
                    }

                    // The "T" suffix on name marks the timestamp attribute, and
                    // read_record_info_stroke looks it up under the same suffix.
                    prj_writer.writeAttribute(name + "T", Convert.ToBase64String(record_plotTimeArray_byte_array));

                    if (record_plotTimeArray_p != null)
                    {
                        free_memory(record_plotTimeArray_p);
                    }
                    if (record_plotTimeArray_byte != null)
                    {
                        free_memory(record_plotTimeArray_byte);
                    }
                }
                //StylusPointのパラメータを省く為に、カスタム要素が皆無のストロークを再生成
                String strokeCollection = StrokeUtil.ConvStrokeCollectionToString(record_collection.ConvertToStrokeCollection().ConvertToStrokeCollection());
                prj_writer.writeAttribute(name + "S", strokeCollection);
            }
            
        }
        /// <summary>
        /// Reverses write_record_info_stroke. The "S" strokes are read only when the "T" timestamps
        /// exist; otherwise the result is an empty collection.
        /// </summary>
        private static unsafe CustomStrokeCollection read_record_info_stroke(XmlReader prj_reader, string name)
        {
            CustomStrokeCollection record_collection = new CustomStrokeCollection();
           
            string record_plotTimeArray_byte_array_string = prj_reader.GetAttribute(name + "T");
            if (null != record_plotTimeArray_byte_array_string)
            {
                byte[] record_plotTimeArray_byte_array = Convert.FromBase64String(record_plotTimeArray_byte_array_string);
                // 書き出したバイナリ値をビットベクタに変換
                int numSer = record_plotTimeArray_byte_array.Length;
                byte* record_plotTimeArray_byte = (byte*)alloc_memory((uint)numSer);                // numSer バイト分のメモリを確保
                for (int i = 0; i < numSer; i++)
                {
                    *(record_plotTimeArray_byte + i) = record_plotTimeArray_byte_array[i];
                }

                // Only whole 8-byte groups become timestamps. For example, 20 bytes give 2
                // timestamps, and copy_memory copies only the 16 bytes that the destination holds.
                int cntSer = numSer / sizeof(long);
                long* record_plotTimeArray_p;
                {
                    int axsMemSize;
                    if ((uint)cntSer <= (uint)536870911)
                    {
                        axsMemSize = (int)((uint)cntSer * (uint)sizeof(long));
                    }
                    else
                    {
                        axsMemSize = -1;
                    }
                    record_plotTimeArray_p = (long*)alloc_memory((uint)axsMemSize);

                    copy_memory(record_plotTimeArray_p, (uint)axsMemSize, record_plotTimeArray_byte, (uint)numSer);



                    // Timestamps are copied into a managed array, so the unmanaged buffers can be
                    // freed before the strokes are built.
                    long[] record_plotTimeArray = new long[cntSer];
                    for (int i = 0; i < cntSer; i++)
                    {
                        record_plotTimeArray[i] = *(record_plotTimeArray_p + i);
                    }



                    if (record_plotTimeArray_byte != null)
                    {
                        free_memory(record_plotTimeArray_byte);
                    }
                    if (record_plotTimeArray_p != null)
                    {
                        free_memory(record_plotTimeArray_p);
                    }



                    StrokeCollection strokeCollection = null;

                    //diskにstrokeCollectionの情報を取り出しにいく
                    String strokeString = prj_reader.GetAttribute(name + "S");
                    if (null != strokeString)
                    {
                        strokeCollection = StrokeUtil.ConvStringToStrokeCollection(strokeString);
                    }

                    if (strokeCollection != null)
                    {
                        
                        foreach (Stroke stroke in strokeCollection)
                        {
                            CustomStylusPointCollection cspc = new CustomStylusPointCollection();

                            // Point i of every stroke takes timestamp i, so each stroke may have
                            // at most as many points as there are timestamps. With several
                            // strokes, every stroke reuses the same timestamp list from index 0.
                            for (int i = 0; i < stroke.StylusPoints.Count; i++)
                            {
                                StylusPoint sp = stroke.StylusPoints[i];
                                cspc.Add(new CustomStylusPoint(record_plotTimeArray[i], sp));
                            }
                            // A new Guid is made for each loaded stroke, so Guids from before
                            // saving do not survive a reload.
                            Guid _guid = Guid.NewGuid();
                            record_collection.Add(new CustomStroke(cspc, stroke.DrawingAttributes, _guid));
                        }
                    }
                }
            }
            return record_collection;
        }


        /// <summary>
        /// Parameterless form with no name or code and an empty default value.
        /// </summary>
        public ParamStrokeCollection()
            : this(null, null, new GUIDStrokeCollection())
        {
        }

        /// <summary>
        /// Sets up an empty record list and cache, and zeroes the read times, so the first
        /// readRecordInfo always rebuilds.
        /// </summary>
        public ParamStrokeCollection(String name, String code, GUIDStrokeCollection default_value)
            : base(name, code, default_value, false)
        {
            restrictRendering = false;
            
            last_shake_changed = false;
            syncronized_object = new object();
            record_info_list = new List<RecordInfo>();
            last_read_result_collection = new GUIDStrokeCollection();
            last_read_time = 0;
            last_ending_time = 0;
            last_shake_time = 0;
            last_read_time_ = 0;

            procRecordInfoGuidWhenPause = new List<Guid>();
        }

        /**
         * @brief 時間引数read_timeの時のストロークを返却
         * @retval true  返却値が前回返却した値と異なる
         * @retval false 返却値が前回返却した値と同一
         * @note API
         */
        public bool readRecordInfo(bool refresh, long read_time, GUIDStrokeCollection read_collection)
        {
            // Clear mode takes up exactly one call. It returns the current isUpdated, leaves
            // read_collection untouched and switches the mode back off.
            if (isClearMode)
            {
                isClearMode = false;
                return isUpdated;
            }

            bool result = false;
            lock_record_info_list();
            try
            {
                bool reset = false;
                // A refresh or a backward seek discards the cache. Setting last_read_time to 0
                // forces the rebuild below even when last_ending_time is later than read_time.
                if (refresh)
                {
                    reset = true;
                    last_read_time = 0;
                    last_ending_time = 0;
                    last_read_result_collection.Clear();
                    result = true;
                }
                else if (read_time < last_read_time)
                {
                    reset = true;
                    last_read_time = 0;
                    last_ending_time = 0;
                    last_read_result_collection.Clear();
                    result = true;
                }
                // A rebuild happens on the first read or when the time has changed and reached
                // last_ending_time. For example, if every record is fully drawn and the next erase
                // starts at 5000, reads at 3000 and 4000 reuse the cache, and a read at 5000
                // rebuilds.
                if (0 == last_read_time || (last_read_time != read_time && last_ending_time <= read_time))
                {
                    // This collects the smallest future boundary over all records. Records that
                    // are animating set it to read_time, so any later, different time rebuilds.
                    long next_ending_time = long.MaxValue;
                    foreach (var record_info in record_info_list)
                    {
                        long p = record_info.eraseEndTime;
                        // Despite its name, this local holds the end time of the aging phase:
                        // eraseEndTime plus the lifespan.
                        long durationOfLife = record_info.particleInfo.durationOfLife + p;

                        ParticleInfo particleInfo = record_info.particleInfo;


                        // If the sum went below zero while eraseEndTime is smaller in size than
                        // the lifespan, the aging end is treated as never reached.
                        if (System.Math.Abs(p) < particleInfo.durationOfLife &&
                            durationOfLife < 0)
                        {
                            durationOfLife = long.MaxValue;
                        }
                        if (read_time < record_info.drawStartTime)
                        {
                            // Before drawing starts, nothing is shown, and the draw start becomes
                            // a candidate for the next boundary.
                            record_info.strokeState = RecordInfo.StrokeState.BeforeDraw;
                            record_info.nowStateCollection.Clear();
                            long draw_start = record_info.drawStartTime;
                            if (next_ending_time > draw_start)
                            {
                                next_ending_time = draw_start;
                            }
                        }
                        else if (read_time < record_info.drawEndTime)
                        {
                            // While drawing, the partial stroke is built from the point timestamps
                            // up to read_time. Records with no recorded strokes keep their current
                            // shape.
                            record_info.strokeState = RecordInfo.StrokeState.Drawing;
                            if (0 != record_info.recordCollection.Count)
                            {
                                record_info.nowStateCollection = StrokeUtil.CreateDrawAnimeStrokeCollectionCore(read_time, record_info.recordCollection);
                            }
                            next_ending_time = read_time;
                        }
                        else
                        {
                            long erase_start = record_info.eraseStartTime;
                            if (read_time < erase_start)
                            {
                                // The stroke is shown whole until the erase start, which is this
                                // record's next boundary.
                                record_info.strokeState = RecordInfo.StrokeState.Drew;
                                if (0 != record_info.recordCollection.Count)
                                {
                                    record_info.nowStateCollection = record_info.recordCollection.ConvertToStrokeCollection();
                                }
                                long eraseStartTime = record_info.eraseStartTime;
                                if (next_ending_time > eraseStartTime)
                                {
                                    next_ending_time = eraseStartTime;
                                }
                            }
                            else
                            {
                                p = record_info.eraseEndTime;
                                if (read_time < p)
                                {
                                    // Progress through the erase window is clamped to 0..1. For
                                    // example, an erase window of 1000..2000 read at 1500 gives
                                    // 0.5.
                                    double num = (double)(read_time - erase_start) / (double)(p - erase_start);
                                    if (num < 0.0)
                                    {
                                        num = 0.0;
                                    }
                                    else if (1.0 < num)
                                    {
                                        num = 1.0;
                                    }
                                    record_info.strokeState = RecordInfo.StrokeState.Erasing;
                                    if (0 != record_info.recordCollection.Count)
                                    {
                                        record_info.nowStateCollection = StrokeUtil.CreateEraseAnimeStrokeCollectionCore(num, record_info.recordCollection);
                                    }
                                    next_ending_time = read_time;
                                }
                                else if (read_time < durationOfLife)
                                {
                                    // While aging, the erase animation is reused with progress
                                    // measured over the lifespan. For example, eraseEndTime 2000,
                                    // lifespan 500 and a read at 2250 give 0.5. When the aging end
                                    // counts as never, the shape is left as it is.
                                    record_info.strokeState = RecordInfo.StrokeState.Aging;
                                    if (durationOfLife != long.MaxValue)
                                    {
                                        long num2 = particleInfo.durationOfLife;
                                        if (num2 > 0L)
                                        {
                                            double num = (double)(read_time - p) / (double)num2;
                                            if (num < 0.0)
                                            {
                                                num = 0.0;
                                            }
                                            else if (1.0 < num)
                                            {
                                                num = 1.0;
                                            }
                                            if (0 != record_info.recordCollection.Count)
                                            {
                                                record_info.nowStateCollection = StrokeUtil.CreateEraseAnimeStrokeCollectionCore(num, record_info.recordCollection);
                                            }
                                            next_ending_time = read_time;
                                        }
                                        else
                                        {
                                            record_info.nowStateCollection.Clear();
                                        }
                                    }
                                }
                                else
                                {
                                    // After aging ends, the record is empty and adds no boundary,
                                    // so it no longer causes rebuilds.
                                    record_info.strokeState = RecordInfo.StrokeState.Erased;
                                    record_info.nowStateCollection.Clear();
                                }
                            }
                        }
                        // The style is applied again from the first current stroke on every
                        // rebuild. This is why multi-stroke styles leave several strokes in
                        // nowStateCollection, which core_store and writeRecordInfo later index.
                        if (0 != record_info.nowStateCollection.Count)
                        {
                            record_info.nowStateCollection = StrokeUtil.CreateStyleStrokeCollectionCore(record_info.styleMode, record_info.nowStateCollection[0]);
                        }

                        if(!particleInfo.isContinuum)
                        {
                            record_info.nowStateCollection = StrokeUtil.TransformLastPoint(record_info.nowStateCollection);
                        }
                        // Only a refresh or a backward seek clears declaredDead, so playing
                        // forward keeps it as it was set.
                        if(reset)
                        {
                            record_info.particleInfo.declaredDead = false;
                        }
                    }
                    // The cache is rebuilt from scratch from records that have recorded strokes. A
                    // record with an empty recordCollection adds nothing, even if its current
                    // shape is not empty.
                    last_read_result_collection.Clear();
                    foreach (var record_info in record_info_list)
                    {
                        if (0 != record_info.recordCollection.Count)
                        {
                            StrokeUtil.ApplyChangeToCollection(record_info.nowStateCollection, null, last_read_result_collection);
                        }
                    }

                    last_read_time = read_time;
                    last_ending_time = next_ending_time;
                    result = true;
                    last_read_shake_changed = true;
                }
                // A read at the same time as the last rebuild reports a change only through this
                // flag, which the rebuild has just set. A later call at that time with no rebuild
                // returns false.
                if (last_read_time == read_time && last_read_shake_changed)
                {
                    result = true;
                    last_read_shake_changed = false;
                }
                // A clone of the cache is added to the caller's collection, and read_collection is
                // not cleared first.
                read_collection.Add(last_read_result_collection.Clone());

                if (result)
                {
                    ValueNotAnimated = read_collection.Clone();
                }

                // Unlike last_read_time, which moves only on a rebuild, this field records every
                // read time and is what readTime returns.
                last_read_time_ = read_time;
            }
            finally
            {
                unlock_record_info_list();
            }
            return result;
        }

        /**
         * @brief ストロークを追加/消去
         * @note API
         */
        public void writeRecordInfo(long start_time, long end_time, CustomStrokeCollection add, GUIDStrokeCollection remove, bool check_size, StrokeStyleMode style_mode, ParticleInfo particle_info)
        {
            // Additions are handled first, then removals, then pruning, then one incremental patch
            // of the cache.
            lock_record_info_list();
            try
            {
                GUIDStrokeCollection gsc = new GUIDStrokeCollection();
                // gsc is the styled display version used to patch the cache, while the new
                // RecordInfo keeps the raw timed add collection.
                if (add != null && add.Count != 0)
                {
                    gsc = add.ConvertToStrokeCollection();

                    //格納時にstyleをかける（無いと表示大きさが不正になった）
                    gsc = StrokeUtil.CreateStyleStrokeCollectionCore(style_mode, gsc);

                    record_info_list.Add(new RecordInfo(start_time, end_time, add, style_mode, particle_info));

                    // A multi-stroke style or an aging particle sets last_ending_time to end_time,
                    // so the next read at or after end_time rebuilds rather than reusing the
                    // cache. This can move the boundary earlier as well as later.
                    if (style_mode != StrokeStyleMode.Normal)
                    {
                        last_ending_time = end_time;
                    }

                    if (particle_info != null && particle_info.durationOfLife > 0)
                    {
                        last_ending_time = end_time;
                    }
                }

                GUIDStrokeCollection temp_remove_strokes = new GUIDStrokeCollection();

                // Each removed stroke is matched against every record's current strokes. A matched
                // record's timeline is then cut according to where end_time falls in it. If
                // end_time is before the draw start, the times are left alone, but the record is
                // still cleared below.
                if (remove != null && remove.Count != 0)
                {
                    foreach (GUIDStroke stroke in remove)
                    {

                        foreach (RecordInfo record_info in record_info_list)
                        {
                            foreach (GUIDStroke _stroke in record_info.nowStateCollection)
                            {

                                if (StrokeUtil.PrepareStroke(_stroke, stroke))
                                {
                                    if (end_time >= record_info.drawStartTime)
                                    {
                                        long pauseStart = record_info.drawEndTime;
                                        // Removal during drawing truncates the record at the
                                        // current shape and collapses the erase window to end_time
                                        // with no aging. For example, drawing over 0..3000 removed
                                        // at 1200 gives drawEnd = eraseStart = eraseEnd = 1200 and
                                        // a lifespan of 0.
                                        if (end_time < pauseStart)
                                        {
                                            record_info.remakeRecordSynchronizedWithNowState();
                                            record_info.drawEndTime = end_time;

                                            //lodをリセットして死に崩壊を無くすのにも、反転後に復活させるのにも特異点は必要だが、時間は無情
                                            record_info.eraseStartTime = end_time;
                                            record_info.eraseEndTime = end_time;
                                            record_info.particleInfo.durationOfLife = 0;

                                        }
                                        else if (pauseStart <= end_time && end_time < record_info.eraseEndTime)
                                        {
                                            // Removal while the stroke is shown or being erased
                                            // turns start_time..end_time into the erase window,
                                            // but the window never starts before the draw end. For
                                            // example, drawEnd 3000, start_time 2500 and end_time
                                            // 4000 give an erase window of 3000..4000.
                                            record_info.eraseStartTime = start_time;
                                            record_info.eraseEndTime = end_time;
                                            if (start_time < pauseStart)
                                            {
                                                record_info.eraseStartTime = pauseStart;
                                            }
                                        }
                                        else
                                        {
                                            // Removal during aging shortens the lifespan so that
                                            // aging ends at end_time. For example, eraseEnd 4000,
                                            // lifespan 1000 and end_time 4300 give a lifespan of
                                            // 300.
                                            long erasingEnd = record_info.eraseEndTime;
                                            if (erasingEnd <= end_time)
                                            {
                                                if (end_time < record_info.particleInfo.durationOfLife + erasingEnd)
                                                {
                                                    record_info.particleInfo.durationOfLife = end_time - erasingEnd;
                                                }
                                            }
                                        }
                                    }

                                    // The cache loses the stroke that represents the style, using
                                    // the same index mapping as core_store but without the clamp.
                                    // TwoStrokes records therefore need at least 2 current strokes
                                    // here, and three-stroke records need at least 3.
                                    StrokeStyleMode sm = record_info.styleMode;
                                    if (sm == StrokeStyleMode.TwoStrokes)
                                    {
                                        temp_remove_strokes.Add(StrokeUtil.CreateStyleStrokeCollectionCore(record_info.styleMode, record_info.nowStateCollection[1]));
                                    }
                                    else if (sm == StrokeStyleMode.ThreeStrokes1stBackIsMono ||
                                             sm == StrokeStyleMode.ThreeStrokes2ndBackIsMono)
                                    {
                                        temp_remove_strokes.Add(StrokeUtil.CreateStyleStrokeCollectionCore(record_info.styleMode, record_info.nowStateCollection[2]));
                                    }
                                    else
                                    {
                                        temp_remove_strokes.Add(record_info.nowStateCollection[0].Clone());
                                    }

                                    // The current shape is emptied, and readRecordInfo recreates
                                    // it from the adjusted times on its next rebuild.
                                    record_info.nowStateCollection.Clear();


                                    //lock対象を減らす為、ポーズ状態でもストロークを減らす動きを継続するように処理
                                    if (!procRecordInfoGuidWhenPause.Contains(record_info.particleInfo.bindParticleSystemGuid))
                                    {
                                        procRecordInfoGuidWhenPause.Add(record_info.particleInfo.bindParticleSystemGuid);
                                    }

                                    if (record_info.particleInfo.durationOfLife > 0)
                                    {
                                        record_info.strokeState = RecordInfo.StrokeState.Aging;
                                    }
                                    else
                                    {
                                        record_info.strokeState = RecordInfo.StrokeState.Erased;
                                    }

                                    // Only the first matching stroke of a record is handled. The
                                    // other records, and the other strokes to remove, are still
                                    // scanned.
                                    break;
                                }
                            }
                        }
                    }
                }

                List<RecordInfo> removeRecordInfo = new List<RecordInfo>();
                // Records left with no lifespan and a collapsed timeline where drawStartTime
                // equals eraseEndTime are deleted. For example, a removal with end_time exactly at
                // the draw start collapses all three times onto it. New records without aging keep
                // eraseEndTime at long.MaxValue and are not pruned.
                foreach(RecordInfo item in record_info_list)
                {
                    //どちらもない＝ペン筆圧0が最後まで描かれた後に消された場合も除外
                    if(item.particleInfo.durationOfLife <= 0 && item.drawStartTime == item.eraseEndTime)
                    {
                        removeRecordInfo.Add(item);
                    }
                }

                foreach(RecordInfo item in removeRecordInfo)
                {
                    record_info_list.Remove(item);
                }

                // This applies only to a non-continuum addition in a call that removed nothing.
                // The multi-point styled strokes are queued for removal and the last-point version
                // is added instead, so the cache holds the transformed shape.
                if (particle_info != null && gsc.Count != 0 && temp_remove_strokes.Count == 0 && !particle_info.isContinuum)
                {
                    foreach (GUIDStroke stroke in gsc)
                    {
                        if (stroke.StylusPoints.Count > 1)
                        {
                            temp_remove_strokes.Add(stroke.Clone());
                        }
                    }
                    gsc = StrokeUtil.TransformLastPoint(gsc);
                }

                // gsc is added to the cache and temp_remove_strokes are taken out of it. The cache
                // is then republished.
                StrokeUtil.ApplyChangeToCollection(gsc, temp_remove_strokes, last_read_result_collection);

                ValueNotAnimated = last_read_result_collection.Clone();
            }
            finally
            {
                unlock_record_info_list();
            }
        }
        /// <summary>
        /// Convenience form with check_size false and the Normal style.
        /// </summary>
        public void writeRecordInfo(long start_time, long end_time, CustomStrokeCollection add, GUIDStrokeCollection remove, ParticleInfo particle_info)
        {
            writeRecordInfo(start_time, end_time, add, remove, false, StrokeStyleMode.Normal, particle_info);
        }
        /// <summary>
        /// Convenience form with check_size true and no particle info, so the new record gets
        /// default particle settings.
        /// </summary>
        public void writeRecordInfo(long start_time, long end_time, CustomStrokeCollection add, GUIDStrokeCollection remove, StrokeStyleMode style_mode)
        {
            writeRecordInfo(start_time, end_time, add, remove, true, style_mode, null);
        }

        /**
         * @brief ストロークを削除
         * @note API
         */
        public void removeRecordInfo(GUIDStrokeCollection remove, bool check_size)
        {
            // Both checks run before the lock is taken, so an empty list or a null argument
            // returns without waiting for a renderer that holds the lock.
            if (remove == null) return;
            if (record_info_list.Count == 0) return;

            lock_record_info_list();
            try
            {
                core_store(remove, null, check_size);
            }
            finally
            {
                unlock_record_info_list();
            }
        }
        /// <summary>
        /// Convenience form with check_size true.
        /// </summary>
        public void removeRecordInfo(GUIDStrokeCollection remove)
        {
            removeRecordInfo(remove, true);
        }

        /**
         * @brief ストロークを置き換える
         * @note API
         */
        public void replaceRecordInfo(GUIDStrokeCollection old_collection, GUIDStrokeCollection new_collection, bool check_size)
        {
            // Each failed check returns silently. Equal counts are needed because core_store pairs
            // old and new strokes by index.
            if (old_collection == null || old_collection.Count == 0) return;
            if (new_collection == null || new_collection.Count == 0) return;
            if(old_collection.Count != new_collection.Count) return;

            lock_record_info_list();
            try
            {
                core_store(old_collection, new_collection, check_size);
            }
            finally
            {
                unlock_record_info_list();
            }
        }
        /// <summary>
        /// Convenience form with check_size true.
        /// </summary>
        public void replaceRecordInfo(GUIDStrokeCollection old_collection, GUIDStrokeCollection new_collection)
        {
            replaceRecordInfo(old_collection, new_collection, true);
        }

        /**
         * @brief スケーリングを行う
         * @note API
         */
        public void remakeRecordInfo(double x_rate, double y_rate, bool change_size)
        {
            // The same scaling goes to every record's source and current strokes and to the cache,
            // so later rebuilds and incremental patches work in the same coordinate space.
            lock_record_info_list();
            try
            {
                foreach (RecordInfo record_info in record_info_list)
                {
                    StrokeUtil.RemakeStrokeCollection(record_info.recordCollection, x_rate, y_rate, change_size);
                    StrokeUtil.RemakeStrokeCollection(record_info.nowStateCollection, x_rate, y_rate, change_size);
                }

                StrokeUtil.RemakeStrokeCollection(last_read_result_collection, x_rate, y_rate, change_size);

                ValueNotAnimated = last_read_result_collection.Clone();
            }
            finally
            {
                unlock_record_info_list();
            }
        }
        /// <summary>
        /// Convenience form with change_size true.
        /// </summary>
        public void remakeRecordInfo(double x_rate, double y_rate)
        {
            remakeRecordInfo(x_rate, y_rate, true);
        }

        /**
         * @brief ポーズした際に半透明のストロークの消し残りを防止するために、
         *        ストローク情報を削る（ストロークは消して残すが、定義から削ってしまう）
         */
        public void clearRecordInfo(long clear_time)
        {
            lock_record_info_list();
            try
            {
                // Trims every record so that it ends at clear_time. Records that would start at or
                // after clear_time are deleted, and the others are cut inside the phase that
                // contains clear_time.
                List<RecordInfo> remove_defs = new List<RecordInfo>();
                foreach (RecordInfo record_info in record_info_list)
                {
                    if (clear_time <= record_info.drawStartTime)
                    {
                        remove_defs.Add(record_info);
                    }
                    else if (clear_time < record_info.drawEndTime)
                    {
                        // A cut during drawing works as in writeRecordInfo: the record is
                        // truncated to the current shape, and the erase window collapses to
                        // clear_time with no aging.
                        record_info.remakeRecordSynchronizedWithNowState();
                        record_info.drawEndTime = clear_time;

                        //lodをリセットして死に崩壊を無くすのにも、反転後に復活させるのにも特異点は必要だが、時間は無情
                        record_info.eraseStartTime = clear_time;
                        record_info.eraseEndTime = clear_time;
                        record_info.particleInfo.durationOfLife = 0;
                    }
                    else if (clear_time < record_info.eraseStartTime)
                    {
                        // A stroke that is shown whole gets a zero-length erase at clear_time and
                        // no aging.
                        record_info.eraseStartTime = clear_time;
                        record_info.eraseEndTime = clear_time;
                        record_info.particleInfo.durationOfLife = 0;
                    }
                    else
                    {
                        long eraseEndTime = record_info.eraseEndTime;
                        if (clear_time < eraseEndTime)
                        {
                            // A cut during the erase window ends the window at clear_time and
                            // removes aging.
                            record_info.eraseEndTime = clear_time;
                            record_info.particleInfo.durationOfLife = 0;
                        }
                        else
                        {
                            // During aging, the lifespan is reduced by the time already spent
                            // aging. For example, eraseEnd 4000, lifespan 1000 and clear_time 4300
                            // give 700, so aging now ends at 4700. Past the aging end, nothing
                            // changes.
                            ParticleInfo particleInfo = record_info.particleInfo;
                            long durationOfLife = particleInfo.durationOfLife;
                            if (clear_time < (durationOfLife + eraseEndTime))
                            {
                                particleInfo.durationOfLife = durationOfLife - clear_time + eraseEndTime;
                                long durationOfLife_ = record_info.particleInfo.durationOfLife;
                                System.Diagnostics.Debug.Print("DEAD : " + durationOfLife_.ToString());
                            }
                        }
                    }
                    // Every record is emptied and given its state from the resulting lifespan,
                    // including records that are deleted just below.
                    record_info.nowStateCollection.Clear();

                    //lock対象を減らす為、ポーズ状態でもストロークを減らす動きを継続するように処理
                    if (!procRecordInfoGuidWhenPause.Contains(record_info.particleInfo.bindParticleSystemGuid))
                    {
                        procRecordInfoGuidWhenPause.Add(record_info.particleInfo.bindParticleSystemGuid);
                    }

                    if (0 < record_info.particleInfo.durationOfLife)
                    {
                        record_info.strokeState = RecordInfo.StrokeState.Aging;
                    }
                    else
                    {
                        record_info.strokeState = RecordInfo.StrokeState.Erased;
                    }
                }
                foreach (RecordInfo record_info in remove_defs)
                {
                    record_info_list.Remove(record_info);
                }
                // Zeroing the cache and the read times forces the next readRecordInfo to rebuild.
                last_read_result_collection.Clear();
                last_read_time = 0;
                last_ending_time = 0;
                last_shake_time = 0;

                // Clear goes through the ValueNotAnimated getter, which lowers isUpdated, so the
                // flag is raised again afterwards.
                ValueNotAnimated.Clear();

                isUpdated = true;
            }
            finally
            {
                unlock_record_info_list();
            }
        }
        /// <summary>
        /// Drops every record, the cache and the read times, and empties the published value.
        /// </summary>
        public void clearRecordInfo()
        {
            lock_record_info_list();
            try
            {
                record_info_list.Clear();
                last_read_result_collection.Clear();
                last_read_time = 0;
                last_ending_time = 0;
                last_shake_time = 0;
                
                ValueNotAnimated.Clear();

                isUpdated = true;
            }
            finally
            {
                unlock_record_info_list();
            }
        }

        /**
         * @brief 振動パラメータの更新
         * @retval true  ストロークを書き変えた
         * @retval false ストロークを変更していない
         * @note API
         */
        public bool shakeProc(bool refresh, long shake_time, GUIDStrokeCollection target, double normalized_rate, StrokeMotionShakeMode motion_mode, StrokeMovementShakeMode movement_mode, StrokeColorShakeMode color_mode, StrokeBlinkShakeMode blink_mode, double source_w, double source_h)
        {
            bool result = false;
            lock_record_info_list();
            try
            {
                // The shake is applied only on a refresh or when shake_time changes. Repeated
                // calls at the same time report no change.
                if (refresh || last_shake_time != shake_time)
                {
                    result = StrokeUtil.ShakeProcCore(target, normalized_rate, motion_mode, movement_mode, color_mode, blink_mode, source_w, source_h);
                }

                last_shake_time = shake_time;

                // A change is published on the call where it happens and again on the call after
                // it. For example, a first call that changes publishes, a second call without a
                // change publishes once more, and a third call without a change does not.
                if (result || last_shake_changed)
                {
                    ValueNotAnimated = target.Clone();
                }
                last_shake_changed = result;
            }
            finally
            {
                unlock_record_info_list();
            }

            return result;
        }

        /// <summary>
        /// 現時点のストロークコレクションの値
        /// </summary>
        /// <returns></returns>
        public GUIDStrokeCollection getStrokeCollection()
        {
            // The clone is taken under the lock. Reading ValueNotAnimated also lowers isUpdated as
            // a side effect.
            GUIDStrokeCollection collection = new GUIDStrokeCollection();
            lock_record_info_list();
            try
            {
                collection = ValueNotAnimated.Clone();
            }
            finally
            {
                unlock_record_info_list();
            }

            return collection;
        }

        /// <summary>
        /// マウスポインタの情報を設定するための関数
        /// </summary>
        /// <param name="isVisible">ポインタの可視状態</param>
        /// <param name="position">ポインタの描画位置</param>
        /// <param name="opacity">ポインタの描画不透明度[0~1]</param>
        /// <param name="pressure">ポインタの筆圧値[0~1]</param>
        public void setMousePointerInfo(bool isVisible, Point position, double opacity, float pressure)
        {
            // All four values are stored under one lock, so getMousePointerInfo never sees a mix
            // of old and new values.
            lock_record_info_list();
            try
            {
                mousePointer_isVisible_ = isVisible;
                mousePointer_position_ = position;
                mousePointer_opacity_ = opacity;
                mousePointer_pressure_ = pressure;
            }
            finally
            {
                unlock_record_info_list();
            }
        }
        
        /// <summary>
        /// マウスポインタの情報を取得するための関数
        /// </summary>
        /// <param name="p_isVisible">ポインタの可視状態</param>
        /// <param name="p_position">ポインタの描画位置</param>
        /// <param name="p_opacity">ポインタの描画不透明度[0~1]</param>
        /// <param name="p_pressure">ポインタの筆圧値[0~1]</param>
        public unsafe void getMousePointerInfo(bool* p_isVisible, Point* p_position, double* p_opacity, float* p_pressure)
        {
            // Writes through the caller's pointers, so all four must point to valid storage. The
            // values come back as one set under the lock.
            lock_record_info_list();
            try
            {
                *p_isVisible = mousePointer_isVisible_;
                *p_position = mousePointer_position_;
                *p_opacity = mousePointer_opacity_;
                *p_pressure = mousePointer_pressure_;
            }
            finally
            {
                unlock_record_info_list();
            }
        }

        /// <summary>
        /// 描画情報の一覧
        /// </summary>
        /// <returns></returns>
        public List<RecordInfo> getRecordList()
        {
            // Returns the live list without locking. Callers that walk it while writers may run
            // need startReference/endReference around the walk.
            return record_info_list;
        }

        /// <summary>
        /// 参照開始
        /// レンダラ向け
        /// </summary>
        public void startReference()
        {
            // Leaves the lock held after returning. endReference must be called on the same
            // thread, because Monitor ownership belongs to a thread.
            lock_record_info_list();
        }
        public void endReference()
        {
            unlock_record_info_list();
        }

        private long last_read_time_;
        public long readTime
        {
            get
            {
                return last_read_time_;
            }
        }

        /// <summary>
        /// Any read, including the reads inside deepCopy, clearRecordInfo and getStrokeCollection,
        /// lowers isUpdated, and any write raises it. This makes the flag a one-time signal.
        /// </summary>
        public override GUIDStrokeCollection ValueNotAnimated
        {
            get
            {
                this.isUpdated = false;
                return base.ValueNotAnimated;
            }
            set
            {
                this.isUpdated = true;
                base.ValueNotAnimated = value;
            }
        }

        /// <summary>
        /// Two values count as equal when StrokeUtil.PrepareStrokeCollection says so, the same
        /// helper family used for matching single strokes.
        /// </summary>
        public override bool IsSameValue(GUIDStrokeCollection a, GUIDStrokeCollection b)
        {
            return StrokeUtil.PrepareStrokeCollection(a, b);
        }

        /// <summary>
        /// The argument must be a ParamStrokeCollection, or the cast throws. Records and the cache
        /// are copied as clones, and the read times are zeroed so the next read rebuilds. Mouse
        /// pointer data and procRecordInfoGuidWhenPause are not copied, and src's own lock is not
        /// taken.
        /// </summary>
        public override void setValue(IParam var)
        {
            ParamStrokeCollection src = (ParamStrokeCollection)var;
            lock_record_info_list();
            try
            {
                setValueCore(src);

                record_info_list = new List<RecordInfo>();
                foreach (RecordInfo r in src.record_info_list)
                {
                    record_info_list.Add(r.Clone());
                }
                last_read_result_collection = src.last_read_result_collection.Clone();
                last_read_time = 0;
                last_ending_time = 0;
            }
            finally
            {
                unlock_record_info_list();
            }
        }

        /// <summary>
        /// After MemberwiseClone, every reference field that would otherwise be shared is replaced:
        /// the lock, the Guid list, the value, the records and the cache. Reading
        /// this.ValueNotAnimated lowers this.isUpdated, and setting p's value raises p.isUpdated.
        /// </summary>
        public override Object deepCopy()
        {
            ParamStrokeCollection p = (ParamStrokeCollection)this.MemberwiseClone();
            p.syncronized_object = new object();
            p.procRecordInfoGuidWhenPause = new List<Guid>(this.procRecordInfoGuidWhenPause);
            p.ValueNotAnimated = this.ValueNotAnimated.Clone();

            p.record_info_list = new List<RecordInfo>();
            foreach (RecordInfo r in this.record_info_list)
            {
                p.record_info_list.Add(r.Clone());
            }

            p.last_read_result_collection = this.last_read_result_collection.Clone();
            ParamStrokeCollection.CopyKeyframe(p, this);
            
            p.restrictRendering = false;

            return p;
        }

        /// <summary>
        /// Writes one element with the base flags as attributes. Each record's fields get the
        /// record index as a suffix, and the keyframes are written as child nodes.
        /// </summary>
        public override void WriteToProject(ProjectWriter writer)
        {
            writer.beginNode("ParamStrokeCollection");

            writer.writeAttribute("Name", Name);
            writer.writeAttribute("CharCode", CharCode);
            writer.writeAttribute("Enable", Enable.ToString());
            writer.writeAttribute("Animated", Animated.ToString());
            writer.writeAttribute("EditableKeyframes", EditableKeyframes.ToString());



            // RecordCount is written only when records exist. On reading, a missing RecordCount
            // gives an empty list, the same as zero.
            if (record_info_list.Count != 0)
            {
                int recordCount = record_info_list.Count;
                writer.writeAttribute("RecordCount", recordCount.ToString());

                int i = 0;
                foreach (RecordInfo record_info in record_info_list)
                {
                    long dStart = record_info.drawStartTime;
                    writer.writeAttribute("DStart" + i, dStart.ToString());

                    long dEnd = record_info.drawEndTime;
                    writer.writeAttribute("DEnd" + i, dEnd.ToString());

                    long eStart = record_info.eraseStartTime;
                    writer.writeAttribute("EStart" + i, eStart.ToString());

                    long eEnd = record_info.eraseEndTime;
                    writer.writeAttribute("EEnd" + i, eEnd.ToString());

                    int style = (int)record_info.styleMode;
                    writer.writeAttribute("Style" + i, style.ToString());



                    // Stroke attributes are written only for records with recorded strokes.
                    // Records without them reload with an empty recordCollection.
                    if (record_info.recordCollection.Count != 0)
                    {
                        string name = "Stroke" + i;
                        write_record_info_stroke(writer, name, record_info.recordCollection);
                    }

                    // Only the name, lifespan, view mode and continuum flag of the particle info
                    // are saved. The bound Guid, icon path and declaredDead come back as defaults.
                    writer.writeAttribute("ParticleName" + i, record_info.particleInfo.Name);

                    long particleLOD = record_info.particleInfo.durationOfLife;
                    writer.writeAttribute("ParticleLOD" + i, particleLOD.ToString());

                    int particleVM = (int)record_info.particleInfo.viewMode.mode;
                    writer.writeAttribute("ParticleVM" + i, particleVM.ToString());

                    bool particleIC = record_info.particleInfo.isContinuum;
                    writer.writeAttribute("ParticleIsContinuum" + i, particleIC.ToString());

                    i++;
                }
            }

            foreach (IParamKeyframe<GUIDStrokeCollection> chunk in PrivateKeyframeList)
            {
                chunk.save(writer);
            }

            writer.endNode();
        }

        /// <summary>
        /// The element check works only through Debug.Assert, so in a release build reading goes
        /// ahead on any node.
        /// </summary>
        public override void ReadFromXml(XmlReader reader)
        {
            if (!(reader.Name == "ParamStrokeCollection" && reader.NodeType == XmlNodeType.Element))
            {
                Debug.Assert(false);
            }

            {
                String value = reader.GetAttribute("Name");
                if (null != value)
                {
                    this.Name = value;
                }
                value = reader.GetAttribute("CharCode");
                if (null != value)
                {
                    this.CharCode = value;
                }
                value = reader.GetAttribute("Enable");
                if (null != value)
                {
                    this.Enable = Boolean.Parse(value);
                }
                value = reader.GetAttribute("Animated");
                if (null != value)
                {
                    this.Animated = Boolean.Parse(value);
                }
                value = reader.GetAttribute("EditableKeyframes");
                if (null != value)
                {
                    this.EditableKeyframes = Boolean.Parse(value);
                }
                
                // The value and the record list are replaced. Keyframes are appended to
                // PrivateKeyframeList without clearing it first.
                this.ValueNotAnimated = new GUIDStrokeCollection();
                this.record_info_list = new List<RecordInfo>();

                value = reader.GetAttribute("RecordCount");
                if (null != value)
                {
                    int record_count = Int32.Parse(value);

                    if (0 != record_count)
                    {
                        for (int i = 0; i < record_count; ++i)
                        {
                            // Each record starts from the default constructor, so any missing
                            // attribute keeps its default. For example, with no EStart or EEnd,
                            // the erase window stays at long.MaxValue and the stroke never erases.
                            RecordInfo record_info = new RecordInfo();
                            {
                                value = reader.GetAttribute("DStart" + i);
                                if (null != value)
                                {
                                    record_info.drawStartTime = Int64.Parse(value);
                                }
                                value = reader.GetAttribute("DEnd" + i);
                                if (null != value)
                                {
                                    record_info.drawEndTime = Int64.Parse(value);
                                }
                                value = reader.GetAttribute("EStart" + i);
                                if (null != value)
                                {
                                    record_info.eraseStartTime = Int64.Parse(value);
                                }
                                value = reader.GetAttribute("EEnd" + i);
                                if (null != value)
                                {
                                    record_info.eraseEndTime = Int64.Parse(value);
                                }
                                value = reader.GetAttribute("Style" + i);
                                if (null != value)
                                {
                                    record_info.styleMode = (StrokeStyleMode)Int32.Parse(value);
                                }
                                {
                                    string name = "Stroke" + i;
                                    // The current shape stays empty until the next rebuild in
                                    // readRecordInfo, and every loaded stroke has a new Guid.
                                    record_info.recordCollection = read_record_info_stroke(reader, name);
                                }

                                value = reader.GetAttribute("ParticleName" + i);
                                if (null != value)
                                {
                                    record_info.particleInfo.Name = value;
                                }
                                value = reader.GetAttribute("ParticleLOD" + i);
                                if (null != value)
                                {
                                    record_info.particleInfo.durationOfLife = Int64.Parse(value);
                                }
                                value = reader.GetAttribute("ParticleVM" + i);
                                if (null != value)
                                {
                                    record_info.particleInfo.viewMode.mode = (TemplateViewModeList)Int32.Parse(value);
                                }
                                value = reader.GetAttribute("ParticleIsContinuum" + i);
                                if (null != value)
                                {
                                    record_info.particleInfo.isContinuum = Boolean.Parse(value);
                                }
                            }
                            this.record_info_list.Add(record_info);
                        }
                    }
                }
                
                // Child elements are handed to KeyframeFactory until the matching
                // ParamStrokeCollection end tag at the starting depth. Elements that it cannot
                // load are skipped.
                if (false == reader.IsEmptyElement)
                {
                    int base_depth = reader.Depth;
                    if (reader.Read())
                    {
                        do
                        {
                            if (reader.NodeType == XmlNodeType.Element)
                            {
                                IParamKeyframe<GUIDStrokeCollection> chunk = KeyframeFactory.LoadKeyframe<GUIDStrokeCollection>(reader);
                                if (null != chunk)
                                {
                                    PrivateKeyframeList.Add(chunk);
                                }
                            }
                            else if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "ParamStrokeCollection" &&
                                        reader.Depth == base_depth)
                            {
                                break;
                            }
                        }
                        while(reader.Depth > base_depth && reader.Read());
                    }
                }
            }
        }
    }
}
