/*
 * Holds the string identifiers for transition kinds, grouped as overlap and blur, move, move with
 * alpha, zoom, white and glow, and wipe. Each *Alpha move differs from its plain counterpart only
 * by the "_alpha" suffix.
 */
namespace AudioPlayback
{
	public static class TransitionCharCodes {
		/// <summary>
		/// These are static readonly fields rather than const, so the values are read at run time
		/// instead of being inlined into referencing assemblies.
		/// </summary>
		public static readonly string Overlap = "normal_overlap";
		public static readonly string Blur   = "blur_overlap";
		public static readonly string XBlur  = "xblur_overlap";
		public static readonly string YBlur  = "yblur_overlap";

		public static readonly string MoveLeft  = "move_left";
		public static readonly string MoveRight = "move_right";
		public static readonly string MoveTop   = "move_top";
		public static readonly string MoveBottom= "move_bottom";

		public static readonly string MoveLeftAlpha  = "move_left_alpha";
		public static readonly string MoveRightAlpha = "move_right_alpha";
		public static readonly string MoveTopAlpha   = "move_top_alpha";
		public static readonly string MoveBottomAlpha= "move_bottom_alpha";

		public static readonly string ZoomIn  = "zoom_in";
		public static readonly string ZoomOut = "zoom_out";
		public static readonly string ZoomInSmall  = "zoom_in_small";
		public static readonly string ZoomOutSmall = "zoom_out_small";

		public static readonly string White = "white";
		public static readonly string Glow = "glow";

		public static readonly string WipeLeft = "wipe_left";
		public static readonly string WipeRight = "wipe_right";
		public static readonly string WipeTop = "wipe_top";
		public static readonly string WipeBottom = "wipe_bottom";
	}
}
