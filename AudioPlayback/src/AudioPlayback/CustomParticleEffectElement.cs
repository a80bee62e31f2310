/*
 * Abstract particle effect element that adds two check-box parameters, an effect-pen switch and a
 * mask inversion, to ParamList before running the base initialization.
 */
using System.Windows;
using System.Windows.Media.Effects;

namespace AudioPlayback
{
	public abstract class CustomParticleEffectElement : ParticleEffectElement
	{
		public static readonly string SwitchCheckBoxName = MessageTable.get("textEffectPen");
		public static readonly string SwitchCheckBoxCharCode = "EffectPenSwitch";
		public static readonly string MaskCheckBoxName = MessageTable.get("textEffectPenMaskInv");
		public static readonly string MaskCheckBoxCharCode = "InvertMask";
		public static readonly string MaskName = MessageTable.get("textEffectPenMask");

		public static readonly string EffectPenName = "textEffectPen";
		public static readonly string BlindPenCharCode = "DravoNia.Blind";
		public static readonly string ClippingPenCharCode = "DravoNia.Clipping";

		protected ParamCheckBox paramEffectPenSwitch;
		protected ParamCheckBox paramInvertMask;

		protected bool isPenEffect;

		/// <summary>
		/// Reads the switch's non-animated value, so it throws NullReferenceException if initialize
		/// has not run yet.
		/// </summary>
		public bool isEffectPenMode
		{
			get
			{
				return paramEffectPenSwitch.ValueNotAnimated;
			}
		}

		public bool isAlwaysEffectPenMode
		{
			get
			{
				return isPenEffect;
			}
		}

		protected virtual void initialize()
		{
			// Adds the switch and then the mask inversion, both grouped under EffectPenName and
			// defaulting to false, before base.initialize(true).
			paramEffectPenSwitch = new ParamCheckBox(SwitchCheckBoxName, SwitchCheckBoxCharCode, false, EffectPenName);
			ParamList.Add(paramEffectPenSwitch);
			// isAlwaysEffectPenMode returns this flag, so it stays false unless a subclass sets it
			// after calling this method.
			isPenEffect = false;
			paramInvertMask = new ParamCheckBox(MaskCheckBoxName, "InvertMask", false, EffectPenName);
			ParamList.Add(paramInvertMask);
			base.initialize(true);
		}
	}
}
