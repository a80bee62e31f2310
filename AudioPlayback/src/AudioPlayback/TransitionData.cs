/*
 * Builds two static lists of transitions, one for in transitions and one for out transitions. Each
 * entry pairs a display name from the message table, a character code and a factory. The static
 * constructor registers the entries in order. Init puts one entry for a factory in both lists,
 * while InitIn and InitOut add to one list, so the same code can map to different factories in
 * each list. Reading Transition calls the factory on each access.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using System.Diagnostics;

namespace AudioPlayback
{
    /// <summary>
    /// トランジションの表示名・文字コード・生成処理を保持する.
    /// </summary>
    public partial class TransitionData
    {
        private readonly string _name;

        private readonly string _charCode;

         /// <summary>
         /// Factory called by Transition. If it is null, Transition returns null.
         /// </summary>
         private readonly Func<ITransition> _transition;

		/// <summary>
		/// Filled by the static constructor, in registration order.
		/// </summary>
		static List<TransitionData> inTransitionData = new List<TransitionData>();
		static List<TransitionData> outTransitionData = new List<TransitionData>();
		static TransitionData()
		{
			// If creating a factory throws NormalError, the remaining registrations are skipped
			// and the lists keep only the entries added before it. Other exception types are not
			// caught here.
			try
			{
				// Overlap,Blur,White、互換性があるものは両設定に追加
				Init("textTransitionNameOverlap", TransitionCharCodes.Overlap, Module1.CreateOverlapTransition(0, 0f, 0f));
                Init("textTransitionNameBlur", TransitionCharCodes.Blur, Module1.CreateOverlapTransition(7, 10f, 10f));
                Init("textTransitionNameWhite", TransitionCharCodes.White, Module1.CreateWhiteTransition());

                // IN,move
                var dirLeftIn = Module1.CreateMoveTransition(MoveTransition.MoveDirection.Left, false);
                var dirRightIn = Module1.CreateMoveTransition(MoveTransition.MoveDirection.Right, false);
                var dirTopIn = Module1.CreateMoveTransition(MoveTransition.MoveDirection.Top, false);
                var dirBottomIn = Module1.CreateMoveTransition(MoveTransition.MoveDirection.Bottom, false);
                InitIn("textTransitionNameMoveLeftIn", TransitionCharCodes.MoveLeft, dirLeftIn);
                InitIn("textTransitionNameMoveRightIn", TransitionCharCodes.MoveRight, dirRightIn);
                InitIn("textTransitionNameMoveTopIn", TransitionCharCodes.MoveTop, dirTopIn);
                InitIn("textTransitionNameMoveBottomIn", TransitionCharCodes.MoveBottom, dirBottomIn);
                // OUT,move
                InitOut("textTransitionNameMoveLeftOut", TransitionCharCodes.MoveLeft, dirLeftIn);
                InitOut("textTransitionNameMoveRightOut", TransitionCharCodes.MoveRight, dirRightIn);
                InitOut("textTransitionNameMoveTopOut", TransitionCharCodes.MoveTop, dirTopIn);
                InitOut("textTransitionNameMoveBottomOut", TransitionCharCodes.MoveBottom, dirBottomIn);
                // IN,move,alpha
                var dirLeftInAlpha = Module1.CreateMoveTransition(MoveTransition.MoveDirection.Left, true);
                var dirRightInAlpha = Module1.CreateMoveTransition(MoveTransition.MoveDirection.Right, true);
                var dirTopInAlpha = Module1.CreateMoveTransition(MoveTransition.MoveDirection.Top, true);
                var dirBottomInAlpha = Module1.CreateMoveTransition(MoveTransition.MoveDirection.Bottom, true);
                InitIn("textTransitionNameMoveLeftIn", TransitionCharCodes.MoveLeftAlpha, dirLeftInAlpha);
                InitIn("textTransitionNameMoveRightIn", TransitionCharCodes.MoveRightAlpha, dirRightInAlpha);
                InitIn("textTransitionNameMoveTopIn", TransitionCharCodes.MoveTopAlpha, dirTopInAlpha);
                InitIn("textTransitionNameMoveBottomIn", TransitionCharCodes.MoveBottomAlpha, dirBottomInAlpha);
                // OUT,move,alpha
                InitOut("textTransitionNameMoveLeftOut", TransitionCharCodes.MoveLeftAlpha, dirLeftInAlpha);
                InitOut("textTransitionNameMoveRightOut", TransitionCharCodes.MoveRightAlpha, dirRightInAlpha);
                InitOut("textTransitionNameMoveTopOut", TransitionCharCodes.MoveTopAlpha, dirTopInAlpha);
                InitOut("textTransitionNameMoveBottomOut", TransitionCharCodes.MoveBottomAlpha, dirBottomInAlpha);
                // wipe
                var wipeLeft = Module1.CreateWipeTransition(WipeTransition.WipeDirection.Left);
                var wipeRight = Module1.CreateWipeTransition(WipeTransition.WipeDirection.Right);
                var wipeTop = Module1.CreateWipeTransition(WipeTransition.WipeDirection.Top);
                var wipeBottom = Module1.CreateWipeTransition(WipeTransition.WipeDirection.Bottom);
                InitIn("textTransitionWipeLeftIn", TransitionCharCodes.WipeLeft, wipeLeft);
                InitIn("textTransitionWipeRightIn", TransitionCharCodes.WipeRight, wipeRight);
                InitIn("textTransitionWipeTopIn", TransitionCharCodes.WipeTop, wipeTop);
                InitIn("textTransitionWipeBottomIn", TransitionCharCodes.WipeBottom, wipeBottom);
                InitOut("textTransitionWipeLeftOut", TransitionCharCodes.WipeLeft, wipeLeft);
                InitOut("textTransitionWipeRightOut", TransitionCharCodes.WipeRight, wipeRight);
                InitOut("textTransitionWipeTopOut", TransitionCharCodes.WipeTop, wipeTop);
                InitOut("textTransitionWipeBottomOut", TransitionCharCodes.WipeBottom, wipeBottom);
                // Zoom
                var zoomIn = Module1.CreateZoomTransition(0.7f);
                var zoomOut = Module1.CreateZoomTransition(1.4f);
                var zoomReversIn = Module1.CreateZoomTransition(1.5f);
                InitIn("textTransitionNameZoomIn", TransitionCharCodes.ZoomIn, zoomIn);
                InitIn("textTransitionNameZoomOut", TransitionCharCodes.ZoomOut, zoomOut);
                InitOut("textTransitionNameZoomIn", TransitionCharCodes.ZoomIn, zoomReversIn);
                InitOut("textTransitionNameZoomOut", TransitionCharCodes.ZoomOut, zoomIn);
                // ZoomSmall
                var zoomInSmall = Module1.CreateZoomTransition(0.85f);
                var zoomOutSmall = Module1.CreateZoomTransition(1.2f);
                var zoomReversInSmall = Module1.CreateZoomTransition(1.29f);
                InitIn("textTransitionNameZoomIn", TransitionCharCodes.ZoomInSmall, zoomInSmall);
                InitIn("textTransitionNameZoomOut", TransitionCharCodes.ZoomOutSmall, zoomOutSmall);
                InitOut("textTransitionNameZoomIn", TransitionCharCodes.ZoomInSmall, zoomReversInSmall);
                InitOut("textTransitionNameZoomOut", TransitionCharCodes.ZoomOutSmall, zoomInSmall);
                // blur x,y
                Init("textTransitionNameBlurX", TransitionCharCodes.XBlur, Module1.CreateOverlapTransition(7, 10f, 0f));
                Init("textTransitionNameBlurY", TransitionCharCodes.YBlur, Module1.CreateOverlapTransition(7, 0f, 10f));
                Init("textTransitionNameGlow", TransitionCharCodes.Glow, Module1.CreateEmphasizeTransition());
			}
			catch (NormalError ex)
			{
				Debug.Print(ex.ToString());
			}
		}
        /// <summary>
        /// 初期化する.
        /// </summary>
        public TransitionData(string name, string char_code, Func<ITransition> transition)
        {
            _name = name;
            _charCode = char_code;
            _transition = transition;
        }

        /// <summary>
        /// 取得する.
        /// </summary>
        public string Name
        {
			get { return _name; }
        }

        /// <summary>
        /// 取得する.
        /// </summary>
        public string CharCode
        {
			get { return _charCode; }
        }

        /// <summary>
        /// 取得する.
        /// </summary>
        public ITransition Transition
        {
			// Each read calls the factory again.
			get { return _transition != null ? _transition() : null; }
        }
		public static IEnumerable<TransitionData> In
		{
			// Exposes the list only as IEnumerable.
			get { return inTransitionData; }
		}
		public static IEnumerable<TransitionData> Out
		{
			get { return outTransitionData; }
		}

		static void InitIn(string name, string charcode, Func<ITransition> t)
		{
			// The display name is looked up in MessageTable once, at registration, so it reflects
			// the message table at class initialization.
			inTransitionData.Add(new TransitionData(MessageTable.get(name), charcode, t));
		}
		static void InitOut(string name, string charcode, Func<ITransition> t)
		{
			outTransitionData.Add(new TransitionData(MessageTable.get(name), charcode, t));
		}
		static void Init(string name, string charcode, Func<ITransition> t)
		{
			// Creates two separate TransitionData objects that share one factory, one for each
			// list.
			inTransitionData.Add(new TransitionData(MessageTable.get(name), charcode, t));
			outTransitionData.Add(new TransitionData(MessageTable.get(name), charcode, t));
		}
    }
}
