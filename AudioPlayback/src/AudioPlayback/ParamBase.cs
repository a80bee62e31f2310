/*
 * Animatable project parameters: a generic base class holds a keyframe list ordered by time, a
 * separate recording list and UI/state flags. A double specialization adds min/max clamping, UI
 * hints and XML persistence. GetValue interpolates between the keyframes around the requested time
 * and stores each result in ValueNotAnimated, which is also the fixed value when the parameter is
 * not animated. Recording runs in order: BeginRecord opens it with a group-start keyframe, Record
 * appends later keyframes to the recording list, and FinishRecord merges that list into the main
 * one and ends recording. Most list changes go through addKeyframeCore and removeKeyframeCore
 * while holding one lock object, which callers can also hold across several calls with Lock and
 * UnLock.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Threading;
using System.Xml;
using System.Runtime.InteropServices;
using System.Windows.Media;

namespace AudioPlayback
{
	#region ParamBase

	/// <summary>
	/// プロジェクトのパラメータを扱う計算機の基底クラス
	/// </summary>
	/// <typeparam name="Type"></typeparam>
	public abstract class ParamBase<Type> : IParamWithKeyframe
	{
		#region フィールド ======================================

		/// <summary>
		/// Main keyframes. Hard insertion through addKeyframeCore keeps them ascending by Time with
		/// at most one per time, but ReadFromXml appends them in file order without sorting.
		/// </summary>
		protected List<IParamKeyframe<Type>> PrivateKeyframeList;	//  キーフレームのリスト　
		/// <summary>
		/// Also returned by getValueCore when Enable is false while the parameter is animated and
		/// has keyframes; only the constructors set it.
		/// </summary>
		protected Type DefaultValue;                                // キーフレームが未指定だった場合に使用する。
		/// <summary>
		/// The constructors write this field directly, so a derived setter such as ParamDouble's
		/// clamping does not apply to the initial value.
		/// </summary>
		protected Type backStore_ValueNotAnimated;                  //  Animatedがfalseのときの値

		/// <summary>
		/// Guards both keyframe lists and isRecording. Monitor is reentrant, so GetValue can take
		/// it and getValueCore can take it again on the same thread.
		/// </summary>
		protected object lockObject;												//  内部データのロックオブジェクト
		/// <summary>
		/// While isRecording is true, GetValue reads only this list, so the main keyframes are
		/// ignored until FinishRecord merges this list into them.
		/// </summary>
		protected List<IParamKeyframe<Type>> tempKeyframeList;      //  録画の時に使用するキーフレームリスト　　次のキーフレームの時間になると
																	//  キーフレームリストに合成して録音処理をする
		protected bool isRecording;												//  録音中であるか？


		private bool backStore_Enable;                                          //  Enableプロパティのバックストア
		private bool backStore_Visible;                                         //  Visibleプロパティのバックストア
		private bool backStore_Animated;                                        //  Animatedプロパティのバックストア
		private bool backStore_EditableKeyframes;                               //  EditableKeyframesプロパティのバックストア
		private string backStore_Name;                                          //  Nameプロパティのバックストア
		private string backStore_CharCode;                                      //  CharCodeプロパティのバックストア
		private string backStore_GroupName;                                     //  GroupNameプロパティのバックストア
		private bool backStore_IsExpanded;                                      //  IsExpandedプロパティのバックストア
		private bool backStore_AnimationIsEnable;                               //  AnimiationIsEnableプロパティのバックストア

		//  等しい値かを判定する(TypeがdoubleとIParaWithKeyframe以外の場合同じ値かの判定がかならずfalseを返すので対策として）
		[return: MarshalAs(UnmanagedType.U1)]
		public abstract bool IsSameValue(Type a, Type b);

		/// <summary>
		/// Subclasses supply serialization and copying from another IParam; ParamDouble writes a
		/// ParamDouble element, and its setValue casts the argument to ParamDouble.
		/// </summary>
		public abstract void WriteToProject(ProjectWriter writer);
		public abstract void ReadFromXml(XmlReader reader);
		public abstract void setValue(IParam var);
		#endregion


		#region プロパティ ======================================

		/// <summary>
		/// パラメータのキーフレームのリスト（コレクションの読み取り専用ラッパー)
		/// </summary>
		public virtual IList<IParamKeyframe<Type>> KeyframeList
		{
			// AsReadOnly wraps the live list rather than copying it, so later insertions and
			// removals show through the returned view.
			get
			{
				return this.PrivateKeyframeList.AsReadOnly();
			}
		}

		/// <summary>
		/// パラメータの一時的な録音用キーフレームのリスト（コレクションの読み取り専用ラッパー)
		/// </summary>
		public virtual IList<IParamKeyframe<Type>> TempKeyframeList
		{
			get
			{
				return this.tempKeyframeList.AsReadOnly();
			}
		}

		/// <summary>
		/// 有効かどうか読み取る。
		/// Falseの場合、UIプログラムにてこの値が変更できなくなる。
		/// Falseかつ呼び出されたらこの値そのまま返すようにすること。
		/// </summary>
		public virtual bool Enable
		{
			// U1 marshals the bool as a single byte when the member is used across a native
			// boundary.
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return this.backStore_Enable;
			}
			[param: MarshalAs(UnmanagedType.U1)]
			set
			{
				this.backStore_Enable = value;
			}
		}

		/// <summary>
		/// UIにパラメータの入力を表示するかどうか
		/// </summary>
		public virtual bool Visible
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return this.backStore_Visible;
			}
			[param: MarshalAs(UnmanagedType.U1)]
			set
			{
				this.backStore_Visible = value;
			}
		}

		/// <summary>
		/// アニメーション中かどうか
		/// </summary>
		public virtual bool Animated
		{
			// When false, getValueCore returns ValueNotAnimated whatever keyframes exist; the
			// constructors leave it false, and Freeze sets it back to false.
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return this.backStore_Animated;
			}
			[param: MarshalAs(UnmanagedType.U1)]
			set
			{
				this.backStore_Animated = value;
			}
		}

		/// <summary>
		/// キーフレームを入力可能かどうか
		/// </summary>
		public virtual bool EditableKeyframes
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return this.backStore_EditableKeyframes;
			}
			[param: MarshalAs(UnmanagedType.U1)]
			set
			{
				this.backStore_EditableKeyframes = value;
			}
		}

		/// <summary>
		/// パラメータの名前
		/// </summary>
		public virtual string Name
		{
			get
			{
				return this.backStore_Name;
			}
			set
			{
				this.backStore_Name = value;
			}
		}

		/// <summary>
		/// 拡張編集で使用しているパラメータ名
		/// </summary>
		public virtual string CharCode
		{
			get
			{
				return this.backStore_CharCode;
			}
			set
			{
				this.backStore_CharCode = value;
			}
		}

		/// <summary>
		/// 拡張編集でのグループ名
		/// </summary>
		public virtual string GroupName
		{
			get
			{
				return this.backStore_GroupName;
			}
			set
			{
				this.backStore_GroupName = value;
			}
		}

		/// <summary>
		/// UIのグループが展開されているかどうか
		/// </summary>
		public virtual bool IsExpanded
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return this.backStore_IsExpanded;
			}
			[param: MarshalAs(UnmanagedType.U1)]
			set
			{
				this.backStore_IsExpanded = value;
			}
		}

		/// <summary>
		/// 録音時に値はキーフレームで補完されるために、補完された値を適用しないでキーフレームの値を適用する
		/// もしfalseだとした場合　back_storeの値で値をとるとして、アプリケーション側で値をとるようにしてください。
		/// </summary>
		public virtual bool AnimationIsEnable
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return this.backStore_AnimationIsEnable;
			}
			[param: MarshalAs(UnmanagedType.U1)]
			set
			{
				this.backStore_AnimationIsEnable = value;
			}
		}

		/// <summary>
		/// Animatedプロパティがfalseだったときに返す。
		/// アプリケーション側からこの値を参照する機能は不要
		/// </summary>
		public virtual Type ValueNotAnimated
		{
			// getValueCore overwrites this with every animated value it computes, so after a
			// GetValue call it holds the value at the last requested time.
			get
			{
				return this.backStore_ValueNotAnimated;
			}
			set
			{
				this.backStore_ValueNotAnimated = value;
			}
		}

		#endregion



		#region 内部メソッド ====================================
		protected void @lock()
		{
			Monitor.Enter(this.lockObject);
		}
		protected void unLock()
		{
			Monitor.Exit(this.lockObject);
		}


		/// <summary>
		/// キーフレームリストにキーフレームを追加
		/// </summary>
		/// <param name="list">keyframeListまたはbufferList</param>
		/// <param name="key"></param>
		/// <returns></returns>
		protected static IParamKeyframe<Type> addKeyframeCore(List<IParamKeyframe<Type>> list, IParamKeyframe<Type> key)
		{
			// Always uses hard mode, which keeps the list sorted and does not refuse a key whose
			// time is new.
			return addKeyframeCore(list, key, true);
		}


		/// <summary>
		/// hardがfalseの場合、すでに同じ時間で同じロールIDのキーフレームが存在する場合は、値を更新する
		/// </summary>
		/// <param name="list"></param>
		/// <param name="key"></param>
		/// <param name="hard"></param>
		/// <returns></returns>
		protected static IParamKeyframe<Type> addKeyframeCore(List<IParamKeyframe<Type>> list, IParamKeyframe<Type> key, [MarshalAs(UnmanagedType.U1)] bool hard)
		{

			// Hard mode: the scan stops at an equal Time, where that keyframe's value is
			// overwritten and it is returned without inserting, or at the first larger Time, where
			// the new key is inserted; with no larger time the key is appended. Example: times [0,
			// 10, 20]; a key at 15 goes to index 2, giving [0, 10, 15, 20], and null is returned;
			// a key at 10 updates the existing value and that keyframe is returned.
			int insertIndex = list.Count;
			IParamKeyframe<Type> value;
			IParamKeyframe<Type> dupKeyframe = null;	//  見つかったキーフレーム
			for (int i = 0; i < list.Count; i++)
			{
				value = list[i];
				if (value.Time == key.Time)
				{
					//  重複するフレームを見つけた
					dupKeyframe = value;
					value.Value = key.Value;	//  強制的に値を更新する

					break;
				}

				if (hard && value.Time > key.Time)
				{
					insertIndex = i;
					break;
				}


			}


			//  キーフレームが無かったら挿入する
			if (!hard)
			{

				// Non-hard mode (recording) only appends: insertIndex stays at Count, and a key
				// whose Time is not after the last keyframe is refused and the last keyframe is
				// returned. Example: times [0, 10, 20]; a key at 25 is appended; a key at 15 is
				// not inserted and the keyframe at 20 is returned; a key at 10 overwrites the
				// value at 10 but still returns the keyframe at 20.
				if (list.Count > 0)
				{
					IParamKeyframe<Type> last = list[list.Count - 1];
					if (key.Time <= last.Time)
					{

						//  最後のフレームにキーが上書きされちゃうとき!
						dupKeyframe = last;


					}
				}

			}

			if (dupKeyframe == null)
			{

				// A key is inserted only when no keyframe was matched or refused, so a non-null
				// return means the list length did not change.
				list.Insert(insertIndex, key);
			}


			return dupKeyframe;	//  キーフレームが上書きされてしまった場合　上書きされたキーフレームインスタンスを返す。
		}

		//  指定した時刻にあるキーフレームを返す
		protected static IParamKeyframe<Type> removeKeyframeCore(List<IParamKeyframe<Type>> list, long time)
		{


			// Removes only the first keyframe with exactly this Time and returns it, or returns
			// null when none matches; ShiftKeyframe reinserts the returned instance.
			IParamKeyframe<Type> found = null;
			foreach (IParamKeyframe<Type> frame in list)
			{

				if (frame.Time == time)
				{
					found = frame;
					break;
				}
			}

			if (found != null)
			{
				list.Remove(found);
			}

			return found;

		}


		/// <summary>
		/// 実際のキーフレームリストから値を取得する
		/// </summary>
		/// <param name="keyframeList"></param>
		/// <param name="time"></param>
		/// <returns></returns>
		protected Type getValueCore(List<IParamKeyframe<Type>> keyframeList, long time)
		{

			// The order of checks matters: without animation or keyframes the stored fixed value
			// wins even if Enable is false, and only an animated, disabled parameter falls back to
			// DefaultValue.
			if (!this.Animated || keyframeList.Count == 0)
			{

				return this.ValueNotAnimated;

			}
			if (!this.Enable)
			{

				return this.DefaultValue;
			}

			if (keyframeList.Count > 0)
			{


				IParamKeyframe<Type> value;
				IParamKeyframe<Type> prev = null;
				lock (this.lockObject)
				{
					// Assumes ascending order: the first keyframe at or after time is the right
					// end of the segment and the previous one its left end. Before the first
					// keyframe, that keyframe's value is held.
					foreach (IParamKeyframe<Type> item in keyframeList)
					{
						value = item;
						if (time <= value.Time)
						{

							if (prev == null)
							{
								this.ValueNotAnimated = value.Value;
								return value.Value;
							}

							double t;
							if (value.Time == prev.Time)
							{

								// Equal neighbouring times, possible when a list is filled by
								// plain Add, would make the divisor zero, so t is fixed at 1.
								t = 1.0;
							}
							else
							{

								// Example: prev at 100, next at 200, time 150 gives t = 50 / 100 =
								// 0.5. The next keyframe's InterpolateValue then decides how
								// prev.Value and its own value blend at that t.
								double diff = time - prev.Time;
								t = diff / (value.Time - prev.Time);	//  0-1に正規化した値

							}

							Type interpolated = value.InterpolateValue(prev.Value, t);

							this.ValueNotAnimated = interpolated;

							return interpolated;

						}
						prev = item;
					}
					// Past the last keyframe, the last value is held.
					Type lastValue = keyframeList[keyframeList.Count - 1].Value;
					this.ValueNotAnimated = lastValue;
					return lastValue;
				}
			}
			else
			{

				this.ValueNotAnimated = this.DefaultValue;
				return this.DefaultValue;

			}

		}


		protected static void CopyKeyframe(ParamBase<Type> dst, ParamBase<Type> src)
		{


			// Both destination lists are replaced rather than cleared, so a MemberwiseClone copy
			// stops sharing them with its source. The recording list ends up empty, and
			// isRecording is not changed. Keys go through the virtual AddKeyframe, so a
			// ParamDouble destination clamps copied values to its own range.
			dst.PrivateKeyframeList = new List<IParamKeyframe<Type>>();
			dst.tempKeyframeList = new List<IParamKeyframe<Type>>();

			IParamKeyframe<Type> key;
			foreach (IParamKeyframe<Type> i in src.PrivateKeyframeList)
			{

				key = (IParamKeyframe<Type>)i.deepCopy();
				dst.AddKeyframe(key);
			}



		}

		/// <summary>
		/// 読み込んだパラメータの値（プロジェクトに保存される状態とキーフレーム）を適用する
		/// </summary>
		protected void setValueCore(ParamBase<Type> src)
		{
			lock (this.lockObject)
			{
				// Only the saved state is copied: Name, CharCode, GroupName, Visible, IsExpanded,
				// AnimationIsEnable and DefaultValue keep the destination's values.
				this.Enable = src.Enable;
				this.Animated = src.Animated;
				this.EditableKeyframes = src.EditableKeyframes;
				this.ValueNotAnimated = src.ValueNotAnimated;
				ParamBase<Type>.CopyKeyframe(this, src);
			}
		}


		/// <summary>
		/// キーフレームのグループ分けをする
		/// </summary>
		/// <returns></returns>
		protected static List<List<long>> getKeyframeTimeGourpCore(IList<IParamKeyframe<Type>> alist)
		{


			// A new group starts at each GroupStart keyframe unless the current group is still
			// empty, so a GroupStart on the first keyframe creates no empty group. Keyframes
			// before any GroupStart form the first group. Example: roles [GroupStart@0, other@5,
			// GroupStart@10, other@12] give [[0, 5], [10, 12]]; an empty list gives an empty
			// result.
			List<List<long>> all = new List<List<long>>();


			List<long> times;
			times = new List<long>();


			//  グループ分けして、出力する
			for (int i = 0; i < alist.Count; i++)
			{

				IParamKeyframe<Type> key = alist[i];

				if (key.RoleID == KeyframeRoleID.GroupStart && times.Count > 0)
				{

					all.Add(times);
					times = new List<long>();


				}
				times.Add(key.Time);

				//  最後のパラメータだったら追加する
				if (i == alist.Count - 1)
				{
					all.Add(times);
				}
			}
			return all;
		}
		#endregion


		#region パブリックメソッド ==============================



		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="name"> Nameプロパティを初期化する文字列</param>
		/// <param name="code"> CharCodeプロパティを初期化する文字列</param>
		/// <param name="default_val"> DefalutValueを初期化する値</param>
		/// <param name="group"> GroupNameプロパティを初期化する文字列</param>
		public ParamBase(string name, string code, Type default_val, string group)
		{

			// Animated and EditableKeyframes are not set and so start false. GetValue returns the
			// stored default until keyframes exist and Animated is turned on.
			this.PrivateKeyframeList = new List<IParamKeyframe<Type>>();
			this.backStore_ValueNotAnimated = this.DefaultValue = default_val;

			this.Enable = true;
			this.Visible = true;

			this.Name = name;


			this.CharCode = code;
			this.GroupName = group;
			this.IsExpanded = true;
			this.AnimationIsEnable = false;


			this.lockObject = new object();
			this.tempKeyframeList = new List<IParamKeyframe<Type>>();
			this.isRecording = false;
		}



		/// <summary>
		/// Same setup as the group overload, except that GroupName is empty and Visible comes from
		/// the argument.
		/// </summary>
		public ParamBase(string name, string code, Type default_val, [MarshalAs(UnmanagedType.U1)] bool is_visible)
		{

			this.PrivateKeyframeList = new List<IParamKeyframe<Type>>();
			this.backStore_ValueNotAnimated = this.DefaultValue = default_val;

			this.Enable = true;
			this.Visible = is_visible;

			this.Name = name;


			this.CharCode = code;
			this.GroupName = "";
			this.IsExpanded = true;
			this.AnimationIsEnable = false;


			this.lockObject = new object();
			this.tempKeyframeList = new List<IParamKeyframe<Type>>();
			this.isRecording = false;
		}
		/// <summary>
		/// Same setup with Visible true and an empty GroupName.
		/// </summary>
		public ParamBase(string name, string code, Type default_val)
		{

			this.PrivateKeyframeList = new List<IParamKeyframe<Type>>();
			this.backStore_ValueNotAnimated = this.DefaultValue = default_val;

			this.Enable = true;
			this.Visible = true;

			this.Name = name;


			this.CharCode = code;
			this.GroupName = "";
			this.IsExpanded = true;
			this.AnimationIsEnable = false;


			this.lockObject = new object();
			this.tempKeyframeList = new List<IParamKeyframe<Type>>();
			this.isRecording = false;
		}



		/// <summary>
		/// The base returns null, so GetDeepCopy yields null unless a subclass such as ParamDouble
		/// overrides this.
		/// </summary>
		public virtual object deepCopy()
		{

			return null;
		}

		/// <summary>
		/// 指定時刻の値を返す。
		/// 録音中の場合は録音のキーフレームの内容も見る。
		/// </summary>
		/// <param name="time"></param>
		/// <returns></returns>
		public virtual Type GetValue(long time)
		{
			// While recording, values come only from the recording list. Times before the first
			// recorded keyframe hold that keyframe's value, and the main keyframes are not
			// consulted.
			lock (this.lockObject)
			{
				if (this.isRecording)
				{
					return this.getValueCore(this.tempKeyframeList, time);
				}
				else
				{
					return this.getValueCore(this.PrivateKeyframeList, time);
				}

			}
		}









		/// <summary>
		/// 録音を開始する
		/// </summary>
		public virtual void BeginRecord(IParamKeyframe<Type> intention_key)
		{


			lock (this.lockObject)
			{
				// The passed key is changed in place to GroupStart, so the recorded span opens its
				// own group. It is appended non-hard, so it is refused if the recording list
				// already ends at or after its time; the recording list is not cleared here.
				this.isRecording = true;

				//  始点キーフレームを挿入する

				intention_key.RoleID = KeyframeRoleID.GroupStart;

				ParamBase<Type>.addKeyframeCore(this.tempKeyframeList, intention_key, false);

			}
		}
		public virtual void BeginRecord(long time)
		{

		}

		public virtual IParamKeyframe<Type> AddKeyframe(IParamKeyframe<Type> key)
		{

			IParamKeyframe<Type> dupKey = null;

			lock (this.lockObject)
			{

				// Hard insertion: returns null when the key was inserted, or the existing keyframe
				// at the same time after its value was overwritten, in which case the passed key
				// is not stored.
				dupKey = ParamBase<Type>.addKeyframeCore(this.PrivateKeyframeList, key);
			}

			return dupKey;

		}


		/// <summary>
		/// キーフレームを挿入する
		/// </summary>
		/// <param name="time">挿入したい時間</param>
		[return: MarshalAs(UnmanagedType.U1)]
		public virtual bool AddKeyframe(long time)
		{
			return false;

		}
		/// <summary>
		/// 録音中に録音用キーフレームリストにキーフレームを挿
		/// </summary>
		/// <param name="keyframe">録音用のキーフレームリストに挿入するキーフレーム</param>
		/// <returns>重複してしまったキーフレーム　重複してしまったキーフレームから新しいキーフレームで値を更新する</returns>
		public virtual IParamKeyframe<Type> Record(IParamKeyframe<Type> keyframe)
		{

			IParamKeyframe<Type> result = null;

			lock (this.lockObject)
			{
				if (this.isRecording)
				{

					// When not recording, nothing is stored and null is returned. Otherwise only
					// keys later than the last recorded one are appended; an earlier or equal time
					// returns the last recorded keyframe.
					result = ParamBase<Type>.addKeyframeCore(this.tempKeyframeList, keyframe, false);
				}

			}
			return result;
		}
		public virtual void FinishRecord(IParamKeyframe<Type> keyframe)
		{

			lock (this.lockObject)
			{

				if (this.isRecording)
				{


					//  録音中に追加されたキーフレームをマージ

					this.tempKeyframeList.Sort(new ParamKeyframeComparer<Type>());

					// Needs at least one recorded keyframe, which BeginRecord normally supplies.
					// After sorting, the last one is also marked GroupStart, so
					// GetParamKeyframeTimeGroup reports the last recorded time as the start of a
					// new group.
					IParamKeyframe<Type> last = this.tempKeyframeList[this.tempKeyframeList.Count - 1];


					last.RoleID = KeyframeRoleID.GroupStart;

					foreach (IParamKeyframe<Type> item in this.tempKeyframeList)
					{
						// Hard insertion into the main list: a recorded time that already exists
						// there overwrites that keyframe's value instead of adding a second one.
						ParamBase<Type>.addKeyframeCore(this.PrivateKeyframeList, item);
					}


					// The list is cleared and the flag reset under the same lock as the merge, so
					// GetValue switches back to the main list only once the merge is done.
					this.tempKeyframeList.Clear();
					this.isRecording = false;

				}

			}
		}

		public virtual void FinishRecord(long time)
		{

		}

		/// <summary>
		/// キーフレームをすべて削除する
		/// </summary>
		public virtual void ClearKeyframe()
		{

			lock (this.lockObject)
			{


				// Only the main list is cleared; the recording list, isRecording and Animated are
				// left as they are.
				this.PrivateKeyframeList.Clear();



			}

		}

		/// <summary>
		/// 指定したキーフレームをリストから削除する
		/// </summary>
		/// <param name="times">キーフレームの時間リスト</param>
		[return: MarshalAs(UnmanagedType.U1)]
		public virtual bool RemoveKeyframe(List<long> times)
		{
			if (times == null)
			{

				return false;
			}
			if (times.Count <= 0)
			{

				return false;
			}

			// Every listed time is tried even after a miss. The result is false if any time had no
			// keyframe, but the matching keyframes are still removed.
			bool result = true;

			lock (this.lockObject)
			{
				foreach (long time in times)
				{

					if (ParamBase<Type>.removeKeyframeCore(this.PrivateKeyframeList, time) == null)
					{

						result = false;

					}
				}
			}
			return result;
		}

		/// <summary>
		/// キーフレームをキーフレームリストから削除する
		/// </summary>
		/// <param name="time"></param>
		/// <returns></returns>
		[return: MarshalAs(UnmanagedType.U1)]
		public virtual bool RemoveKeyframe(long time)
		{

			bool result = false;
			lock (this.lockObject)
			{

				result = ParamBase<Type>.removeKeyframeCore(this.PrivateKeyframeList, time) == null ? false : true;


			}
			return result;
		}




		/// <summary>
		/// キーフレームの時刻を変更する
		/// </summary>
		/// <param name="original">現在のキーフレームの時刻</param>
		/// <param name="shift">原神のキーフレームからの変更量</param>
		/// <returns>成功したか</returns>
		[return: MarshalAs(UnmanagedType.U1)]
		public virtual bool ShiftKeyframe(long original, long shift)
		{
			bool result = false;
			lock (this.lockObject)
			{

				// The keyframe is taken out, moved and reinserted in order. If the new time
				// already has a keyframe, that keyframe gets the moved value and the moved
				// instance is dropped, yet the result is still true. Example: times [0, 10, 20],
				// shifting 10 by +10 leaves [0, 20], with the value from 10 at time 20.
				IParamKeyframe<Type> key = ParamBase<Type>.removeKeyframeCore(this.PrivateKeyframeList, original);

				if (key != null)
				{
					key.Time += shift;


					ParamBase<Type>.addKeyframeCore(this.PrivateKeyframeList, key);

					result = true;

				}
				else
				{
					//  キーフレームが存在しなかった
					result = false;
				}
			}
			return result;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public virtual bool ShiftKeyframe(List<long> originals, long shift)
		{
			bool result = false;
			lock (this.lockObject)
			{

				// All keyframes are removed before any is moved, so moved keyframes do not collide
				// with each other's old positions. Example: shifting [10, 20] by +10 in [0, 10,
				// 20] first leaves [0], then inserts 20 and 30.
				List<IParamKeyframe<Type>> list = new List<IParamKeyframe<Type>>();

				foreach (long time in originals)
				{
					IParamKeyframe<Type> key = ParamBase<Type>.removeKeyframeCore(this.PrivateKeyframeList, time);
					if (key != null)
					{

						list.Add(key);
					}

				}

				// Any time with no keyframe, including a repeated entry in originals, puts the
				// found keyframes back at their old times, and the result is false.
				if (originals.Count == list.Count)
				{

					result = true;
					for (int i = 0; i < list.Count; i++)
					{


						IParamKeyframe<Type> key = list[i];
						key.Time += shift;

					}

					// A collision with a keyframe that was not moved merges into it as in the
					// single-time overload and makes the result false; the other keyframes stay
					// moved.
					foreach (IParamKeyframe<Type> key in list)
					{

						//  上書きしない保証がないので
						if (ParamBase<Type>.addKeyframeCore(this.PrivateKeyframeList, key) != null)
						{


							//  上書きしてしまったことに
							result = false;

						}
					}

				}
				else
				{
					//  見つかったキーフレームを元に戻す
					foreach (IParamKeyframe<Type> key in list)
					{
						ParamBase<Type>.addKeyframeCore(this.PrivateKeyframeList, key);
					}
				}

			}
			return result;
		}


		[return: MarshalAs(UnmanagedType.U1)]
		public virtual bool CanShiftKeyframe(List<long> originals, long shift)
		{

			bool result = true;

			lock (this.lockObject)
			{


				IParamKeyframe<Type> value;
				// Treats originals as non-empty and ascending, taking its first and last entries
				// as the moved span; an empty list throws ArgumentOutOfRangeException from the
				// indexer.
				long start_test = originals[0] + shift;
				long end_test = originals[originals.Count - 1] + shift;


				IParamKeyframe<Type> prev = null;
				// Walks the main list, skipping the keyframes being moved. Fixed keyframes at or
				// before the new start become prev, and the first fixed one after the new start
				// decides the answer; if there is none, the shift is allowed.
				for (int i = 0; i < this.PrivateKeyframeList.Count; i++)
				{

					//  キーフレームと時間
					value = this.PrivateKeyframeList[i];

					//  移動対象のキーフレームが含まれているか？
					bool is_moved_keyframe = false;
					foreach (long ori_time in originals)
					{

						if (value.Time == ori_time)
						{

							//  移動対象のキーフレームだった
							is_moved_keyframe = true;
							break;
						}
					}


					//  移動対象でなかったら
					if (!is_moved_keyframe)
					{

						// Example: times [0 GroupStart, 5, 10 GroupStart, 15, 20 GroupStart];
						// moving [10, 15] by -4 gives the span 6 to 11. Then 0 and 5 become prev,
						// 20 lies past the span, prev 5 is before 6, and 20 is a GroupStart, so
						// the shift is allowed; if 20 were not a GroupStart it would be refused.
						// Moving [0, 5] by +7 puts 10 inside the span 7 to 12 and is refused.
						if (start_test < value.Time)
						{

							//  もし、時間が被っていたら

							if (value.Time <= end_test)
							{
								result = false;
								break;
							}
							else
							{

								//  動かしたいキーフレームの最初よりも大きな時間のキーフレームが見つかった
								//  現在の移動先 vs 移動できる範囲の開始 を比べる

								//  前のキーフレームが無ければ移動できる
								if (prev == null)
								{
									break;
								}

								// prev never lies after the new start, so this catches a fixed
								// keyframe at exactly the new start time. Past this check, the
								// shift is allowed only when the next fixed keyframe opens a
								// group.
								if (start_test <= prev.Time)
								{

									result = false;
									break;
								}
								else
								{

									//  もし最初の時間だったら、一つだけ時間が重複することを気にする
									if (value.RoleID == KeyframeRoleID.GroupStart)
									{

										//  スキップOK
										break;
									}


									result = false;
									break;

								}
							}
						}
						else
						{

							//  見てるキーフレームが移動先に存在しないことをたしかめた上で
							//  前のキーフレームを覚えておく
							prev = value;
						}
					}

				}
			}
			//  最後まで見たけど無かった

			return result;
		}


		public virtual List<long> GetParamKeyframeTime()
		{


			// Copies the times in list order without taking the lock; callers that need a stable
			// snapshot can hold Lock around the call.
			List<long> times = new List<long>();

			foreach (IParamKeyframe<Type> key in this.PrivateKeyframeList)
			{
				//  キーフレームが格納されている
				times.Add(key.Time);
			}


			return times;
		}

		public virtual List<long> GetTempKeyframeTime()
		{
			List<long> times = new List<long>();

			foreach (IParamKeyframe<Type> key in this.tempKeyframeList)
			{
				//  キーフレームが格納されている
				times.Add(key.Time);
			}


			return times;
		}

		/// <summary>
		/// キーフレームリストからロールごとにキーフレーム時間のリストを作る。
		/// </summary>
		/// <returns></returns>
		public virtual List<List<long>> GetParamKeyframeTimeGroup()
		{

			// Groups the main keyframes' times as getKeyframeTimeGourpCore does, without taking
			// the lock.
			return ParamBase<Type>.getKeyframeTimeGourpCore(this.PrivateKeyframeList);
		}

		public virtual List<List<long>> GetTempKeyframeTimeGroup()
		{

			return ParamBase<Type>.getKeyframeTimeGourpCore(this.tempKeyframeList);
		}
		public virtual object GetKeyframe(long index)
		{

			// index is compared with each keyframe's Time, not used as a position; the result is
			// the live keyframe instance or null.
			IParamKeyframe<Type> found = null;
			lock (this.lockObject)
			{


				foreach (IParamKeyframe<Type> key in this.PrivateKeyframeList)
				{

					if (key.Time == index)
					{
						found = key;
						break;
					}
				}
			}

			return found;
		}

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool HasSameValue(IParamWithKeyframe value)
        {
            // A parameter of another element type makes the cast null, so the result is false.
            // Keyframes are compared pairwise in list order by Time, RoleID and value, so the same
            // keyframes in a different order count as different; Enable, Animated and the names
            // are not compared.
            ParamBase<Type> param = value as ParamBase<Type>;



		if(param !=null)
		{
			if (!this.IsSameValue(this.ValueNotAnimated, param.ValueNotAnimated))
			{
				return false;
			}

			if (this.KeyframeList.Count != param.KeyframeList.Count)
			{
				return false;
			}


			for (int i = 0; i < this.KeyframeList.Count; i++)
			{
				IParamKeyframe<Type> value1 = this.KeyframeList[i];
				IParamKeyframe<Type> value2 = param.KeyframeList[i];


				if (value1.Time != value2.Time)
				{
					return false;
				}
				if (value1.RoleID != value2.RoleID)
				{
					return false;
				}
				if (!this.IsSameValue(value1.Value, value2.Value))
				{
					return false;
				}

			}

			return true;

		}		
            return false;

        }


		/// <summary>
		/// IParamのICloneableインターフェイスから呼ばれるパブリックメソッド
		/// </summary>
		/// <returns></returns>
		public virtual object GetDeepCopy()
		{

			return deepCopy();
		}



		public virtual void SetValue(Object val)
		{


			// The cast throws InvalidCastException for an object that is not an IParam;
			// ParamDouble's setValue further requires a ParamDouble.
			IParam param = (IParam)val;
			this.setValue(param);
			
		}
		#endregion

		/// <summary>
		/// 現在の値を取得し、それを固定値として適用する
		/// </summary>
		/// <param name="time"></param>
		/// <returns></returns>
		public virtual void Freeze(long time)
		{
		
			// The value must be read before ClearKeyframe, because afterwards getValueCore returns
			// only the stored fixed value. While recording, it is read from the recording list,
			// which is left in place.
			this.ValueNotAnimated = this.GetValue(time);
			this.ClearKeyframe();
			this.Animated = false;


		}
		public virtual void Lock()
		{

			// Public counterparts of @lock and unLock on the same object, so callers can keep the
			// keyframes unchanged across several calls; methods called inside re-enter the lock on
			// the same thread.
			Monitor.Enter(this.lockObject);
		}



		public virtual void UnLock()
		{

			Monitor.Exit(this.lockObject);
		}

		public bool IsRecording
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return this.isRecording;
			}
		}

	}


	#endregion

	#region ParamDouble ============================================================================================
	/// <summary>
	/// ParamBase&lt;System.Double&gt;型の実装。
	/// </summary>
	public class ParamDouble : ParamBase<System.Double>
	{


		/// <summary>
		/// Inclusive limits used by clampValueWithMinMax; the constructors store them as given.
		/// </summary>
		private double backStore_MaxValue;
		private double backStore_MinValue;

		private Color backStore_BackGroundGradientStartColor;
		private Color backStore_BackGroundGradientEndColor;

		private UIType backStore_uiType;


		private bool backStore_IsPercentValue;

		/// <summary>
		/// NaN passes through unchanged, because both comparisons are false for it. Example with
		/// min 0 and max 100: 150 becomes 100, -3 becomes 0, and 42 stays.
		/// </summary>
		private double clampValueWithMinMax(double val)
		{

			if (val > this.backStore_MaxValue)
			{
				return this.backStore_MaxValue;
			}
			if (val < this.backStore_MinValue)
			{

				return this.backStore_MinValue;
			}
			return val;
		}
		public enum UIType
		{

			Slider,
			InputNumber

		}



		public UIType uiType
		{
			get { return this.backStore_uiType; }
			set { this.backStore_uiType = value; }
		}


		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="name"> Nameプロパティを初期化する文字列</param>
		/// <param name="code"> CharCodeプロパティを初期化する文字列</param>
		/// <param name="max_val"> MaxValueを初期化する文字列</param>
		/// <param name="min_val"> MinValueを初期化する文字列</param>
		/// <param name="default_val"> DefaultValueを初期化する文字列</param>
		public ParamDouble()
			: this(null, null, Double.MaxValue, Double.MinValue, 0.0)
		{
		}

		public ParamDouble(string name, string code,
						   Double max_val, Double min_val,
						   Double default_val)
			: base(name, code, default_val)
		{


			// The base constructor stores default_val directly, before these limits are set, so
			// the default is not clamped to them.
			this.backStore_MaxValue = max_val;
			this.backStore_MinValue = min_val;



			this.backStore_uiType = UIType.Slider;
			// Gradient colors are black unless one of the color overloads is used.
			this.backStore_BackGroundGradientStartColor = Colors.Black;
			this.backStore_BackGroundGradientEndColor = Colors.Black;
		}

		public ParamDouble(string name, string code,
								Double max_val, Double min_val,
									Double default_val,
									string group,
									[MarshalAs(UnmanagedType.U1)] bool is_expanded)
			: base(name, code, default_val, group)
		{

			// Replaces the true that the base constructor sets.
			this.IsExpanded = is_expanded;

			this.backStore_MaxValue = max_val;
			this.backStore_MinValue = min_val;



			this.backStore_uiType = UIType.Slider;
			this.backStore_BackGroundGradientStartColor = Colors.Black;
			this.backStore_BackGroundGradientEndColor = Colors.Black;
		}

		public ParamDouble(string name, string code,
					   Double max_val, Double min_val,
						   Double default_val,
						   string group)
			: base(name, code, default_val, group)
		{


			this.backStore_MaxValue = max_val;
			this.backStore_MinValue = min_val;



			this.backStore_uiType = UIType.Slider;
			this.backStore_BackGroundGradientStartColor = Colors.Black;
			this.backStore_BackGroundGradientEndColor = Colors.Black;
		}

		public ParamDouble(string name, string code,
						   Double max_val, Double min_val,
						   Double default_val, UIType ui_type)
			: base(name, code, default_val)
		{
			this.backStore_MaxValue = max_val;
			this.backStore_MinValue = min_val;

			this.backStore_uiType = ui_type;

			this.backStore_BackGroundGradientStartColor = Colors.Black;
			this.backStore_BackGroundGradientEndColor = Colors.Black;
		}

		public ParamDouble(string name, string code,
						   Double max_val, Double min_val,
						   Double default_val,
						   Color grad_startColor,
						   Color grad_endColor)
			: base(name, code, default_val)
		{


			this.backStore_MaxValue = max_val;
			this.backStore_MinValue = min_val;




			this.backStore_uiType = UIType.Slider;
			this.backStore_BackGroundGradientStartColor = grad_startColor;
			this.backStore_BackGroundGradientEndColor = grad_endColor;
		}

		public ParamDouble(string name, string code,
						   Double max_val, Double min_val,
						   Double default_val,
						   Color grad_startColor,
						   Color grad_endColor,
						   string group)
			: base(name, code, default_val, group)
		{


			this.backStore_MaxValue = max_val;
			this.backStore_MinValue = min_val;




			this.backStore_uiType = UIType.Slider;
			this.backStore_BackGroundGradientStartColor = grad_startColor;
			this.backStore_BackGroundGradientEndColor = grad_endColor;
		}

		/// <summary>
		/// キーフレームを挿入する
		/// </summary>
		/// <param name="keyframe">挿入するキーフレーム（値は最小値と最大値の範囲に収められる）</param>
		public override IParamKeyframe<Double> AddKeyframe(IParamKeyframe<Double> keyframe)
		{

			// The caller's keyframe is changed in place before insertion.
			keyframe.Value = clampValueWithMinMax(keyframe.Value);


			return base.AddKeyframe(keyframe);

		}

		/// <summary>
		/// 指定時刻にその時刻の値でキーフレームを挿入する
		/// </summary>
		/// <param name="time">挿入したい時間</param>
		/// <returns>挿入できたか（同じ時刻のキーフレームがあれば値を更新して false）</returns>
		[return: MarshalAs(UnmanagedType.U1)]
		public override bool AddKeyframe(long time)
		{
			LinearDoubleKeyframe key = new LinearDoubleKeyframe();
			key.Time = time;
			// GetValue here also updates ValueNotAnimated and, while recording, reads from the
			// recording list. The result is true only when no keyframe existed at this time.
			key.Value = this.GetValue(time);
			return null == this.AddKeyframe(key);
		}

        [return: MarshalAs(UnmanagedType.U1)]
        public override bool IsSameValue(double a, double b)
        {
            // Exact comparison: NaN never equals itself, and 0.0 equals -0.0.
            return a == b ? true : false;
        }

        public override void setValue(IParam var)
        {
            // Throws InvalidCastException if var is not a ParamDouble.
            this.setValueCore((ParamDouble)var);
        }

        /// <summary>
        /// パラメータを複製する
        /// </summary>
        /// <returns></returns>
        public override Object deepCopy()
        {
            // MemberwiseClone copies field references, so the clone shares lockObject and
            // isRecording's value with the original, while CopyKeyframe gives it its own keyframe
            // and recording lists.
            ParamDouble clone = (ParamDouble)this.MemberwiseClone();
            //  backstore_priateKeyFrameListの深いコピー
            ParamBase<Double>.CopyKeyframe(clone, this);

            return clone;
        }


		public void resetLimitValue(double new_minValue, double new_maxValue)
		{
			this.backStore_MinValue = new_minValue;
			// Only ValueNotAnimated is clamped to the new limits; stored keyframe values are left
			// as they are.
			this.backStore_MaxValue = new_maxValue;


			//  値を Limitの値に合わせて修正する
			this.ValueNotAnimated = clampValueWithMinMax(this.ValueNotAnimated);
		}

		public Double MaxValue
		{
			get { return this.backStore_MaxValue; }
		}
		public Double MinValue
		{
			get { return this.backStore_MinValue; }
		}

		/// <summary>
		/// UIの背景色を取得する
		/// </summary>

		public Color backGroundGradientStartColor
		{
			get { return this.backStore_BackGroundGradientStartColor; }
		}

		public Color backGroundGradientEndColor
		{
			get { return this.backStore_BackGroundGradientEndColor; }
		}


		public override Double ValueNotAnimated
		{




			get { return base.ValueNotAnimated; }

			set
			{
				// Every write is clamped, including the values that getValueCore caches,
				// ReadFromXml loads and setValueCore copies.
				base.ValueNotAnimated = clampValueWithMinMax(value);

			}
		}
		public bool isPercentValue
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return this.backStore_IsPercentValue;
			}
			[param: MarshalAs(UnmanagedType.U1)]
			set
			{
				this.backStore_IsPercentValue = value;
			}
		}


		public void MultiplyKeyframeValue(double multiply_value)
		{

			this.@lock();

			try
			{


				foreach (IParamKeyframe<Double> key in this.PrivateKeyframeList)
				{

					// Products are stored without clamping. ValueNotAnimated is unchanged until
					// the next animated GetValue recomputes it.
					key.Value = key.Value * multiply_value;
				}

			}
			finally
			{

				this.unLock();
			}

		}



		public override void WriteToProject(ProjectWriter writer)
		{


			// Writes Name, CharCode, Enable, Animated, EditableKeyframes and ValueNotAnimated as
			// attributes, plus one child per keyframe through its save method; limits, colors,
			// group and visibility are not written. bool.ToString gives True or False, which
			// bool.Parse accepts on reading.
			writer.beginNode("ParamDouble");

			writer.writeAttribute("Name", this.Name);
			writer.writeAttribute("CharCode", this.CharCode);
			writer.writeAttribute("Enable", this.Enable.ToString());
			writer.writeAttribute("Animated", this.Animated.ToString());
			writer.writeAttribute("EditableKeyframes", this.EditableKeyframes.ToString());
			writer.writeAttribute("ValueNotAnimated", this.ValueNotAnimated.ToString());


			foreach (IParamKeyframe<double> item in this.PrivateKeyframeList)
			{

				item.save(writer);

			}



			writer.endNode();

		}



		public override void ReadFromXml(XmlReader reader)
		{
			// Debug.Assert acts only in debug builds; otherwise the attributes are read from
			// whatever node the reader is on.
			if (!reader.Name.Equals("ParamDouble") ||
			reader.NodeType != XmlNodeType.Element)
			{
				Debug.Assert(false);
			}

			// A missing attribute keeps the current value; a malformed boolean or number makes
			// Parse throw FormatException.
			string temp = reader.GetAttribute("Name");
			if (null != temp)
			{
				this.Name = temp;
			}

			temp = reader.GetAttribute("CharCode");
			if (null != temp)
			{
				this.CharCode = temp;
			}
			temp = reader.GetAttribute("Enable");
			if (null != temp)
			{
				this.Enable = bool.Parse(temp);
			}
			temp = reader.GetAttribute("Animated");
			if (null != temp)
			{
				this.Animated = bool.Parse(temp);
			}
			temp = reader.GetAttribute("EditableKeyframes");
			if (null != temp)
			{
				this.EditableKeyframes = bool.Parse(temp);
			}
			temp = reader.GetAttribute("ValueNotAnimated");
			if (null != temp)
			{
				this.ValueNotAnimated = double.Parse(temp);
			}

			// An empty element has no keyframe children, so nothing more is read.
			if (reader.IsEmptyElement == false)
			{
				//  空でなかったら、ターゲットの終了要素まで
				int ld = reader.Depth;
				// ld is the ParamDouble element's depth. The loop reads its children and stops at
				// its end element, at any node back at that depth or shallower, or at the end of
				// input.
				if (reader.Read())
				{
					while (true)
					{
						if (reader.NodeType == XmlNodeType.Element)
						{

							// Each element child is handed to KeyframeFactory.LoadKeyframe. Loaded
							// keys are appended after any keyframes already held, without sorting,
							// clamping or taking the lock.
							IParamKeyframe<double> key = KeyframeFactory.LoadKeyframe<double>(reader);//  ここで再帰的にパラメータを読む
							if (key != null)
							{
								//  タイムラインに追加
								this.PrivateKeyframeList.Add(key);
							}
						}
						else if (reader.NodeType == XmlNodeType.EndElement)
						{
							if (reader.Name.Equals("ParamDouble"))
							{

								if (reader.Depth == ld)
								{
									break;

								}

							}

						}
						if (reader.Depth <= ld)
						{
							break;
						}
						if (!reader.Read())
						{
							break;
						}

					}
				}
			}




		}
	}
	#endregion
}
