/*
 * Supports the H.264 parser's handling of reference pictures and its reading of the bitstream.
 * Picture entries are 16 bytes (a ushort key at 0, bytes at 2 and 3, ints at 8 and 12). Several
 * comparers order them, and the pivot selectors built on those comparers take medians of three, or
 * a median of medians for longer ranges. Vectors keep begin, end and capacity at 12, 16 and 20,
 * and each iterator builder pairs a container at 0 with a position at 4, calling ThrowOutOfRange
 * when the two bounds are out of order. FillBitstreamBuffer steps through the parser's buffer one
 * NAL unit at a time. The parameter-set readers and UpdateMotionPrediction then read and use the
 * tables and order-count state the parser holds.
 */
using System.Diagnostics;
using System.Windows.Forms;

internal partial class Module1
{
    /// <summary>
    /// Orders two picture entries by the ushort at their start. Any key above the comparer's first
    /// int is first lowered by its second int. The answer is true when left's mapped value is the
    /// larger, so sorting with this comparer puts larger values first. Example: with 5 and 16 in
    /// the comparer, key 7 maps to −9 and key 3 stays 3, so the entry with key 3 ranks ahead of the
    /// entry with key 7.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool ComparePocDistance(PocDistanceComparer* comparer, H264PictureEntry* left, H264PictureEntry* right)
    {
        ushort rightKey;
        ushort leftKey = *(ushort*)left;
        int rightDistance;
        int threshold = *(int*)comparer;
        int leftDistance;
        // The test is strictly greater, so a key equal to the threshold is not lowered.
        if (leftKey > threshold)
        {
            leftDistance = leftKey - *(int*)((byte*)comparer + 4);
        }
        else
        {
            leftDistance = leftKey;
        }
        rightKey = *(ushort*)right;
        if (rightKey > threshold)
        {
            rightDistance = rightKey - *(int*)((byte*)comparer + 4);
        }
        else
        {
            rightDistance = rightKey;
        }
        return leftDistance > rightDistance;
    }

    /// <summary>
    /// For lj.Frame the index is the byte at 2 as it stands. For any other structure that byte is
    /// doubled, and one is added when the entry's byte at 3 equals the structure. So an entry with
    /// 4 at 2 gives 9 on a match and 8 otherwise. IsLowerPoc computes the same mapping inline.
    /// </summary>
    internal static unsafe int GetContextIndex(H264PictureEntry* entry, lj structure)
    {
        if (lj.Frame == structure)
        {
            return *((byte*)entry + 2);
        }
        int sameParity = *((byte*)entry + 3) == (int)structure ? 1 : 0;
        return *((byte*)entry + 2) * 2 + sameParity;
    }

    /// <summary>
    /// Applies the GetContextIndex mapping to both entries, taking the structure from the
    /// comparer's first int, and answers true when left's index is the smaller. This gives an
    /// ascending order; entries with equal indices are not less than each other in either
    /// direction.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool IsLowerPoc(LowerPocComparer* comparer, H264PictureEntry* left, H264PictureEntry* right)
    {
        int rightIndex;
        int structureValue = *(int*)comparer;
        int rightSameParity;
        int leftSameParity;
        lj rightStructure;
        lj leftStructure = (lj)structureValue;
        uint leftIndex;
        if (lj.Frame == leftStructure)
        {
            leftIndex = *((byte*)left + 2);
        }
        else
        {
            leftSameParity = *((byte*)left + 3) == (int)leftStructure ? 1 : 0;
            leftIndex = *((byte*)left + 2) * 2u + (uint)leftSameParity;
        }
        rightStructure = (lj)structureValue;
        if (lj.Frame == rightStructure)
        {
            rightIndex = *((byte*)right + 2);
        }
        else
        {
            rightSameParity = *((byte*)right + 3) == (int)rightStructure ? 1 : 0;
            rightIndex = *((byte*)right + 2) * 2 + rightSameParity;
        }
        // leftIndex is unsigned, but a byte doubled plus one is at most 511, so casting it to int
        // keeps its value.
        return (int)leftIndex < rightIndex;
    }

    /// <summary>
    /// Ascending order on the byte at 2 alone; the ushort at 0, the byte at 3 and the ints play no
    /// part.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool IsLessThanSecondField(H264PictureEntry* left, H264PictureEntry* right)
    {
        return *((byte*)left + 2) < *((byte*)right + 2);
    }

    /// <summary>
    /// The byte at 3 chooses the key: 1 takes the int at 8, 2 takes the int at 12, and 3 takes the
    /// smaller of the two. For example, ints 10 and 7 under 3 give 7. The two MinPoc comparers sort
    /// by this value.
    /// </summary>
    internal static unsafe int GetMinimumEntry(H264PictureEntry* entry)
    {
        int structure = *((byte*)entry + 3);
        switch (structure)
        {
            case 1:
            {
                return *(int*)((byte*)entry + 8);
            }
            case 2:
            {
                return *(int*)((byte*)entry + 12);
            }
            case 3:
            {
                int* top;
                int* bottom = (int*)((byte*)entry + 12);
                top = (int*)((byte*)entry + 8);
                int* smaller;
                if (*bottom < *top)
                {
                    smaller = bottom;
                }
                else
                {
                    smaller = top;
                }
                return *smaller;
            }
            // Any other value at 3 trips the debug assertion and ranks as 0 in the sorts.
            default:
            {
                AudioPlayback.Debug.Assert(false);
                return 0;
            }
        }
    }

    /// <summary>
    /// Two entries match when their ushorts at 0 and their bytes at 3 are equal; the byte at 2 and
    /// the ints at 8 and 12 are not compared.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool AreSameHeader(H264PictureEntry* left, H264PictureEntry* right)
    {
        int same = (*(ushort*)left == *(ushort*)right && *((byte*)left + 3) == *((byte*)right + 3)) ? 1 : 0;
        return same != 0;
    }

    /// <summary>
    /// Fills an iterator whose position is the list's end address at 16, after checking that the
    /// begin address at 12 does not lie past it. The container slot of the result is zeroed before
    /// the check and filled only after it.
    /// </summary>
    internal static unsafe H264PictureIterator* InitializeRange(H264PictureList* list, H264PictureIterator* result)
    {
        H264PictureEntry* last = (H264PictureEntry*)(*(int*)((byte*)list + 16));
        *(int*)result = 0;
        if (!((uint)(*(int*)((byte*)list + 12)) <= (uint)last))
        {
            ThrowOutOfRange();
        }
        *(int*)result = *(int*)list;
        *(int*)((byte*)result + 4) = (int)last;
        return result;
    }

