/*
 * Abstract base for timeline source elements. It keeps start time, duration, frame timing and
 * in/out points scaled by srcSpeed, plus an ordered effect list, sub-elements and a layer
 * transform. Subclasses supply OnDraw and onRenderAudio. Draw renders the source into a cycling
 * target and then passes the image through each effect in list order. ControlInstanceResource uses
 * the draw schedule to decide whether to create or clear per-instance resources, and forwards the
 * schedule to every effect. Locking uses the lockObject of the topmost ancestor, so all elements
 * under one root share a single monitor. Static loaders read EffectList and LayerTransform XML
 * nodes, and the write methods emit them.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace AudioPlayback
{
public abstract class SourceElement:Element {
	/// <summary>
	/// enter, tryEnter and exit lock the lockObject of the topmost ancestor (LockElement), which is
	/// this one only when there is no Parent.
	/// </summary>
	protected object lockObject;	//!< ロックオブジェクト
	protected Int64 privateStartTime;
	/// <summary>
	/// The setters store in/out points multiplied by srcSpeed; for example, at speed 2.0 an in
	/// point of 1 s is stored as 2 s.
	/// </summary>
	protected Int64 privateInPoint;
	protected Int64 privateOutPoint;
	public readonly CutList cutList = new CutList();
	protected double privateFrameRate=0.0;
	/// <summary>
	/// Nanoseconds per frame, kept in step with privateFrameRate by the FrameRate and OneFrameTime
	/// setters.
	/// </summary>
	protected Int64 privateOneFrameTime=0;
	protected Int64 privateFrameCount;
	protected Int64 privateDuration=0;
	protected List<EffectElement> PrivateEffectList;
	public static string SubElementListName = "SubElementList";
	protected Int64 nextTimeSaved = 0;
	/// <summary>
	/// Set by setTransform or initLayerTransform. It gates writeTransformParam and makes
	/// updateLayerTransform rescale instead of re-initialising.
	/// </summary>
	protected bool isInitLayerTransform = false;

	private MixElement _parent;

	public List<SubElement> SubElementList;

	public TransformParam transform;

	private bool _hasAudio;
	[MarshalAsAttribute(UnmanagedType.U1)] 
	private bool _hasVisual;
	[MarshalAsAttribute(UnmanagedType.U1)] 
	private bool _isMovie;
	[MarshalAsAttribute(UnmanagedType.U1)] 
	private bool _isTextSource;
	[MarshalAsAttribute(UnmanagedType.U1)] 
	private bool _hasAnotherViewMode=false;

	//---------------------------------------------------------------------------
	// ビデオ・オーディオレンダリングメソッド
	//---------------------------------------------------------------------------
	public abstract void OnDraw(TargetTexture output, DrawSchedule info);
	public abstract AudioPacket onRenderAudio(DrawSchedule info);

	//--------------------------------------------------------------------------
	//! @brief	起動時刻を取得
	//!
	//!	@param[in]	schd
	//!	@return		起動時刻
	//--------------------------------------------------------------------------
	protected Int64 getPlayStartTime(DrawSchedule schd){
		Int64 startTime;
		// When the parent is not in its play time, the offset to the in point is subtracted. The
		// result is then clamped to [StartTime, EndTime]; for example, with StartTime 0, EndTime
		// 4e9 and a render time of 5e9, the result is 4e9.
		startTime = (schd.isParentPlayTime) ? schd.renderTime : schd.renderTime - schd.timeToInPoint;

		if( startTime < StartTime ){
			startTime = StartTime;
		}
		if(startTime>EndTime){
			startTime = EndTime;
		}
		return startTime;
	}
	protected void writeEffectList(ProjectWriter writer){
		// No EffectList node is written when there are no effects.
		if(PrivateEffectList.Count>0){
			writer.beginNode("EffectList");
			foreach(EffectElement effect in PrivateEffectList){
				effect.save(writer);
			}
			writer.endNode();	// EffectList
		}
	}
	protected void writeTransformParam(ProjectWriter writer){
		// The transform is saved only after it has been initialised or set.
		if(isInitLayerTransform){
			writer.beginNode("LayerTransform");
			writer.writeAttribute("BaselineWidth",transform.baselineWidth.ToString());
			writer.writeAttribute("BaselineHeight",transform.baselineHeight.ToString());

			transform.anchorPoint.WriteToProject(writer);
			transform.scale.WriteToProject(writer);
			transform.translate.WriteToProject(writer);
			transform.rotate.WriteToProject(writer);
			transform.verticalFlip.WriteToProject(writer);
			transform.horizontalFlip.WriteToProject(writer);

			writer.endNode();
		}
	}

	//---------------------------------------------------------------------------
	//! @brief ロックをかける
	//!
	//! @param なし
	//! @retval	なし
	//---------------------------------------------------------------------------
	public void enter() {	
		// Locking any element blocks every other element under the same root, because all of them
		// resolve to the root's lockObject.
		System.Threading.Monitor.Enter(LockElement.lockObject);
	}
	//---------------------------------------------------------------------------
	//! @brief ロックの試行
	//!
	//! @param timeout_millisec ロックを試行する時間[ms]
	//! @retval	bool true:ロック成功
	//---------------------------------------------------------------------------
	[return: MarshalAs(UnmanagedType.U1)] 
	public bool tryEnter(int timeout_millisec) {	
		return System.Threading.Monitor.TryEnter(LockElement.lockObject, timeout_millisec);
	}
	//---------------------------------------------------------------------------
	//! @brief ロックを解除する
	//!
	//! 	enter()とペアで使う
	//!
	//! @param なし
	//! @retval	なし
	//---------------------------------------------------------------------------
	public void exit() {
		// Must follow enter or a successful tryEnter on the same thread; otherwise Monitor.Exit
		// throws SynchronizationLockException.
		System.Threading.Monitor.Exit(LockElement.lockObject);
	}
	public void AddEffect(EffectElement peffect){
		// The asserts run only in debug builds, so release builds add the effect without a
		// duplicate check.
		Debug.Assert(false==PrivateEffectList.Contains(peffect));
		try {
			enter();
			PrivateEffectList.Add(peffect);
			Debug.Assert(true==PrivateEffectList.Contains(peffect));
			// The back-reference tells the effect which element owns it; RemoveEffect sets it back
			// to null.
			peffect.SourceElement = this;
		}
		finally {
			exit();
		}
	}
	public void RemoveEffect(EffectElement peffect){
		Debug.Assert(true==PrivateEffectList.Contains(peffect));
		try {
			enter();
			PrivateEffectList.Remove(peffect);
			peffect.SourceElement = null;
		} 
		finally {
			exit();
		}
	}
	public void MoveEffect(int dst_index,EffectElement peffect){
		Debug.Assert(true==PrivateEffectList.Contains(peffect));
		try {
			enter();
			// dst_index counts positions after the removal; for example, moving A to index 2 in
			// [A,B,C] gives [B,C,A].
			PrivateEffectList.Remove(peffect);
			PrivateEffectList.Insert(dst_index,peffect);
		} 
		finally {
			exit();
		}
	}

	/// <summary>
	/// Returns the live list rather than a copy, so callers see later changes; it is null after
	/// clean().
	/// </summary>
	public IList<EffectElement> EffectList {
		get {
			if(null != PrivateEffectList){
				return PrivateEffectList;
			}
			return null;
		}
	}
	/// <summary>
	/// Entries whose deepCopy is not a SubElement are left out of the copy.
	/// </summary>
	public virtual List<SubElement> subElementDeepCopy(){
		List <SubElement> rv = new List<SubElement>();
		foreach(SubElement sub in SubElementList){
			SubElement ret = sub.deepCopy() as SubElement;
			if(null!=ret){
				rv.Add(ret);
			}
		}
		return rv;
	}
	public virtual SubElement findSubElement(string char_code){
		// The first sub-element whose CharCode compares equal is returned, or null if none does.
		foreach(SubElement sub in SubElementList){
			if(0 == sub.Info.CharCode.CompareTo(char_code)){
				return sub;
			}
		}
		return null;
	}
	//--------------------------------------------------------------------------
	//! @brief	オーディオ情報が存在するかどうかを確認する
	//!
	//!	@param[in]	void
	//!	@return		bool	(
	//!					true	: 存在する
	//!					false	: 存在しない)
	//! @note True返しただけじゃ対応できるとは限らんので注意！
	//--------------------------------------------------------------------------
	public virtual bool hasAudio {
		[return: MarshalAsAttribute(UnmanagedType.U1)] 
		get {
			return _hasAudio;
		}
		[param: MarshalAsAttribute(UnmanagedType.U1)]
		set {
			_hasAudio = value;
		}
	}
	//--------------------------------------------------------------------------
	//! @brief	ビジュアル情報が存在するかどうかを確認する
	//!
	//!	@param[in]	void
	//!	@return		bool	(
	//!					true	: 存在する
	//!					false	: 存在しない)
	//! @note True返しただけじゃ対応できるとは限らんので注意！
	//--------------------------------------------------------------------------
	public virtual bool hasVisual {
		[return: MarshalAsAttribute(UnmanagedType.U1)] 
		get {
			return _hasVisual;
		}
		[param: MarshalAsAttribute(UnmanagedType.U1)]
		set {
			_hasVisual = value;
		}
	}

	//! ムービーコンテンツであるかどうか true if(MovieSource)
	public virtual bool isMovieSource{
		[return: MarshalAsAttribute(UnmanagedType.U1)] 
		get {
			return _isMovie;
		}
		[param: MarshalAsAttribute(UnmanagedType.U1)]
		set {
			_isMovie = value;
		}
	}

	//! テキストコンテンツであるかどうか true if(TextSource)
	public	virtual bool isTextSource{
		[return: MarshalAsAttribute(UnmanagedType.U1)] 
		get {
			return _isTextSource;
		}
		[param: MarshalAsAttribute(UnmanagedType.U1)]
		set {
			_isTextSource = value;
		}
	}

	//! 他のViewModeを持つかどうか
	public	virtual bool hasAnotherViewMode{
		[return: MarshalAsAttribute(UnmanagedType.U1)] 
		get {
			return _hasAnotherViewMode;
		}
		[param: MarshalAsAttribute(UnmanagedType.U1)]
		set {
			_hasAnotherViewMode = value;
		}
	}

	//! レンダリングします
	public	virtual void Draw(CycleTarget output,DrawSchedule info){
		bool second=true;
		// Nothing is drawn until an instance resource exists.
		if(ResourceState.None != InstanceResourceState){
			OnDraw(output.GetTargetTexture(), info);
			output.Cycle();

			foreach(EffectElement effect  in PrivateEffectList){
				// An effect returning true has written into the target, so Cycle lets the next
				// effect read that output; on false the buffers stay as they are.
				if(second == effect.Draw(output.GetRefTexture(),output.GetTargetTexture(), info)){
					output.Cycle();
				}
			}
		}
	}
	[return: MarshalAsAttribute(UnmanagedType.U1)] 
	public override bool isReadyToDraw(DrawSchedule schd){
		return isResourceReady(schd);
	}
	//! 再生可能かどうかを返します。必要であればオーバーライドして下さい。
	[return: MarshalAsAttribute(UnmanagedType.U1)] 
	public override bool isResourceReady(DrawSchedule schd){
		// During play time the element is ready only when its resource is Created and every effect
		// is ready. Outside play time it is not ready only on a start trigger while creation is
		// still in progress.
		if(isPlayTime(schd)){
			if(ResourceState.Created != InstanceResourceState){
				return false;
			}
			foreach(EffectElement effect  in PrivateEffectList){
				if(!effect.isResourceReady(schd)){
					return false;
				}
			}
			return true;
		}
		else {
			if(schd.isStartTrigger){
				if( ResourceState.Creating == InstanceResourceState){
					return false;
				}
			}
		}
		return true;
	}

	public virtual AudioPacket renderAudio(DrawSchedule info){
		return onRenderAudio(info);
	}

	public override void ControlInstanceResource(DrawSchedule schd, AudioSetting setting) {

		// In non-strict mode resources are pre-created up to 5 s before the in point, i.e. when
		// timeToInPoint is in [-5e9, 0). For example, -3e9 creates them and -6e9 does not.
		// Pre-creation is skipped on a flush seek or while paused. In strict mode the range is
		// empty, so only play time creates resources.
		int breath = schd.isStrictMode ? 0 : 5;
		//: -- リソース生成・破棄タイミング
		if(	isPlayTime(schd)
		   || (!schd.isParentPlayTime && 0 <= breath*1000000000L + schd.timeToInPoint && schd.timeToInPoint < 0 && !( schd.isSeeked && SeekMode.FLUSH == schd.seekMode) && schd.state != PlayState.PAUSE)
		   ){
			if(	ResourceState.None == InstanceResourceState){
				OnCreateInstanceResource(schd,setting);
			}
		}
		else {
			// Both a finished and an in-progress creation are cleared once the element leaves its
			// window.
			if(	ResourceState.Creating == InstanceResourceState
			   || ResourceState.Created == InstanceResourceState
			   ){
				OnClearInstanceResource();
			}
		}
		// Every effect makes its own create/clear decision from the same schedule, on every call.
		foreach(EffectElement effect in PrivateEffectList){
			effect.ControlInstanceResource(schd,setting);
		}
	}
	public override void ClearInstanceResource(){
		OnClearInstanceResource();
		foreach(EffectElement effect in PrivateEffectList){
			effect.ClearInstanceResource();
		}
	}

	public virtual int Width { get; set; }
	public virtual int Height { get; set; }

	public virtual bool isSquarePixel {
		[return: MarshalAsAttribute(UnmanagedType.U1)] 
		get {
			// pixelWidth and pixelHeight forward to Width and Height unless overridden, in which
			// case this is true.
			return (pixelWidth == Width && pixelHeight == Height)?true:false;
		}
	}
	public virtual int pixelWidth { get { return Width; } set { Width = value; } }
	public virtual int pixelHeight { get { return Height; } set { Height = value; } }

	public virtual Int64 StartTime {
		get {
			return privateStartTime;
		}
		set {
			privateStartTime = value;
		}
	}

	public virtual Int64 EndTime {
		get {
			// EndTime is the start of the last frame: StartTime + Duration − OneFrameTime. For
			// example, start 0, duration 1e9 and frame 40e6 give 960e6.
			Int64 tmp = privateStartTime - OneFrameTime;
			return Duration + tmp;
		}
		set {
			Int64 d ;
			Int64 t	= privateStartTime;
			d = value - t;
			// Duration becomes one frame plus the absolute distance from StartTime, so an end
			// value before the start still yields a positive duration.
			Duration = OneFrameTime + (d<0 ? t-value: d);
		}
	}

	public virtual double srcSpeed {get;set;}

	/// InPointとOutPointは再生速度変更されたものを使用しています。
	/// 再生速度変更を考慮する前のものは、privateInPoint、privateOutPointに格納されています。
	public virtual Int64 InPoint {
		get {
			// At speed 1.0, or at speed zero or below, the stored value is returned unscaled.
			if( srcSpeed != 1.0 && srcSpeed>0){
				return (Int64)(((double)privateInPoint) / srcSpeed);
			}
			return privateInPoint;
		}
	}
	public virtual Int64 OutPoint {
		get {
			if( srcSpeed != 1.0 && srcSpeed>0){
				return (Int64)(((double)privateOutPoint) / srcSpeed);
			}
			return privateOutPoint;
		}
	}
	public virtual Int64 ActualDuration {
		get {
			// OutPoint − InPoint + 1, counting both end points.
			Int64 tmp = 1 - InPoint;
			return OutPoint + tmp;
		}
	}

	/// InPointとOutPointは再生速度変更されたものを使用しています。
	/// 再生速度変更を考慮する前のものは、privateInPoint、privateOutPointに格納されています。
	public virtual void setInOutPoint(Int64 inPoint, Int64 outPoint) {

		// Bounded sources clamp the out point to EndTime and keep their start and duration.
		// Unbounded sources instead take StartTime, EndTime and Duration from the new in/out
		// points.
		if(IsBounded){
			privateInPoint = (Int64)(srcSpeed * inPoint);
			if(outPoint > EndTime){
				outPoint = EndTime;
			}
			privateOutPoint = (Int64)(srcSpeed * outPoint);

			// The out point is kept at least half a frame after the in point; for example, with a
			// 40e6 frame and in = out = 1e9, out becomes 1.02e9.
			if(privateOutPoint < OneFrameTime/2 + privateInPoint){
				privateOutPoint = OneFrameTime/2 + privateInPoint;
			}
		}
		else {
			privateInPoint = (Int64)(srcSpeed * inPoint);
			privateOutPoint = (Int64)(srcSpeed * outPoint);

			if(privateOutPoint < OneFrameTime/2 + privateInPoint){
				privateOutPoint = OneFrameTime/2 + privateInPoint;
			}
			
			// Start and end come from the speed-adjusted points, and Duration ends up as one frame
			// plus their span.
			StartTime = InPoint;
			EndTime = OutPoint;

			Int64 d = EndTime - StartTime;
			Duration = OneFrameTime + d;
			
		}
	}
	public virtual void setInPoint(Int64 inPoint) {
		// The value is clamped in speed-adjusted units, between StartTime and half a frame before
		// OutPoint, before being scaled by srcSpeed.
		if(inPoint<StartTime){
			inPoint = StartTime;
		}
		if(inPoint>OutPoint-OneFrameTime/2){
			inPoint = OutPoint-OneFrameTime/2;
		}
		privateInPoint = (Int64)(srcSpeed * inPoint);
	}
	public virtual void setOutPoint(Int64 outPoint) {
		if(outPoint>EndTime){
			outPoint = EndTime;
		}
		// The out point is kept at least half a frame after InPoint and is capped at EndTime.
		if(InPoint+OneFrameTime/2>outPoint){
			outPoint = InPoint+OneFrameTime/2;
		}
		privateOutPoint = (Int64)(srcSpeed * outPoint);

	}
	[return: MarshalAsAttribute(UnmanagedType.U1)] 
	public virtual bool hasSameNameEffect(EffectElement effect)
	{
		bool rv=false;
		try {
			enter();
			// Effects are matched by Info.Name while the tree lock is held.
			foreach(EffectElement ee in EffectList){
				if(0 == ee.Info.Name.CompareTo(effect.Info.Name)){
					rv = true;
					break;
				}
			}
		}
		finally {
			exit();
		}
		return rv;
	}

	public virtual Int64 Duration {
		get {
			return  privateDuration;
		}
		set {
			privateDuration = value;
			// The frame count truncates: 1e9 with a 40e6 frame gives 25. A zero frame time gives 0
			// frames.
			privateFrameCount = ((0 != OneFrameTime) ? value / OneFrameTime : 0 );
		}
	}
	public virtual Int64 FrameCount {
		get {
			return privateFrameCount;
		}
		set {
			privateFrameCount = value;
			// Setting FrameCount overwrites Duration with count × frame time.
			privateDuration = OneFrameTime * value;
		}
	}
	public virtual double FrameRate {
		get {
			return privateFrameRate;
		}
		set {
			privateFrameRate = value;
			// 25 fps gives 40,000,000 ns per frame, and 0 gives 0. FrameCount is not recomputed
			// here.
			privateOneFrameTime = value == 0.0 ? 0: (Int64)((1.0 / value * 1e+9));
		}
	}
	public virtual Int64 OneFrameTime {
		get {
			return privateOneFrameTime;
		}
		set {
			privateOneFrameTime = value ;
			privateFrameRate = value == 0 ? 0 : 1e+09 / value;
		}
	}

	//--------------------------------------------------------------------------
	//! @brief	レンダリング時刻が再生期間内にあるかを確認する
	//!
	//!	@param[in]	info	レンダリング情報
	//!	@return		bool	(
	//!					true	: 再生期間内
	//!					false	: 再生期間外)
	//--------------------------------------------------------------------------
	[return: MarshalAsAttribute(UnmanagedType.U1)] 
	public virtual bool isPlayTime(DrawSchedule schd) {
		// A root element is always in play time. Others need renderTime within [InPoint, OutPoint]
		// inclusive and a parent that is in play time.
		if(!schd.isRootElement){
			if(OutPoint < schd.renderTime || schd.renderTime < InPoint){
				return false;
			}
			if(!schd.isParentPlayTime){
				return false;
			}
		}
		return true;
	}
	//--------------------------------------------------------------------------
	//! @brief	フレーム数から時間に変換します。	
	//!
	//!	@param[in]	frame		フレーム数
	//!	@return		time		時刻
	//--------------------------------------------------------------------------
	public Int64 Frame2Time(Int64 frame) {
		return OneFrameTime * frame;
	}
	//--------------------------------------------------------------------------
	//! @brief	time からframeに変換する	
	//!
	//!	@param[in]	Int64 time
	//!	@return		フレーム数
	//--------------------------------------------------------------------------
	public Int64 Time2Frame(Int64 time) {
		return (0 != OneFrameTime) ? time / OneFrameTime : 0;
	}

	public Int64 fixTime(Int64 time) {
		// Rounds down to a frame boundary; for example, frame 40e6 and time 95e6 give 80e6.
		// Negative times are truncated toward zero.
		Int64 frame_no = (0 != OneFrameTime) ? time / OneFrameTime : 0;
		return OneFrameTime * frame_no;
	}

	public static List<EffectElement> loadEffectList(XmlReader reader){
		// Expects the reader on the EffectList start tag and normally leaves it on the matching
		// end tag.
		Debug.Assert("EffectList"==reader.Name && XmlNodeType.Element==reader.NodeType);
		List<EffectElement> rv = new List<EffectElement>();
		if(!reader.IsEmptyElement){
			int start_depth = reader.Depth;
			if(reader.Read())
			{
				do
				{
					if (reader.NodeType == XmlNodeType.Element)
					{
						string char_code = reader.GetAttribute("CharCode");
						List<IParam> paramList=null;
						Dictionary<string,string> optionalData = null;

						int depth = reader.Depth;
						string node_name = reader.Name;
						// The child's own children are scanned for ParamList and Optional;
						// comparing depth keeps a nested end tag of the same name from ending the
						// scan early.
						if(!reader.IsEmptyElement && reader.Read()){
							do
							{
								if (reader.NodeType == XmlNodeType.Element)
								{
									if(reader.Name == "ParamList" ){
										paramList = Element.loadParameterList(reader);
									}
									else if(reader.Name == "Optional"){
										optionalData = Element.loadOptionalData(reader);
									}
								}
								else if (reader.NodeType == XmlNodeType.EndElement && reader.Name == node_name)
								{
									if(reader.Depth == depth){
										break;
									}
								}
							}
							while(reader.Depth > depth && reader.Read());
						}
						// Entries without a CharCode, or ones Engine.CreateEffectElement returns
						// null for, are skipped.
						if(null!= char_code){
							EffectElement effect = Engine.CreateEffectElement(char_code);
							if(null!=effect){
								if(null!=paramList){
									effect.setParameter(paramList);
								}
								if(null!=optionalData){
									effect.setOptionalData(optionalData);
								}
								rv.Add(effect);
							}
						}
					}
					else if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "EffectList")
					{
						if(reader.Depth == start_depth){
							break;
						}
					}
				} while(reader.Depth > start_depth && reader.Read());
			}
		}
		return rv;
	}

	public virtual void setEffect(List<EffectElement> input_effects){
		PrivateEffectList.Clear();
		foreach(EffectElement effect in input_effects){
			// Going through AddEffect sets each new effect's SourceElement to this element.
			AddEffect(effect);
		}
	}
	static public TransformParam loadLayerTransform(XmlReader reader)
	{
		Debug.Assert("LayerTransform"==reader.Name && XmlNodeType.Element==reader.NodeType);
		TransformParam param = new TransformParam();
		if(!reader.IsEmptyElement){
			{
				string str_baseline_width = reader.GetAttribute("BaselineWidth");
				if(null != str_baseline_width){
					// Parsed with Double.Parse in the current culture, which throws on text it
					// cannot parse.
					param.baselineWidth = Double.Parse(str_baseline_width);
				}
				string str_baseline_height = reader.GetAttribute("BaselineHeight");
				if(null != str_baseline_height){
					param.baselineHeight = Double.Parse(str_baseline_height);
				}
			}

			int depth = reader.Depth;
			if(reader.Read())
			{
				do
				{
					if (reader.NodeType == XmlNodeType.Element)
					{
						if(reader.Name == "ParamDouble" ){
							IParam p = ParamFactory.LoadParam(reader);
							if(null!=p){
								// Rotate, Scale, Translate and AnchorPoint match by CharCode or
								// Name, but the flips match by CharCode only.
								if(p.CharCode == "Rotate" || p.Name == "Rotate" ){
									param.rotate.setValue(p);
								}
								else if(p.CharCode == "Scale" || p.Name == "Scale" ){
									param.scale.setValue(p);
								}
							}
						}
						else if(reader.Name == "ParamVector2" ){
							IParam p = ParamFactory.LoadParam(reader);
							if(null!=p){
								if(p.CharCode == "Translate" || p.Name == "Translate" ){
									param.translate.setValue(p);
								}
								else if(p.CharCode == "AnchorPoint" || p.Name == "AnchorPoint" ){
									param.anchorPoint.setValue(p);
								}
							}
						}
						else if(reader.Name == "ParamCheckBox" ){
							IParam p = ParamFactory.LoadParam(reader);
							if(null!=p){
								if(p.CharCode== TransformParam.CharCodeVerticalFlip){
									param.verticalFlip.setValue(p);
								}
								else if(p.CharCode==TransformParam.CharCodeHorizontalFlip){
									param.horizontalFlip.setValue(p);
								}
							}
						}
					}
					else if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "LayerTransform" )
					{
						if(reader.Depth == depth){
							break;
						}
					}
				} while(reader.Depth > depth && reader.Read());
			}
		}
		return param;
	}

	public virtual void setTransform(TransformParam transform){
		// Marks the transform as set, so it is saved and rescaled by updateLayerTransform.
		isInitLayerTransform = true;
		this.transform = transform;
	}
	public virtual void initLayerTransform(double baseline_width, double baseline_height, string designated_param)
	{
		transform.baselineWidth = baseline_width;
		transform.baselineHeight = baseline_height;

		// A zero-sized source only stores the baselines and stays uninitialised.
		if ( 0 == this.Width || 0 == this.Height )
		{
			return;
		}

		isInitLayerTransform = true;

		//--	 設定できるパラメータにデフォルト値を入れる
		double scale = transform.baselineHeight / Height;	// 縦横比が維持され、BaselineWidthに収まるように初期拡縮度を決定。
		if (Width * scale > transform.baselineWidth)
		{
			scale = transform.baselineWidth / Width;
		}

		//-			どのパラメータを設定するか。
		bool setScale = false;
		bool setTranslate = false;
		bool setRotate = false;

		if ( designated_param != null)
		{
			if (0 == designated_param.CompareTo(TransformParam.CharCodeScale)) {
				setScale = true;
			}
			else if (0 == designated_param.CompareTo(TransformParam.CharCodeTranslate)) {
				setTranslate = true;
			}
			else if (0 == designated_param.CompareTo(TransformParam.CharCodeRotate)) {
				setRotate = true;
			}
		}

		//-			指定がなければすべて設定する
		if (!setScale && !setTranslate && !setRotate)
		{
			setRotate = true;
			setTranslate = true;
			setScale = true;
		}

		transform.anchorPoint.ValueNotAnimated = new Vector2((float)(Width * 0.5), (float)(Height * 0.5));
		if (setScale)
		{
			transform.scale.ValueNotAnimated = scale;
		}
		if (setTranslate)
		{
			// With the anchor at the source centre, this reduces to the baseline centre; for
			// example, 960,540 for 1920×1080.
			Double xPos = transform.baselineWidth * 0.5 - (Width * 0.5) + transform.anchorPoint.ValueNotAnimated.x;
			Double yPos = transform.baselineHeight * 0.5 - (Height * 0.5) + transform.anchorPoint.ValueNotAnimated.y;
			transform.translate.ValueNotAnimated = new Vector2((float)xPos, (float)yPos);
		}
		if (setRotate)
		{
			transform.rotate.ValueNotAnimated = 0.0;
		}
		transform.verticalFlip.ValueNotAnimated = false;
		transform.horizontalFlip.ValueNotAnimated = false;
	}
	public void initLayerTransform(double baseline_width, double baseline_height){
		initLayerTransform(baseline_width,baseline_height,null);
	}

	public virtual void updateLayerTransform(double baseline_width,double baseline_height)
	{
		if(isInitLayerTransform==true){
			TransformParam param = transform;

			// s is the new baseline height over the old one. Scale, translation and keyframes are
			// multiplied by s, then translate keyframes are shifted in x to recentre. For example,
			// going from 1920×1080 to 960×720 gives s = 2/3, and the shift is (960 − 1280) / 2 =
			// −160.
			double s = baseline_height / param.baselineHeight;

			transform.scale.ValueNotAnimated = param.scale.ValueNotAnimated * s;
			transform.translate.ValueNotAnimated.x = (float)(transform.translate.ValueNotAnimated.x * s);
			transform.translate.ValueNotAnimated.y = (float)(transform.translate.ValueNotAnimated.y * s);

			Vector2 offset = transform.translate.ValueNotAnimated;
			offset.x = (float)((float)((baseline_width - transform.baselineWidth * s) * 0.5) + offset.x);

			transform.scale.MultiplyKeyframeValue(s);
			transform.translate.MultiplyKeyframeValue(new Vector2((float)s, (float)s) );
			transform.translate.ShiftKeyframeValue(new Vector2((float)(((baseline_width - transform.baselineWidth * s) * 0.5) ),0.0f ));
		}
		else{
			initLayerTransform(baseline_width,baseline_height);
		}

		// The baseline is stored last, so the ratio above used the previous baseline.
		TransformParam pt = transform;
		pt.baselineWidth = baseline_width;
		pt.baselineHeight = baseline_height;
	}

	public void writeSubElementList(ProjectWriter writer){
		// No SubElementList node is written when the list is empty.
		if(SubElementList.Count>0){
			writer.beginNode(SubElementListName);
			foreach(SubElement subElement in SubElementList){
				subElement.save(writer);
			}
			writer.endNode();	// SubElementList
		}
	}

	public static List<SubElement> loadSubElementList(XmlReader reader){
		Debug.Assert(SubElementListName==reader.Name && XmlNodeType.Element==reader.NodeType);
		List<SubElement> rv = new List<SubElement>();
		if(!reader.IsEmptyElement){
			// The loop stops at the SubElementList end tag found at the starting depth.
			int start_depth = reader.Depth;
			if(reader.Read())
			{
				do
				{
					if (reader.NodeType == XmlNodeType.Element)
					{
						SubElement item = null;
						if(null!=item){
							rv.Add(item);
						}
					}
					else if (reader.NodeType == XmlNodeType.EndElement && reader.Name == SubElementListName)
					{
						if(reader.Depth == start_depth){
							break;
						}
					}
				} while(reader.Depth > start_depth && reader.Read());
			}
		}
		return rv;
	}
	/// <summary>
	/// Only existing entries with the same Info.Name and the same runtime type are replaced. Inputs
	/// with no counterpart are ignored, and if several inputs match one entry, the last one wins.
	/// </summary>
	public virtual void setSubElement(List<SubElement> input_subElements) {
		if(null != input_subElements){
			for (int i = 0; i < SubElementList.Count; ++i)
			{
				SubElement own = SubElementList[i];
				foreach(SubElement input in input_subElements){
					if(0 == own.Info.Name.CompareTo(input.Info.Name) && own.GetType().Equals(input.GetType())){
						SubElementList[i] = input;
					}
				}
			}
		}
	}

	public MixElement Parent {
		internal set {
			_parent = value;
		}
		get {
			return _parent;
		}
	}

	/// <summary>
	/// Climbs the Parent chain to the topmost element; an element with no Parent is its own lock
	/// element.
	/// </summary>
	private SourceElement LockElement {
		get {
			SourceElement element = this;
			MixElement mix = Parent;
			while(null != mix){
				element = mix;
				mix = element.Parent;
			}
			return element;
		}
	}

	//---------------------------------------------------------------------------
	// サスペンドポイントのリストインおよびリストアウトタイム
	//---------------------------------------------------------------------------
	public virtual bool IsBounded { 
		[return: MarshalAsAttribute(UnmanagedType.U1)] 
		get {
			return isMovieSource;
		}
	}
	/// <summary>
	/// 10 seconds, in nanoseconds.
	/// </summary>
	static public Int64 UnBoundedDefaultDuration { get { return (Int64)(10*1000.0*1000.0*1000.0); }}

	/// <summary>
	/// Both branches run clean() and then pass the same flag to base.Dispose, so the lists are
	/// dropped on the finalizer path too.
	/// </summary>
	protected override void Dispose([MarshalAsAttribute(UnmanagedType.U1)] bool disposing)
	{
		if(disposing){
			try {
				clean();
			}
			finally {
				base.Dispose(true);
			}
		}
		else {
			try {
				clean();
			}
			finally {
				base.Dispose(false);
			}
		}
	}

	private void clean()
	{
		{
			var d = PrivateEffectList as IDisposable;	
			if(null != d) d.Dispose();
			// Afterwards EffectList returns null.
			PrivateEffectList = null;
		}
		{
			var d = SubElementList as IDisposable;	
			if(null != d) d.Dispose();
			SubElementList = null;
		}
	}

	public SourceElement()
	{
		// If any allocation below throws, the flag stays false and the finally block disposes the
		// base.
		bool bCompleted = false;
		try {
			PrivateEffectList = new List<EffectElement>();
			SubElementList = new List<SubElement>();
			lockObject = new object();
			transform = new TransformParam ();

			// A speed of 1.0 stores in/out points unscaled.
			srcSpeed=1.0;

			bCompleted = true;
		}
		finally {
			if(!bCompleted){
				base.Dispose(true);
			}
		}
	}

}

}
