/*
 * Tracks which objects hold a decoding booking. The shared instance global maps each booked object
 * to a full-HD flag in bookingDic. DXVAScheduleHelper binds a schedule, an object and a flag
 * together and forwards its calls, while DXVAScheduleLock holds the Monitor on a schedule instance
 * until it is disposed. initialize adjusts the static decoderWeight from the reported GPU, and
 * MaxDecoderCount reads and writes maxDecoderCount.
 */
using System;
using System.Collections.Generic;


using System.Threading;
using System.Diagnostics;

namespace AudioPlayback
{
	// データ転送スケジューリングを(なるべく転送している状態を維持するように)行う静的クラス
	public partial class DXVASchedule
	{
		public static readonly DXVASchedule global = new DXVASchedule();
		static int maxDecoderCount = 2; // フレーム転送状態が連続できる上限 本体
		static int decoderWeight = 1;

		static public void initialize()
		{
			DrawingGPUInfo gpu_info = DrawingCaps.getGPUInfo();

			// A null GPU info leaves decoderWeight at 1; only the listed device IDs under vendor
			// 0x10DE raise it to 2.
			if (gpu_info != null)
			{
				if (gpu_info.vendorId == 0x10DE/*NVIDIA*/)
				{
					switch (gpu_info.deviceId)
					{
					case 0x0A20:
					case 0x06C0:
					case 0x06E5:
					case 0x06E9:
					case 0x0CA3:
					case 0x0E22:
						decoderWeight = 2;
						break;
					default:
						break;
					}
				}
			}
		}

		public void book(object obj, bool is_full_hd)
		{
			Debug.Assert(isAvailable(obj, is_full_hd));

			// Removing first makes rebooking an object replace its flag, since Dictionary.Add
			// throws on a duplicate key; the assertion runs only in debug builds.
			bookingDic.Remove(obj);
			bookingDic.Add(obj, is_full_hd);
		}

		public void clear(object obj)
		{
			bookingDic.Remove(obj);
		}

		public static int MaxDecoderCount 
		{
			get { return maxDecoderCount; }
			set { maxDecoderCount = value; }
		}

		readonly Dictionary<object, bool> bookingDic = new Dictionary<object, bool>();
	}

	public class DXVAScheduleHelper
	{
		readonly DXVASchedule schedule;
		readonly object obj;
		readonly bool is_full_hd;

		/// <summary>
		/// The object and flag are fixed here, and every call passes them unchanged to the
		/// schedule.
		/// </summary>
		public DXVAScheduleHelper(DXVASchedule schedule, object obj, bool is_full_hd)
		{
			this.schedule = schedule;
			this.obj = obj;
			this.is_full_hd = is_full_hd;
			Debug.Assert((schedule != null) && (obj != null));
		}

		public bool isAvailable()
		{
			return schedule.isAvailable(obj, is_full_hd);
		}

		public void book()
		{
			Debug.Assert(schedule.isAvailable(obj, is_full_hd));

			schedule.book(obj, is_full_hd);
		}

		public void clear()
		{
			schedule.clear(obj);
		}

		public DXVASchedule Schedule { get { return schedule; } }
	}

	public class DXVAScheduleLock : IDisposable
	{
		object schedule;

		/// <summary>
		/// A null helper takes no lock, and Dispose then releases nothing, so a using block over it
		/// does no locking.
		/// </summary>
		public DXVAScheduleLock(DXVAScheduleHelper schedule)
		{
			this.schedule = schedule != null ? schedule.Schedule : null;

			if (this.schedule != null)
			{
				System.Threading.Monitor.Enter(this.schedule);
			}
		}

		public DXVAScheduleLock(DXVASchedule schedule)
		{
			this.schedule = schedule;

			if (schedule != null)
			{
				System.Threading.Monitor.Enter(schedule);
			}
		}

		void unlock()
		{
			var schedule = this.schedule;

			if (schedule!= null)
			{
				System.Threading.Monitor.Exit(schedule);
			}
		}

		void lock_(object schedule)
		{
			this.schedule = schedule;

			if (schedule != null)
			{
				System.Threading.Monitor.Enter(schedule);
			}
		}

		/// <summary>
		/// Releases the Monitor taken in the constructor; Monitor.Exit must run on the thread that
		/// entered it.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				var schedule = this.schedule;

				if (schedule != null)
				{
					System.Threading.Monitor.Exit(schedule);
				}
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