    /// <summary>
    /// The element count is the byte span between the addresses at 12 and 16, shifted right by 4,
    /// which is one per 16-byte entry. An index at or above that count calls ThrowOutOfRange.
    /// Otherwise the answer is begin plus index × 16, so index 3 lies 48 bytes in.
    /// </summary>
    internal static unsafe H264PictureEntry* GetElementAt(H264PictureList* list, uint index)
    {
        if (index >= (uint)((*(int*)((byte*)list + 16) - *(int*)((byte*)list + 12)) >> 4))
        {
            ThrowOutOfRange();
        }
        return (H264PictureEntry*)(*(int*)((byte*)list + 12) + (int)(index * 16u));
    }

    /// <summary>
    /// The position is the start address at 24. The check compares it with start plus the int at
    /// 28, so it trips only when that sum wraps below start.
    /// </summary>
    internal static unsafe H264PictureInputIterator* SliceFromStart(H264PictureRange* source, H264PictureInputIterator* result)
    {
        uint position;
        uint start = (uint)(*(int*)((byte*)source + 24));
        position = start;
        *(int*)result = 0;
        if (position > (uint)(*(int*)((byte*)source + 28) + (int)start))
        {
            ThrowOutOfRange();
        }
        *(int*)result = *(int*)source;
        *(int*)((byte*)result + 4) = (int)position;
        return result;
    }

    /// <summary>
    /// The position is the start at 24 plus the int at 28, added as a byte offset. The check trips
    /// when that addition wraps past 2^32 and lands below start.
    /// </summary>
    internal static unsafe H264PictureInputIterator* SliceFromEnd(H264PictureRange* source, H264PictureInputIterator* result)
    {
        uint position;
        uint start = (uint)(*(int*)((byte*)source + 24));
        position = (uint)(*(int*)((byte*)source + 28)) + start;
        *(int*)result = 0;
        if (start > position)
        {
            ThrowOutOfRange();
        }
        *(int*)result = *(int*)source;
        *(int*)((byte*)result + 4) = (int)position;
        return result;
    }

    /// <summary>
    /// Both positions must belong to the same non-null container, or ThrowOutOfRange is called.
    /// After that the answer is true when their addresses at 4 differ.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool CheckAndCompareRefs(H264PictureListPosition* left, H264PictureListPosition* right)
    {
        uint container = (uint)(*(int*)left);
        int hasContainer;
        if (container == 0u)
        {
            hasContainer = 0;
        }
        else
        {
            hasContainer = 1;
        }
        if ((byte)hasContainer == 0 || (byte)((int)container == *(int*)right ? 1 : 0) == 0)
        {
            ThrowOutOfRange();
        }
        return (byte)(*(int*)((byte*)left + 4) == *(int*)((byte*)right + 4) ? 1 : 0) == 0;
    }

    /// <summary>
    /// Answers an iterator at the address stored at 16 of the bucket vector, checked to lie at or
    /// after the address at 12.
    /// </summary>
    internal static unsafe H264BucketIterator* GetBeginRange(H264BucketVector* container, H264BucketIterator* result)
    {
        H264Bucket* position = (H264Bucket*)(*(int*)((byte*)container + 16));
        *(int*)result = 0;
        if (!((uint)(*(int*)((byte*)container + 12)) <= (uint)position))
        {
            ThrowOutOfRange();
        }
        *(int*)result = *(int*)container;
        *(int*)((byte*)result + 4) = (int)position;
        return result;
    }

    /// <summary>
    /// Answers an iterator at the address stored at 12 of the bucket vector, checked to lie at or
    /// before the address at 16.
    /// </summary>
    internal static unsafe H264BucketIterator* GetEndRange(H264BucketVector* container, H264BucketIterator* result)
    {
        H264Bucket* position = (H264Bucket*)(*(int*)((byte*)container + 12));
        *(int*)result = 0;
        if (!((uint)position <= (uint)(*(int*)((byte*)container + 16))))
        {
            ThrowOutOfRange();
        }
        *(int*)result = *(int*)container;
        *(int*)((byte*)result + 4) = (int)position;
        return result;
    }

    /// <summary>
    /// An iterator at the link vector's begin address, checked not to lie past its end.
    /// </summary>
    internal static unsafe H264LinkIterator* GetBeginIterator(H264LinkVector* container, H264LinkIterator* result)
    {
        H264Bucket.Link* position = (H264Bucket.Link*)(*(int*)((byte*)container + 12));
        *(int*)result = 0;
        if (!((uint)position <= (uint)(*(int*)((byte*)container + 16))))
        {
            ThrowOutOfRange();
        }
        *(int*)result = *(int*)container;
        *(int*)((byte*)result + 4) = (int)position;
        return result;
    }

    /// <summary>
    /// An iterator at the link vector's end address, checked not to lie before its begin.
    /// </summary>
    internal static unsafe H264LinkIterator* GetEndIterator(H264LinkVector* container, H264LinkIterator* result)
    {
        H264Bucket.Link* position = (H264Bucket.Link*)(*(int*)((byte*)container + 16));
        *(int*)result = 0;
        if (!((uint)(*(int*)((byte*)container + 12)) <= (uint)position))
        {
            ThrowOutOfRange();
        }
        *(int*)result = *(int*)container;
        *(int*)((byte*)result + 4) = (int)position;
        return result;
    }

