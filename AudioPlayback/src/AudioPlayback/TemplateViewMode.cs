/*
 * Wraps a template view mode with a reset, a cycling step and a parse from the enum name. Being a
 * struct, it is copied on assignment, so calling next on a copy leaves the original unchanged.
 */
using System;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;

namespace AudioPlayback
{
	public struct TemplateViewMode
	{
		public void reset()
		{
			this.mode = TemplateViewModeList.Default;
		}

		/// <summary>
		/// Cycles Default, FlipHorizontal, FlipVertical, then back to Default; any other value also
		/// becomes Default.
		/// </summary>
		public void next()
		{
			switch (this.mode)
			{
				case TemplateViewModeList.Default:
					this.mode = TemplateViewModeList.FlipHorizontal;
					break;
				case TemplateViewModeList.FlipHorizontal:
					this.mode = TemplateViewModeList.FlipVertical;
					break;
				case TemplateViewModeList.FlipVertical:
					this.mode = TemplateViewModeList.Default;
					break;
				default:
					this.mode = TemplateViewModeList.Default;
					break;
			}
		}

		// メンバ
		// 陰的プロパティ
		public TemplateViewModeList mode { get; set; }
		/// <summary>
		/// Matches the exact, case-sensitive enum name; anything else, including null, gives
		/// Default.
		/// </summary>
		static public TemplateViewModeList convListStringToViewMode(String str)
		{
			TemplateViewModeList ret;
			if (str == TemplateViewModeList.Default.ToString()) ret = TemplateViewModeList.Default;
			else if (str == TemplateViewModeList.FlipHorizontal.ToString()) ret = TemplateViewModeList.FlipHorizontal;
			else if (str == TemplateViewModeList.FlipVertical.ToString()) ret = TemplateViewModeList.FlipVertical;
			else ret = TemplateViewModeList.Default;
			return ret;
		}
	}
}
