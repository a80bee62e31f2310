/*
 * Keeps two render target textures that trade roles each frame: one is drawn into while the other,
 * holding the previous result, is read. Both slots start empty and are created on first access at
 * the stored logical and actual size. Cycle flips which slot is the target, and Reset sends the
 * target back to slot 0 without touching the textures. Dispose releases both textures.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace AudioPlayback
{
    public sealed class CycleTarget : IDisposable
    {
        /// <summary>
        /// Always two slots once constructed, indexed 0 and 1; an entry stays null until first
        /// requested, and the list itself is null after disposal.
        /// </summary>
        List<TargetTexture> targets = null;
        int width;
        int height;
        int actual_width;
        int actual_height;
        /// <summary>
        /// Any nonzero value selects slot 1 as the target; slot 0 is the target when this is 0.
        /// </summary>
        int currentIndex;
        static int CycleTarget_cnt = 0;
        int reservedIndex;

        /// <summary>
        /// refIndex is always the slot opposite the target; setting it makes the other slot the
        /// target, e.g. refIndex = 1 makes currentIndex 0.
        /// </summary>
        int refIndex
        {
            get
            {
                return currentIndex == 0 ? 1 : 0;
            }
            set
            {
                currentIndex = value == 0 ? 1 : 0;
            }
        }
        int targetIndex
        {
            get
            {
                return currentIndex != 0 ? 1 : 0;
            }
            set
            {
                currentIndex = value != 0 ? 1 : 0;
            }
        }
        #region コンストラクタ
        /// <summary>
        /// Shared by both constructors; the asserts require that it runs once and with a nonzero
        /// logical size.
        /// </summary>
        private void constructor(int width, int height, int actual_width, int actual_height)
        {
            Debug.Assert(targets == null);
            Debug.Assert(width != 0 && height != 0);

            targets = new List<TargetTexture>();
            currentIndex = 0;
            this.width = width;
            this.height = height;
            this.actual_width = actual_width;
            this.actual_height = actual_height;

            //construct
            targets.Add(null);
            // Two null placeholders make indexes 0 and 1 valid before any texture exists.
            targets.Add(null);
        }

        /// <summary>
        /// AVIのテクスチャなどの等倍時のバックバッファ作成用
        /// </summary>
        /// <param name="width">論理幅</param>
        /// <param name="height">論理高さ</param>
        /// <param name="actual_width">実バッファ幅</param>
        /// <param name="actual_height">実バッファ高さ</param>
        public CycleTarget(int width, int height, int actual_width, int actual_height)
        {
            constructor(width, height, actual_width, actual_height);
        }

        /// <summary>
        /// 動画プレイヤー拡大時以外の標準的な作成
        /// </summary>
        /// <param name="width">論理幅</param>
        /// <param name="height">論理高さ</param>
        public CycleTarget(int width, int height)
        {
            // Uses the logical size as the actual buffer size too.
            constructor(width, height, width, height);
        }
        #endregion
        /// <summary>
        /// Disposes each created texture and drops the list, after which ClearTarget does nothing.
        /// </summary>
        private void releaseTargetTextures()
        {
            if (targets != null)
            {
                foreach (TargetTexture target in targets)
                {
                    if (target != null)
                        ((IDisposable)target).Dispose();
                }
                targets = null;
            }
        }
        #region ターゲットテクスチャアクセッサ
        /// <summary>
        /// 参照テクスチャを取得します。
        /// </summary>
        /// <returns></returns>
        public TargetTexture GetRefTexture()
        {
            // Picks the non-target slot and creates its texture on first use; e.g. with
            // currentIndex 0 it returns slot 1.
            int next_size_index = (currentIndex == 0 ? 1 : 0);
            if (targets[next_size_index] == null)
            {
                int next_size_target_index = (currentIndex == 0 ? 1 : 0);
                targets[next_size_target_index] = new TargetTexture(width, height, actual_width, actual_height);
            }
            int next_target_index = (currentIndex == 0 ? 1 : 0);
            return targets[next_target_index];

        }
        /// <summary>
        /// ターゲットテクスチャを取得します。
        /// </summary>
        /// <returns></returns>
        public TargetTexture GetTargetTexture()
        {
            // Creates the target slot on first use; with currentIndex 0 this is slot 0.
            if (targets[currentIndex != 0 ? 1 : 0] == null)
            {
                targets[currentIndex != 0 ? 1 : 0] = new TargetTexture(width, height, actual_width, actual_height);
            }
            return targets[currentIndex != 0 ? 1 : 0];
        }
        /// <summary>
        /// ターゲットテクスチャをキャッシュから取り出す
        /// </summary>
        public void Cycle()
        {
            // After the flip, the texture just drawn becomes the reference and the old reference
            // is drawn over next, so the pair is reused without new allocations.
            currentIndex = (currentIndex == 0 ? 1 : 0);
        }
        /// <summary>
        /// ターゲットテクスチャの中身をクリア
        /// </summary>
        public void ClearTarget()
        {
            // Clears only the slots that have been created.
            if (targets != null)
            {
                if (targets[0] != null)
                    Drawing.clearRenderTarget(targets[0]);
                if (targets[1] != null)
                    Drawing.clearRenderTarget(targets[1]);
            }
        }
        #endregion
        #region Dispose
        /// <summary>
        /// Both paths release the textures the same way.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (disposing)
            {
                // マネージオブジェクトの場合
                 releaseTargetTextures();
            }
            else
            {
                releaseTargetTextures();
            }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion Dispose

        #region interface
        public int Width
        {
            get
            {
                return width;
            }
        }
        public int Height
        {
            get 
            {
                return height;
            }
        }
        public int ActualWidth
        {
            get
            {
                return actual_width;
            }
        }
        public int ActualHeight
        {
            get
            {
                return actual_height;
            }
        }
        /// <summary>
        /// Makes slot 0 the target again; the textures are kept, so their contents survive.
        /// </summary>
        public void Reset()
        {
            currentIndex = 0;
        }
        #endregion
    }
}
