/*
 * Groups six editable transform parameters (anchor point, scale, translation, rotation and two
 * flips) together with a baseline size. The constructor gives them defaults centred on a 640×480
 * baseline. deepCopy, setValue and HasSameValue each work across the six parameters so callers can
 * duplicate, assign or compare a transform. Only deepCopy carries the baseline size along.
 */
using System;
using System.Runtime.InteropServices;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace AudioPlayback
{
	public class TransformParam : IDeepCopyable
	{
		public static readonly String TextTransform = MessageTable.get( "textParamTransformTitle2" );
		public static readonly String TextTransformButton = MessageTable.get( "textTransform" );
		
		public static readonly String TextScale = MessageTable.get( "textParamTransformScale" );
		public static readonly String TextTranslate = MessageTable.get( "textParamTransformTranslate2" );
		public static readonly String TextRotate = MessageTable.get( "textParamTransformRotate" );
		public static readonly String TextVerticalFlip = MessageTable.get( "textParamTransformVerticalFlip" );
		public static readonly String TextHorizontalFlip = MessageTable.get( "textParamTransformHorizontalFlip" );
		public static readonly String TextAnchorPoint = MessageTable.get("textParamTransformAnchorPoint2");
		public static readonly String CharCodeScale = "Scale";
		public static readonly String CharCodeTranslate = "Translate";
		public static readonly String CharCodeRotate = "Rotate";
		public static readonly String CharCodeVerticalFlip = "VerticalFlip";
		public static readonly String CharCodeHorizontalFlip = "HorizontalFlip";
		
		/// <summary>
		/// Anchor point and translation default to (320, 240), half of the 640×480 baseline.
		/// </summary>
		public ParamVector2 anchorPoint;
		public ParamDouble scale;
		public ParamVector2 translate;
		public ParamDouble rotate;
		public ParamCheckBox verticalFlip;
		public ParamCheckBox horizontalFlip;
		
		/// <summary>
		/// The baseline defaults to 640×480. deepCopy copies it, but setValue and HasSameValue
		/// ignore it.
		/// </summary>
		public double baselineWidth;
		public double baselineHeight;
		
		public TransformParam()
		{
			{
				anchorPoint = new ParamVector2( TextAnchorPoint, "AnchorPoint", 320.0f, 240.0f );
				anchorPoint.GroupName = TextTransform;
				anchorPoint.AnimationIsEnable = true;
				anchorPoint.IsExpanded = false;
			}
			
			{
				// Passed Double.MaxValue, 0.0 and 1.0. Rotate follows the same pattern with
				// Double.MinValue and 0.0, which reads as upper bound, lower bound and starting
				// value.
				scale = new ParamDouble( TextScale, CharCodeScale, Double.MaxValue, 0.0, 1.0 );
				scale.GroupName = TextTransform;
				scale.AnimationIsEnable = true;
				scale.uiType = ParamDouble.UIType.InputNumber;
				scale.IsExpanded = false;
			}

			{
				translate = new ParamVector2( TextTranslate, CharCodeTranslate, 320.0f, 240.0f );
				translate.GroupName = TextTransform;
				translate.AnimationIsEnable = true;
				translate.IsExpanded = false;
			}

			{
				rotate = new ParamDouble( TextRotate, CharCodeRotate, Double.MaxValue, Double.MinValue, 0.0 );
				rotate.GroupName = TextTransform;
				rotate.AnimationIsEnable = true;
				rotate.uiType = ParamDouble.UIType.InputNumber;
				rotate.IsExpanded = false;
			}

			{
				// Unlike the other four, neither flip check box is given a GroupName or
				// AnimationIsEnable here.
				verticalFlip = new ParamCheckBox( TextVerticalFlip, CharCodeVerticalFlip, false, "" );
				verticalFlip.IsExpanded = false;
			}
			
			{
				horizontalFlip = new ParamCheckBox( TextHorizontalFlip, CharCodeHorizontalFlip, false, "" );
				horizontalFlip.IsExpanded = false;
			}
			
			baselineWidth = 640.0;
			baselineHeight = 480.0;
		}
		
		public virtual object deepCopy()
		{
			// The constructor first sets defaults. Each parameter is then replaced with a deep
			// copy, so the new object shares no parameter instances with this one.
			TransformParam val = new TransformParam();
			val.anchorPoint = (ParamVector2)anchorPoint.deepCopy();
			val.scale = (ParamDouble)scale.deepCopy();
			val.translate = (ParamVector2)translate.deepCopy();
			val.rotate = (ParamDouble)rotate.deepCopy();
			val.verticalFlip = (ParamCheckBox)verticalFlip.deepCopy();
			val.horizontalFlip = (ParamCheckBox)horizontalFlip.deepCopy();
			val.baselineHeight = this.baselineHeight;
			val.baselineWidth = this.baselineWidth;
			return val;
		}

		/// <summary>
		/// Copies the values of the six parameters into the existing objects. baselineWidth and
		/// baselineHeight keep their current values.
		/// </summary>
		public virtual void setValue( TransformParam val )
		{
			this.anchorPoint.setValue( val.anchorPoint );
			this.scale.setValue( val.scale );
			this.translate.setValue( val.translate );
			this.rotate.setValue( val.rotate );
			this.verticalFlip.setValue( val.verticalFlip );
			this.horizontalFlip.setValue( val.horizontalFlip );
		}

		/// <summary>
		/// Compares the six parameters in order and returns false at the first difference. The
		/// baseline size is not compared.
		/// </summary>
		[return: MarshalAs(UnmanagedType.I1)]
		public bool HasSameValue( TransformParam target )
		{
			// アンカーポイント
			if( !this.anchorPoint.HasSameValue( target.anchorPoint ) ) return false;

			// スケール
			if( !this.scale.HasSameValue( target.scale ) ) return false;

			// 移動
			if( !this.translate.HasSameValue( target.translate ) ) return false;

			// 回転
			if( !this.rotate.HasSameValue( target.rotate ) ) return false;

			// YFlip
			if( !this.verticalFlip.HasSameValue( target.verticalFlip ) ) return false;
			
			// Ｘ方向フリップ
			if( !this.horizontalFlip.HasSameValue( target.horizontalFlip ) ) return false;

			return true;
		}
	}
}
