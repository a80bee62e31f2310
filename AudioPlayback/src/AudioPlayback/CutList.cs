/*
 * Stores cuts as one flat list of Int64 times in which positions 2k and 2k+1 hold the in and out
 * point of cut k. Even positions therefore open a play span and odd positions close it.
 * searchCutPoint scans from the start for the first later point, so it relies on ascending order.
 * isPlayTime and insertCut decide from the parity of the position it returns. deepCopy duplicates
 * the list so a copy can be edited on its own.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace AudioPlayback
{
	public class CutList : IDeepCopyable
	{
		protected readonly List<Int64> privateCutList = new List<Int64>();

		public CutList()
		{
			privateCutList.Clear();
		}

		public virtual object deepCopy()
		{
			CutList y = new CutList();

			foreach( Int64 time in this.privateCutList )
			{
				y.privateCutList.Add( time );
			}

			return y;
		}

		public void clear()
		{
			this.privateCutList.Clear();
		}

		/// <summary>
		/// Counts points, not cuts: two cuts give 4.
		/// </summary>
		public int countPoint
		{
			get { return this.privateCutList.Count; }
		}

		// moves cut index's in or out point to time (where get_inPoint and outPoint read them)
		public void moveInPoint( Int32 index, Int64 time )
		{
			// index << 1 equals index * 2, the in-point slot of cut index.
			this.privateCutList[ index << 1 ] = time;
		}
		
		public void moveOutPoint( Int32 index, Int64 time )
		{
			this.privateCutList[ ( index * 2 ) + 1 ] = time;
		}
		
		public Int64 get_inPoint( Int32 ind )
		{
			return ( this.privateCutList[ ind << 1 ] );
		}
		
		/// <summary>
		/// IndexerName gives the indexer the name outPoint for other .NET languages. In C# it is
		/// used as list[k].
		/// </summary>
		[IndexerName( "outPoint" )]
		public Int64 this[ Int32 ind ]
		{
			get { return ( this.privateCutList[ ( ind * 2 ) + 1 ] ); }
		}
		
		[return: MarshalAs( UnmanagedType.I1 )]
		public bool isPlayPoint( Int32 index )
		{
			// An even position is an in point, which starts a play span.
			return ( ( ( index % 2 ) == 0 ) ? true : false );
		}
		
		[return: MarshalAs( UnmanagedType.I1 )]
		public bool isPlayTime( Int64 time )
		{
			// A time before the first point gives -1, and -1 % 2 is -1 in C#, so that time is not
			// a play time.
			return ( ( ( searchCutPoint( time ) % 2 ) == 0 ) ? true : false );
		}

		public Int64 firstIn
		{
			get
			{
				if( 0 < privateCutList.Count )
				{
					return privateCutList[ 0 ];
				}
				else
				{
					return 0;
				}
			}
		}
		
		public Int64 LastOut
		{
			get
			{
				if( 0 < privateCutList.Count )
				{
					return privateCutList[ privateCutList.Count - 1 ];
				}
				else
				{
					return 0;
				}
			}
		}

		// 指定時間領域がどのIn/Out領域に入るかを検索する
		public Int32 searchCutPoint( Int64 time )
		{
			// Example with [10,20,30,40]: time 15 stops at index 1 and returns 0 (play). Time 20
			// stops at 2 and returns 1, so an exact out point counts as outside. Time 5 returns
			// -1, time 50 returns 3, and an empty list returns -1.
			Int32 index = 0;

			if( 0 < privateCutList.Count )
			{
				do
				{
					if( time < privateCutList[ index ] )
					{
						break;
					}
					index++;
				} while( index < privateCutList.Count );
			}

			return index - 1;
		}

		// カットポイントリストにカットポイントを挿入する
		public void insertCut( Int64 inTime, Int64 outTime, [MarshalAs( UnmanagedType.I1 )] bool isPlay )
		{
			// Does nothing unless inTime is strictly before outTime.
			if( inTime < outTime )
			{
				Int32 inPoint;
				Int32 outPoint;

				// 新規カット点検索
				inPoint = searchCutPoint( inTime );
				// Trace for an empty list with insertCut(10, 20, true): inPoint is -1, and the
				// parity mismatch gives inPoint 0 and list [10,10]. outPoint is then 1, which is
				// odd, so 20 goes in at 2, giving [10,10,20]. RemoveRange(1, 1) then leaves
				// [10,20].
				if( ( ( inPoint % 2 ) == 0 ) != isPlay )
				{
					inPoint += 1;
					privateCutList.Insert( inPoint, inTime );
					privateCutList.Insert( inPoint, inTime );
				}
				outPoint = searchCutPoint( outTime );
				if( ( ( outPoint % 2 ) == 0 ) != isPlay )
				{
					privateCutList.Insert( outPoint + 1, outTime );
				}

				// 重なるカット点消去
				privateCutList.RemoveRange( inPoint + 1, outPoint - inPoint );
			}
		}

		public void removeCut( Int32 index )
		{
			// index is a position in the flat list, not a cut number, so pass 2k to drop both
			// points of cut k.
			this.privateCutList.RemoveRange( index, 2 );
		}
	}
}