    /// <summary>
    /// Copy-assigns a vector of 8-byte links and skips self-assignment. The path depends on the
    /// sizes. An empty source clears the target. A source no longer than the target overwrites the
    /// target's items in place. A source that fits the capacity fills the existing items and
    /// appends the rest. Otherwise the old block is freed and storage for exactly the source's
    /// count is reserved. Example: a 5-item source into 3 items with room for 8 overwrites 3,
    /// appends 2, and leaves the end 40 bytes past begin.
    /// </summary>
    internal static unsafe H264LinkVector* AssignVector(H264LinkVector* target, H264LinkVector* source)
    {
        if (target != source)
        {
            int targetFirst;
            int sourceCount;
            H264Bucket.Link* middle;
            int sourceStart;
            int capacity;
            int targetCount;
            int sourceFirst;
            int sourceLast = *(int*)((byte*)source + 16);
            sourceFirst = *(int*)((byte*)source + 12);
            sourceCount = (sourceLast - sourceFirst) >> 3;
            if (sourceCount == 0)
            {
                ClearLinkVector(target);
            }
            else
            {
                targetFirst = *(int*)((byte*)target + 12);
                targetCount = (*(int*)((byte*)target + 16) - targetFirst) >> 3;
                if ((uint)sourceCount <= (uint)targetCount)
                {
                    // The end is then reset to begin plus the source's count × 8. Any surplus
                    // target items drop off the end without a destroy step, because links are
                    // copied bytewise.
                    CopyLinks((H264Bucket.Link*)sourceFirst, (H264Bucket.Link*)sourceLast, (H264Bucket.Link*)targetFirst);
                    *(int*)((byte*)target + 16) = ((*(int*)((byte*)source + 16) - *(int*)((byte*)source + 12)) >> 3) * 8 + *(int*)((byte*)target + 12);
                }
                else
                {
                    // A null begin means there is no storage yet, so capacity counts as 0 and the
                    // reallocation branch is taken.
                    if (targetFirst == 0)
                    {
                        capacity = 0;
                    }
                    else
                    {
                        capacity = (*(int*)((byte*)target + 20) - targetFirst) >> 3;
                    }
                    if ((uint)sourceCount <= (uint)capacity)
                    {
                        sourceStart = *(int*)((byte*)source + 12);
                        // middle is the source item that lines up with the target's old end. Items
                        // before it overwrite existing ones, and items from it onward are appended
                        // starting at the target's end at 16.
                        middle = (H264Bucket.Link*)(targetCount * 8 + sourceStart);
                        CopyLinks((H264Bucket.Link*)sourceStart, middle, (H264Bucket.Link*)targetFirst);
                        *(int*)((byte*)target + 16) = (int)CopyLinks(target, middle, (H264Bucket.Link*)(*(int*)((byte*)source + 16)), (H264Bucket.Link*)(*(int*)((byte*)target + 16)));
                    }
                    else
                    {
                        // The old block is released before reserving. ReserveLinks answers false
                        // only for a zero count, and the empty-source branch has already excluded
                        // that case.
                        if (targetFirst != 0)
                        {
                            FreeHeap((H264Bucket.Link*)targetFirst);
                        }
                        uint requiredCount = (uint)((*(int*)((byte*)source + 16) - *(int*)((byte*)source + 12)) >> 3);
                        if (ReserveLinks(target, requiredCount))
                        {
                            *(int*)((byte*)target + 16) = (int)CopyLinks(target, (H264Bucket.Link*)(*(int*)((byte*)source + 12)), (H264Bucket.Link*)(*(int*)((byte*)source + 16)), (H264Bucket.Link*)(*(int*)((byte*)target + 12)));
                        }
                    }
                }
            }
        }
        return target;
    }

    /// <summary>
    /// Forwards to InsertPictureEntries, which splices the 16-byte entries between the two
    /// iterators into the list before position and grows its storage when they do not fit.
    /// </summary>
    internal static unsafe void InsertRange(H264PictureList* list, H264PictureListPosition position, H264PictureInputIterator first, H264PictureInputIterator last)
    {
        IteratorCategory category;
        InsertPictureEntries(list, position, first, last, category);
    }

    /// <summary>
    /// Chooses a pivot in place rather than sorting. last points at the final entry, so count is
    /// the number of entries less one. Above 40 it takes medians of three over three groups spaced
    /// an eighth apart, then the median of those medians, which ends at middle; otherwise it takes
    /// one median of three. Example: 49 entries give count 48 and eighth 6, so the groups are
    /// first, +6, +12; middle−6, middle, middle+6; and last−12, last−6, last.
    /// </summary>
    internal static unsafe void QuickSortByPocDistanceComparer(H264PictureEntry* first, H264PictureEntry* middle, H264PictureEntry* last, PocDistanceComparer comparer)
    {
        int step;
        H264PictureEntry* upperMiddle;
        int doubleStep;
        uint eighth;
        int count = (int)(((byte*)last - (byte*)first) >> 4);
        if (40 < count)
        {
            eighth = (uint)((count + 1) / 8);
            doubleStep = (int)eighth * 32;
            step = (int)eighth * 16;
            MedianOfThree(first, (H264PictureEntry*)((byte*)first + step), (H264PictureEntry*)((byte*)first + doubleStep), comparer);
            MedianOfThree((H264PictureEntry*)((byte*)middle - step), middle, (H264PictureEntry*)((byte*)middle + step), comparer);
            upperMiddle = (H264PictureEntry*)((byte*)last - step);
            MedianOfThree((H264PictureEntry*)((byte*)last - doubleStep), upperMiddle, last, comparer);
            MedianOfThree((H264PictureEntry*)((byte*)first + step), middle, upperMiddle, comparer);
        }
        else
        {
            MedianOfThree(first, middle, last, comparer);
        }
    }

    /// <summary>
    /// The same pivot choice as above, with entries ordered by the byte at 2 through
    /// IsLessThanSecondField.
    /// </summary>
    internal static unsafe void QuickSortBySecondFieldComparer(H264PictureEntry* first, H264PictureEntry* middle, H264PictureEntry* last, SecondFieldComparer comparer)
    {
        int step;
        H264PictureEntry* upperMiddle;
        int doubleStep;
        uint eighth;
        int count = (int)(((byte*)last - (byte*)first) >> 4);
        if (40 < count)
        {
            eighth = (uint)((count + 1) / 8);
            doubleStep = (int)eighth * 32;
            step = (int)eighth * 16;
            MedianOfThree(first, (H264PictureEntry*)((byte*)first + step), (H264PictureEntry*)((byte*)first + doubleStep), comparer);
            MedianOfThree((H264PictureEntry*)((byte*)middle - step), middle, (H264PictureEntry*)((byte*)middle + step), comparer);
            upperMiddle = (H264PictureEntry*)((byte*)last - step);
            MedianOfThree((H264PictureEntry*)((byte*)last - doubleStep), upperMiddle, last, comparer);
            MedianOfThree((H264PictureEntry*)((byte*)first + step), middle, upperMiddle, comparer);
        }
        else
        {
            MedianOfThree(first, middle, last, comparer);
        }
    }

    /// <summary>
    /// The same pivot choice, with entries ordered by the context index derived from the comparer's
    /// structure.
    /// </summary>
    internal static unsafe void QuickSortByLowerPocComparer(H264PictureEntry* first, H264PictureEntry* middle, H264PictureEntry* last, LowerPocComparer comparer)
    {
        int step;
        H264PictureEntry* upperMiddle;
        int doubleStep;
        uint eighth;
        int count = (int)(((byte*)last - (byte*)first) >> 4);
        if (40 < count)
        {
            eighth = (uint)((count + 1) / 8);
            doubleStep = (int)eighth * 32;
            step = (int)eighth * 16;
            MedianOfThree(first, (H264PictureEntry*)((byte*)first + step), (H264PictureEntry*)((byte*)first + doubleStep), comparer);
            MedianOfThree((H264PictureEntry*)((byte*)middle - step), middle, (H264PictureEntry*)((byte*)middle + step), comparer);
            upperMiddle = (H264PictureEntry*)((byte*)last - step);
            MedianOfThree((H264PictureEntry*)((byte*)last - doubleStep), upperMiddle, last, comparer);
            MedianOfThree((H264PictureEntry*)((byte*)first + step), middle, upperMiddle, comparer);
        }
        else
        {
            MedianOfThree(first, middle, last, comparer);
        }
    }

    /// <summary>
    /// The same pivot choice, with entries ordered by GetMinimumEntry, lowest first.
    /// </summary>
    internal static unsafe void QuickSortByMinPocAscendingComparer(H264PictureEntry* first, H264PictureEntry* middle, H264PictureEntry* last, MinPocAscendingComparer comparer)
    {
        int step;
        H264PictureEntry* upperMiddle;
        int doubleStep;
        uint eighth;
        int count = (int)(((byte*)last - (byte*)first) >> 4);
        if (40 < count)
        {
            eighth = (uint)((count + 1) / 8);
            doubleStep = (int)eighth * 32;
            step = (int)eighth * 16;
            MedianOfThree(first, (H264PictureEntry*)((byte*)first + step), (H264PictureEntry*)((byte*)first + doubleStep), comparer);
            MedianOfThree((H264PictureEntry*)((byte*)middle - step), middle, (H264PictureEntry*)((byte*)middle + step), comparer);
            upperMiddle = (H264PictureEntry*)((byte*)last - step);
            MedianOfThree((H264PictureEntry*)((byte*)last - doubleStep), upperMiddle, last, comparer);
            MedianOfThree((H264PictureEntry*)((byte*)first + step), middle, upperMiddle, comparer);
        }
        else
        {
            MedianOfThree(first, middle, last, comparer);
        }
    }

    /// <summary>
    /// The same pivot choice, with entries ordered by GetMinimumEntry, highest first.
    /// </summary>
    internal static unsafe void QuickSortByMinPocDescendingComparer(H264PictureEntry* first, H264PictureEntry* middle, H264PictureEntry* last, MinPocDescendingComparer comparer)
    {
        int step;
        H264PictureEntry* upperMiddle;
        int doubleStep;
        uint eighth;
        int count = (int)(((byte*)last - (byte*)first) >> 4);
        if (40 < count)
        {
            eighth = (uint)((count + 1) / 8);
            doubleStep = (int)eighth * 32;
            step = (int)eighth * 16;
            MedianOfThree(first, (H264PictureEntry*)((byte*)first + step), (H264PictureEntry*)((byte*)first + doubleStep), comparer);
            MedianOfThree((H264PictureEntry*)((byte*)middle - step), middle, (H264PictureEntry*)((byte*)middle + step), comparer);
            upperMiddle = (H264PictureEntry*)((byte*)last - step);
            MedianOfThree((H264PictureEntry*)((byte*)last - doubleStep), upperMiddle, last, comparer);
            MedianOfThree((H264PictureEntry*)((byte*)first + step), middle, upperMiddle, comparer);
        }
        else
        {
            MedianOfThree(first, middle, last, comparer);
        }
    }

    /// <summary>
    /// Moves 36-byte buckets from first up to last into the range that ends at destination. It
    /// walks from the back, so the two ranges may overlap when the destination lies further along.
    /// Each bucket's link vector, its first 24 bytes, goes through AssignVector into the
    /// destination's own storage. The ints at 24, 28 and 32 are copied as they are. Answers the
    /// first destination bucket written, or destination itself when the range is empty.
    /// </summary>
    internal static unsafe H264Bucket* MoveBackwardRange(H264Bucket* first, H264Bucket* last, H264Bucket* destination, IteratorCategory category, ItemRef itemRef, bi tag)
    {
        if (first != last)
        {
            do
            {
                last = (H264Bucket*)((byte*)last - 36);
                destination = (H264Bucket*)((byte*)destination - 36);
                AssignVector((H264LinkVector*)destination, (H264LinkVector*)last);
                *(int*)((byte*)destination + 24) = *(int*)((byte*)last + 24);
                *(int*)((byte*)destination + 28) = *(int*)((byte*)last + 28);
                *(int*)((byte*)destination + 32) = *(int*)((byte*)last + 32);
            }
            while (last != first);
        }
        return destination;
    }

    /// <summary>
    /// Copies the entries between the two iterators to destination through CopyPictureEntries,
    /// passing the list's allocator at 8, and answers the end of the copy.
    /// </summary>
    internal static unsafe H264PictureEntry* FindInRange(H264PictureList* list, H264PictureInputIterator first, H264PictureInputIterator last, H264PictureEntry* destination)
    {
        return CopyPictureEntries(first, last, destination, (H264PictureAllocator*)((byte*)list + 8));
    }

    /// <summary>
    /// The item vector's address is the layer's int at 8. When it holds at least one 48-byte item,
    /// fields of the first item are copied into info: bytes 20 and 21 go to 3 and 4, and ints 24,
    /// 4, 16 and 8 go to 8, 12, 16 and 24. An empty vector leaves info untouched.
    /// </summary>
    internal static unsafe void CopyLayerInfo(H264Parser.LayerData* layer, ny* info)
    {
        LayerItem* front;
        LayerItemVector* items;
        int itemsAddress = *(int*)((byte*)layer + 8);
        items = (LayerItemVector*)itemsAddress;
        if ((*(int*)((byte*)items + 16) - *(int*)((byte*)items + 12)) / 48 != 0)
        {
            front = GetFront(items);
            *((byte*)info + 3) = *((byte*)front + 20);
            *((byte*)info + 4) = *((byte*)front + 21);
            *(int*)((byte*)info + 8) = *(int*)((byte*)front + 24);
            *(int*)((byte*)info + 12) = *(int*)((byte*)front + 4);
            *(int*)((byte*)info + 16) = *(int*)((byte*)front + 16);
            *(int*)((byte*)info + 24) = *(int*)((byte*)front + 8);
        }
    }

    /// <summary>
    /// Works the same way as CopyLayerInfo, over 2660-byte items found through the picture's int at
    /// 12. Bytes 17 and 18 go to 3 and 4, and ints 20, 4, 12 and 8 go to 8, 12, 16 and 24.
    /// </summary>
    internal static unsafe void CopyPictureInfo(H264Parser.PictureData* picture, ny* info)
    {
        PictureItem* front;
        PictureItemVector* items;
        int itemsAddress = *(int*)((byte*)picture + 12);
        items = (PictureItemVector*)itemsAddress;
        if ((*(int*)((byte*)items + 16) - *(int*)((byte*)items + 12)) / 2660 != 0)
        {
            front = GetFront(items);
            *((byte*)info + 3) = *((byte*)front + 17);
            *((byte*)info + 4) = *((byte*)front + 18);
            *(int*)((byte*)info + 8) = *(int*)((byte*)front + 20);
            *(int*)((byte*)info + 12) = *(int*)((byte*)front + 4);
            *(int*)((byte*)info + 16) = *(int*)((byte*)front + 12);
            *(int*)((byte*)info + 24) = *(int*)((byte*)front + 8);
            // When the item's byte at 2624 is set, info's byte at 1 is raised and its int at 20
            // takes the item's int at 2628; otherwise both keep their prior values.
            if (*((byte*)front + 2624) != 0)
            {
                *((sbyte*)info + 1) = 1;
                *(int*)((byte*)info + 20) = *(int*)((byte*)front + 2628);
            }
        }
    }

    /// <summary>
    /// Advances to the next NAL unit in the buffer. It leaves the unit's address in the current
    /// slot and its byte size at 266752, and answers whether a unit was found. The byte at 266764
    /// selects the framing: zero means units separated by start codes, and anything else means each
    /// unit is prefixed by a big-endian length whose width in bytes is at 266768.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    // The parser keeps its buffer's start, end, current and next positions as addresses at
    // 266784, 266792, 266800 and 266808; sizes and counts stay ints.
    internal static unsafe bool FillBitstreamBuffer(H264Parser* parser)
    {
        int* sizeSlot;
        int lengthSize;
        nint current;
        int size;
        uint length;
        int bufferSize;
        nint* nextSlot;
        uint remaining;
        byte* cursor;
        byte* next;
        nint bufferStart;
        nint pending;
        byte* first;
        // Start-code framing. On the first call both positions are null and the search begins at
        // the buffer start. Later calls take the previously found next unit as current, and answer
        // false once no next unit remains.
        if (*((byte*)parser + 266764) == 0)
        {
            nextSlot = (nint*)((byte*)parser + 266808);
            if (*(nint*)((byte*)parser + 266800) == 0 && *nextSlot == 0)
            {
                first = FindStartCode(parser, (byte*)(*(nint*)((byte*)parser + 266784)));
                *(nint*)((byte*)parser + 266800) = (nint)first;
                if (first == null)
                {
                    return false;
                }
            }
            else
            {
                pending = *nextSlot;
                if (pending == 0)
                {
                    return false;
                }
                *(nint*)((byte*)parser + 266800) = pending;
            }
            current = *(nint*)((byte*)parser + 266800);
            // The unit runs up to the next start code. Its returned address lies past the code's
            // three bytes, hence the −3. With no further code, the unit runs to the buffer end.
            // Example: current at offset 4 and a next payload at offset 20 give a size of 13.
            next = FindStartCode(parser, (byte*)current);
            *nextSlot = (nint)next;
            if (next == null)
            {
                sizeSlot = (int*)((byte*)parser + 266752);
                *sizeSlot = (int)(*(nint*)((byte*)parser + 266792) - current);
            }
            else
            {
                sizeSlot = (int*)((byte*)parser + 266752);
                *sizeSlot = (int)((nint)next - current - 3);
            }
            // A size of zero or less is stored as 0 and fails the call.
            if (*sizeSlot <= 0)
            {
                *sizeSlot = 0;
                return false;
            }
            return true;
        }
        // Length-prefixed framing. The int at 266760 counts the bytes already consumed, and the
        // int at 266744 is the buffer size.
        current = *(nint*)((byte*)parser + 266800);
        // First unit. Its length is read from the buffer's first lengthSize bytes. The call fails
        // on a length field wider than the buffer, a length of zero or less, or a length longer
        // than the bytes left after the field. Otherwise current is set just past the field.
        if (current == 0)
        {
            bufferStart = *(nint*)((byte*)parser + 266784);
            cursor = (byte*)bufferStart;
            length = 0u;
            lengthSize = *(int*)((byte*)parser + 266768);
            bufferSize = *(int*)((byte*)parser + 266744);
            if (lengthSize > bufferSize)
            {
                return false;
            }
            if (0 < lengthSize)
            {
                remaining = (uint)(*(int*)((byte*)parser + 266768));
                do
                {
                    // Big-endian accumulation: bytes 00 00 01 2C give 300.
                    length = length * 256u + *cursor;
                    cursor += 1;
                    remaining = remaining - 1u;
                }
                while (remaining > 0u);
            }
            sizeSlot = (int*)((byte*)parser + 266752);
            *sizeSlot = (int)length;
            if ((int)length <= 0)
            {
                return false;
            }
            if ((int)length > bufferSize - lengthSize)
            {
                return false;
            }
            *(nint*)((byte*)parser + 266800) = lengthSize + bufferStart;
        }
        else
        {
            // Later units. The previous field and payload are added to the consumed count, the
            // next length is read just past the previous payload, and current moves past that
            // field. Example: width 4 and a 30-byte first unit at offset 4 give a consumed count
            // of 34, a length read from offsets 34 to 37, and current at 38.
            lengthSize = *(int*)((byte*)parser + 266768);
            sizeSlot = (int*)((byte*)parser + 266752);
            size = *sizeSlot;
            *(int*)((byte*)parser + 266760) = *(int*)((byte*)parser + 266760) + (lengthSize + size);
            uint consumed = (uint)(*(int*)((byte*)parser + 266760));
            bufferSize = *(int*)((byte*)parser + 266744);
            // Stops when the next length field plus one payload byte no longer fit in the buffer.
            if ((uint)(lengthSize + (int)consumed + 1) > (uint)bufferSize)
            {
                return false;
            }
            length = ReadBigEndianBits(parser, (byte*)(size + current), lengthSize);
            *(nint*)((byte*)parser + 266800) = lengthSize + size + current;
            *sizeSlot = (int)length;
        }
        // The length-prefixed path ends here: the new unit must fit in the buffer after the
        // consumed bytes and its field, and it must not be empty.
        size = *sizeSlot;
        if ((uint)(*(int*)((byte*)parser + 266760) + lengthSize + size) <= (uint)bufferSize && size > 0)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Scans from start for the bytes 00 00 01 and answers the address just past them. It answers
    /// null when no such run begins at or before the buffer end (266792) less 3, and at once when
    /// start is already beyond that limit. The 4-byte read, masked to its low 24 bits, holds the
    /// first three bytes in little-endian order, so 65536 matches 00, 00, 01.
    /// </summary>
    internal static unsafe byte* FindStartCode(H264Parser* parser, byte* start)
    {
        byte* cursor = start;
        nuint limit = (nuint)(*(nint*)((byte*)parser + 266792) - 3);
        if (!((nuint)start > limit))
        {
            do
            {
                if ((*(int*)cursor & 16777215) == 65536)
                {
                    return cursor + 3;
                }
                cursor += 1;
            }
            while ((nuint)cursor <= limit);
        }
        return null;
    }

    /// <summary>
    /// Reads byteCount bytes as an unsigned big-endian number. A count of zero or less answers 0.
    /// The parser argument is not read.
    /// </summary>
    internal static unsafe uint ReadBigEndianBits(H264Parser* parser, byte* data, int byteCount)
    {
        int remaining;
        uint value;
        byte* cursor = data;
        value = 0u;
        if (0 < byteCount)
        {
            remaining = byteCount;
            do
            {
                value = value * 256u + *cursor;
                cursor += 1;
                remaining = remaining - 1;
            }
            while ((uint)remaining > 0u);
        }
        return value;
    }

    /// <summary>
    /// Parses the sequence parameter set's VUI, but only when the flag at 1668 is set. Each
    /// presence flag is stored, followed by the fields it guards, in order: aspect ratio (with a
    /// 16-bit width and height when the 8-bit code is 255), overscan, video signal type with colour
    /// description, chroma location, timing (two 32-bit values and a flag), NAL and VCL HRD
    /// parameters, and bitstream restriction. Fields whose flag is clear keep their prior contents.
    /// </summary>
    internal static unsafe void ReadSequenceExtensionFlags(H264Parser* parser, SequenceParameterSet* sps, qb* reader)
    {
        if (*((byte*)sps + 1668) != 0)
        {
            byte hasRestriction;
            byte hasVclHrd;
            byte hasNalHrd;
            byte hasTiming;
            byte hasChromaLocation;
            byte hasColourDescription;
            byte hasSignalType;
            byte hasOverscan;
            uint aspectRatio;
            byte hasAspectRatio = (byte)(ReadBit((lf*)reader) ? 1 : 0);
            *((byte*)sps + 1672) = hasAspectRatio;
            if (hasAspectRatio != 0)
            {
                aspectRatio = ReadFixedBits((lf*)reader, 8);
                *(int*)((byte*)sps + 1676) = (int)aspectRatio;
                if (255u == aspectRatio)
                {
                    *(int*)((byte*)sps + 1680) = (int)ReadFixedBits((lf*)reader, 16);
                    *(int*)((byte*)sps + 1684) = (int)ReadFixedBits((lf*)reader, 16);
                }
            }
            hasOverscan = (byte)(ReadBit((lf*)reader) ? 1 : 0);
            *((byte*)sps + 1688) = hasOverscan;
            if (hasOverscan != 0)
            {
                *(bool*)((byte*)sps + 1689) = ReadBit((lf*)reader);
            }
            hasSignalType = (byte)(ReadBit((lf*)reader) ? 1 : 0);
            *((byte*)sps + 1690) = hasSignalType;
            if (hasSignalType != 0)
            {
                *(int*)((byte*)sps + 1692) = (int)ReadFixedBits((lf*)reader, 3);
                *(bool*)((byte*)sps + 1696) = ReadBit((lf*)reader);
                hasColourDescription = (byte)(ReadBit((lf*)reader) ? 1 : 0);
                *((byte*)sps + 1697) = hasColourDescription;
                if (hasColourDescription != 0)
                {
                    *(int*)((byte*)sps + 1700) = (int)ReadFixedBits((lf*)reader, 8);
                    *(int*)((byte*)sps + 1704) = (int)ReadFixedBits((lf*)reader, 8);
                    *(int*)((byte*)sps + 1708) = (int)ReadFixedBits((lf*)reader, 8);
                }
            }
            hasChromaLocation = (byte)(ReadBit((lf*)reader) ? 1 : 0);
            *((byte*)sps + 1712) = hasChromaLocation;
            if (hasChromaLocation != 0)
            {
                *(int*)((byte*)sps + 1716) = (int)ReadBits(reader);
                *(int*)((byte*)sps + 1720) = (int)ReadBits(reader);
            }
            hasTiming = (byte)(ReadBit((lf*)reader) ? 1 : 0);
            *((byte*)sps + 1724) = hasTiming;
            if (hasTiming != 0)
            {
                *(int*)((byte*)sps + 1728) = (int)ReadFixedBits((lf*)reader, 32);
                *(int*)((byte*)sps + 1732) = (int)ReadFixedBits((lf*)reader, 32);
                *(bool*)((byte*)sps + 1736) = ReadBit((lf*)reader);
            }
            hasNalHrd = (byte)(ReadBit((lf*)reader) ? 1 : 0);
            *((byte*)sps + 1737) = hasNalHrd;
            if (hasNalHrd != 0)
            {
                ParseHrdParameters(parser, (HrdParameters*)((byte*)sps + 1740), reader);
            }
            hasVclHrd = (byte)(ReadBit((lf*)reader) ? 1 : 0);
            *((byte*)sps + 2152) = hasVclHrd;
            if (hasVclHrd != 0)
            {
                ParseHrdParameters(parser, (HrdParameters*)((byte*)sps + 2156), reader);
            }
            // The bit stored at 2568 is present only when at least one HRD set was. Reading it in
            // any other case would shift every later field by one bit.
            if (*((byte*)sps + 1737) != 0 || *((byte*)sps + 2152) != 0)
            {
                *(bool*)((byte*)sps + 2568) = ReadBit((lf*)reader);
            }
            *(bool*)((byte*)sps + 2569) = ReadBit((lf*)reader);
            // The six values after the restriction's first flag are read through ReadBits in
            // stream order. The third goes to 2584 and the fourth to 2580, and the last, at 2592,
            // is the value CalculateDpbSize checks.
            hasRestriction = (byte)(ReadBit((lf*)reader) ? 1 : 0);
            *((byte*)sps + 2570) = hasRestriction;
            if (hasRestriction != 0)
            {
                *(bool*)((byte*)sps + 2571) = ReadBit((lf*)reader);
                *(int*)((byte*)sps + 2572) = (int)ReadBits(reader);
                *(int*)((byte*)sps + 2576) = (int)ReadBits(reader);
                *(int*)((byte*)sps + 2584) = (int)ReadBits(reader);
                *(int*)((byte*)sps + 2580) = (int)ReadBits(reader);
                *(int*)((byte*)sps + 2588) = (int)ReadBits(reader);
                *(int*)((byte*)sps + 2592) = (int)ReadBits(reader);
            }
        }
    }

    /// <summary>
    /// Answers the number of frames in the decoded picture buffer for the active sequence parameter
    /// set. That set's index is the int at 266776, and entries lie 2600 bytes apart from the
    /// parser's start. Each failure answers 16: no active set, a set not yet received, a
    /// non-positive picture size, an unlisted level, or a VUI buffering value above the computed
    /// limit.
    /// </summary>
    internal static unsafe int CalculateDpbSize(H264Parser* parser)
    {
        byte hasSps;
        if (*(int*)((byte*)parser + 266776) >= 0)
        {
            hasSps = 1;
        }
        else
        {
            hasSps = 0;
        }
        int maxDpb;
        SequenceParameterSet* sps;
        int maxDecFrameBuffering;
        int cappedDpb;
        int dpbFrames;
        uint profile;
        int spsIndex;
        long widthMbs;
        long heightMbs;
        int frameMbsFactor;
        byte isValid = hasSps;
        AudioPlayback.Debug.DebugAssert(isValid != 0);
        spsIndex = *(int*)((byte*)parser + 266776);
        if (spsIndex < 0)
        {
            return 16;
        }
        sps = (SequenceParameterSet*)((byte*)parser + spsIndex * 2600);
        if (*(byte*)sps == 0)
        {
            AudioPlayback.Debug.Print("cannot calc DPB size, no sps recived.");
            return 16;
        }
        int factor;
        if (*((byte*)sps + 1648) == 0)
        {
            factor = 2;
        }
        else
        {
            factor = 1;
        }
        frameMbsFactor = factor;
        heightMbs = (long)(*(int*)((byte*)sps + 1644)) + 1;
        widthMbs = (long)(*(int*)((byte*)sps + 1640)) + 1;
        if (heightMbs <= 0 || widthMbs <= 0)
        {
            AudioPlayback.Debug.Print("invalid picture size, cannot calc DPB size");
            return 16;
        }
        // The switch keys on the level at 12 less 9, so levels 9 to 13 land in cases 0 to 4, and a
        // level of 40 lands in case 31. Case 2 also depends on the profile at 4 and the flag byte
        // at 11.
        switch (*(int*)((byte*)sps + 12) - 9)
        {
            case 0:
            {
                maxDpb = 152064;
                break;
            }
            case 1:
            {
                maxDpb = 152064;
                break;
            }
            case 2:
            {
                profile = (uint)(*(int*)((byte*)sps + 4));
                if (profile < 100u && profile != 44u && *((byte*)sps + 11) == 1)
                {
                    maxDpb = 152064;
                }
                else
                {
                    maxDpb = 345600;
                }
                break;
            }
            case 3:
            {
                maxDpb = 912384;
                break;
            }
            case 4:
            {
                maxDpb = 912384;
                break;
            }
            case 11:
            {
                maxDpb = 912384;
                break;
            }
            case 12:
            {
                maxDpb = 1824768;
                break;
            }
            case 13:
            {
                maxDpb = 3110400;
                break;
            }
            case 21:
            {
                maxDpb = 3110400;
                break;
            }
            case 22:
            {
                maxDpb = 6912000;
                break;
            }
            case 23:
            {
                maxDpb = 7864320;
                break;
            }
            case 31:
            {
                maxDpb = 12582912;
                break;
            }
            case 32:
            {
                maxDpb = 12582912;
                break;
            }
            case 33:
            {
                maxDpb = 13369344;
                break;
            }
            case 41:
            {
                maxDpb = 42393600;
                break;
            }
            case 42:
            {
                maxDpb = 70778880;
                break;
            }
            default:
            {
                AudioPlayback.Debug.Print("undefined level, cannot calc DPB size");
                return 16;
            }
        }
        // Example: case 31 gives 12582912 / 384 = 32768. With factor 1 and a 120 × 68 macroblock
        // picture, the divisions truncate to 273 and then 4 frames. Factor 2, used when the byte
        // at 1648 is clear, halves this result. Values above 16 are capped at 16, and 0 is not
        // raised here.
        maxDpb = (int)(maxDpb / 384 / frameMbsFactor / widthMbs / heightMbs);
        if (maxDpb > 16)
        {
            cappedDpb = 16;
        }
        else
        {
            cappedDpb = maxDpb;
        }
        dpbFrames = cappedDpb;
        // With VUI and bitstream restriction both present, the stream's buffering value at 2592
        // replaces the computed size, and a value of 0 is raised to 1. A value above the cap
        // answers 16 rather than the cap.
        if (*((byte*)sps + 1668) != 0 && *((byte*)sps + 2570) != 0)
        {
            maxDecFrameBuffering = *(int*)((byte*)sps + 2592);
            if (maxDecFrameBuffering > cappedDpb)
            {
                AudioPlayback.Debug.Print("vui.max_dec_frame_buffering larger than max DPB size");
                return 16;
            }
            int atLeastOne;
            if (1u > (uint)maxDecFrameBuffering)
            {
                atLeastOne = 1;
            }
            else
            {
                atLeastOne = maxDecFrameBuffering;
            }
            dpbFrames = atLeastOne;
        }
        return dpbFrames;
    }

    /// <summary>
    /// Fills crop for the given picture parameter set: left at 0, top at 4, right at 8 and bottom
    /// at 12, in luma samples. It does so through that set's sequence parameter set. The parser
    /// holds 32 sequence sets of 2600 bytes from offset 0, ending exactly at 83200, where 256
    /// picture sets of 712 bytes begin. Each set has a presence byte at 0. An out-of-range id or an
    /// absent set leaves crop untouched. The option argument is not read.
    /// </summary>
    internal static unsafe void ComputeCropWindow(H264Parser* parser, uint ppsId, CropWindow* crop, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool option)
    {
        if (256u > ppsId)
        {
            SequenceParameterSet* sps;
            int cropUnitY;
            int cropUnitX;
            uint chromaFormat;
            int top;
            uint spsId;
            PictureParameterSet* pps = (PictureParameterSet*)((byte*)parser + (int)(ppsId * 712u) + 83200);
            if (*(byte*)pps != 0)
            {
                spsId = (uint)(*(int*)((byte*)pps + 8));
                if (32u > spsId)
                {
                    sps = (SequenceParameterSet*)((byte*)parser + (int)(spsId * 2600u));
                    // Starts from the uncropped size: width in macroblocks × 16, and height units
                    // × 16, with the height doubled when the byte at 1648 is 0.
                    if (*(byte*)sps != 0)
                    {
                        *(int*)((byte*)crop + 4) = 0;
                        *(int*)crop = 0;
                        *(int*)((byte*)crop + 8) = (*(int*)((byte*)sps + 1640) + 1) * 16;
                        *(int*)((byte*)crop + 12) = (*(int*)((byte*)sps + 1644) + 1) * (2 - *((byte*)sps + 1648)) * 16;
                        int bottom;
                        int subHeight;
                        // The chroma format at 20 applies only when the byte at 2596 is clear;
                        // otherwise it stays 0 and horizontal offsets count single samples.
                        chromaFormat = 0u;
                        if (*((byte*)sps + 2596) == 0)
                        {
                            chromaFormat = (uint)(*(int*)((byte*)sps + 20));
                        }
                        // Crop units per format: 0 gives 1 by (2 − byte at 1648), 1 gives 2 by
                        // twice that, 2 gives 2 by once, and 3 gives 1 by once. Example: format 1
                        // with the byte at 1648 set and a bottom offset of 4 gives a vertical unit
                        // of 2, so a height of 1088 becomes 1080.
                        if (0u == chromaFormat)
                        {
                            cropUnitX = 1;
                            cropUnitY = 2 - *((byte*)sps + 1648);
                        }
                        else
                        {
                            int subWidth;
                            if (3u != chromaFormat)
                            {
                                subWidth = 2;
                            }
                            else
                            {
                                subWidth = 1;
                            }
                            cropUnitX = subWidth;
                            int subHeightValue;
                            if (1u != chromaFormat)
                            {
                                subHeightValue = 1;
                            }
                            else
                            {
                                subHeightValue = 2;
                            }
                            subHeight = subHeightValue;
                            cropUnitY = (2 - *((byte*)sps + 1648)) * subHeight;
                        }
                        *(int*)crop = *(int*)((byte*)sps + 1652) * cropUnitX;
                        *(int*)((byte*)crop + 8) = *(int*)((byte*)crop + 8) - *(int*)((byte*)sps + 1656) * cropUnitX;
                        *(int*)((byte*)crop + 4) = *(int*)((byte*)sps + 1660) * cropUnitY;
                        *(int*)((byte*)crop + 12) = *(int*)((byte*)crop + 12) - *(int*)((byte*)sps + 1664) * cropUnitY;
                        // A window still 1088 rows tall after cropping is cut to 1080 rows
                        // measured from its top.
                        bottom = *(int*)((byte*)crop + 12);
                        top = *(int*)((byte*)crop + 4);
                        if (1088 == bottom - top)
                        {
                            *(int*)((byte*)crop + 12) = top + 1080;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// The same checked-iterator form, positioned at the container's address at 12 and checked not
    /// to lie past the address at 16.
    /// </summary>
    internal static unsafe qt* GetStartPosition(mj* container, qt* result)
    {
        mk* position = (mk*)(*(int*)((byte*)container + 12));
        *(int*)result = 0;
        if (!((uint)position <= (uint)(*(int*)((byte*)container + 16))))
        {
            ThrowOutOfRange();
        }
        *(int*)result = *(int*)container;
        *(int*)((byte*)result + 4) = (int)position;
        return result;
    }

    /// <summary>
    /// Positioned at the container's address at 16 and checked not to lie before the address at 12.
    /// </summary>
    internal static unsafe qt* GetFinishPosition(mj* container, qt* result)
    {
        mk* position = (mk*)(*(int*)((byte*)container + 16));
        *(int*)result = 0;
        if (!((uint)(*(int*)((byte*)container + 12)) <= (uint)position))
        {
            ThrowOutOfRange();
        }
        *(int*)result = *(int*)container;
        *(int*)((byte*)result + 4) = (int)position;
        return result;
    }

    /// <summary>
    /// An iterator at the picture-item vector's begin address, checked against its end.
    /// </summary>
    internal static unsafe PictureItemIterator* GetFirstItem(PictureItemVector* container, PictureItemIterator* result)
    {
        PictureItem* position = (PictureItem*)(*(int*)((byte*)container + 12));
        *(int*)result = 0;
        if (!((uint)position <= (uint)(*(int*)((byte*)container + 16))))
        {
            ThrowOutOfRange();
        }
        *(int*)result = *(int*)container;
        *(int*)((byte*)result + 4) = (int)position;
        return result;
    }

    /// <summary>
    /// An iterator at the address at 16, the end bound rather than the last item itself, checked
    /// against the begin address.
    /// </summary>
    internal static unsafe PictureItemIterator* GetLastItem(PictureItemVector* container, PictureItemIterator* result)
    {
        PictureItem* position = (PictureItem*)(*(int*)((byte*)container + 16));
        *(int*)result = 0;
        if (!((uint)(*(int*)((byte*)container + 12)) <= (uint)position))
        {
            ThrowOutOfRange();
        }
        *(int*)result = *(int*)container;
        *(int*)((byte*)result + 4) = (int)position;
        return result;
    }

    /// <summary>
    /// Points at the two ints at 16 and 20 that UpdateMotionPrediction writes.
    /// </summary>
    internal static unsafe FieldOrderCounts* GetDataPointer(PocState* state)
    {
        return (FieldOrderCounts*)((byte*)state + 16);
    }

    /// <summary>
    /// Derives two order counts from a slice's order-count LSB in the manner of H.264 picture order
    /// count type 0. The state holds the previous MSB at 0 and the previous LSB at 4, and results
    /// go to 16 and 20. Among the slice bytes, the byte at 0 resets the previous values first, the
    /// byte at 2 selects single-field output with the byte at 3 choosing the slot, and the byte at
    /// 1 keeps this slice's values for the next call.
    /// </summary>
    internal static unsafe void UpdateMotionPrediction(PocState* state, PocState.SliceFlags* slice, int orderLsb, int bottomDelta, uint log2MaxLsbMinus4)
    {
        if (*(byte*)slice != 0)
        {
            *(int*)state = 0;
            *(int*)((byte*)state + 4) = 0;
        }
        int orderMsb;
        int previousLsb;
        // The shift is by log2MaxLsbMinus4 + 4, because + binds tighter than <<, so 0 gives a
        // maximum LSB of 16.
        uint maxLsb = 1u << (int)log2MaxLsbMinus4 + 4;
        previousLsb = *(int*)((byte*)state + 4);
        // Wrap detection. With a maximum of 16, a previous LSB of 14 and an LSB of 2, the drop of
        // 12 is at least 8, so the MSB rises by 16 and the count becomes the previous MSB + 18. A
        // rise of more than 8 lowers the MSB by 16 instead.
        if (orderLsb < previousLsb && previousLsb - orderLsb >= (int)(maxLsb >> 1))
        {
            orderMsb = *(int*)state + (int)maxLsb;
        }
        else if (orderLsb > previousLsb && orderLsb - previousLsb > (int)(maxLsb >> 1))
        {
            orderMsb = *(int*)state - (int)maxLsb;
        }
        else
        {
            orderMsb = *(int*)state;
        }
        // For a frame, the slot at 16 gets MSB + LSB and the slot at 20 adds bottomDelta to it.
        // For a field, only the field's own slot is set and the other is zeroed.
        if (*((byte*)slice + 2) == 0)
        {
            int topOrder = orderMsb + orderLsb;
            *(int*)((byte*)state + 16) = topOrder;
            *(int*)((byte*)state + 20) = topOrder + bottomDelta;
        }
        else if (*((byte*)slice + 3) != 0)
        {
            *(int*)((byte*)state + 16) = 0;
            *(int*)((byte*)state + 20) = orderMsb + orderLsb;
        }
        else
        {
            *(int*)((byte*)state + 16) = orderMsb + orderLsb;
            *(int*)((byte*)state + 20) = 0;
        }
        // Only when the byte at 1 is set do the MSB and LSB become the previous values for the
        // next call.
        if (*((byte*)slice + 1) != 0)
        {
            *(int*)state = orderMsb;
            *(int*)((byte*)state + 4) = orderLsb;
        }
    }
}
