/*
 * A list of sprites indexed by frame number; Dispose calls Dispose on each non-null sprite and
 * then empties the list. FlipCom and CycleFlipCom read frames from it by index through the
 * factory's SpriteSequences, and GenerateCom scans it for the largest sprite Size. An index
 * outside the list throws, because the list indexer is used directly.
 */
using AudioPlayback;
using System;
using System.Collections.Generic;
namespace AudioPlayback
{
	public class C_SpriteSequence : List<C_Sprite> ,IDisposable
	{
		#region DisposePattern
	
        /// <summary>
        /// リソース開放の実装のテンプレートメソッド(GCが管理していないリソースのみ解放するメソッド)。
        /// </summary>
        protected virtual void Dispose( bool a ){
            if(a){
                //disposeメソッドから呼ばれた場合は、デストラクタ内部で開放したリソースを解放していく。
                foreach( var spr_ in this ){
                    if( spr_ != null ){
                        spr_.Dispose();
                    }
                }
                Clear();
            }else{
                DisposeSprites();
            }
            
        }

        private void DisposeSprites(){
            foreach( var spr_ in this ){
                if( spr_ != null ){
                    spr_.Dispose();
                }
            }
            Clear();
        }

        /// <summary>
        /// リソースの解放を実装するためのパブリック向けdisposeメソッド.
		/// </summary>
        public  void Dispose(){
            Dispose(true);
            //ファイナライザメソッドが何回も呼ばれるのを防ぐ．明示的にdisposeメソッドが呼ばれた場合は
            //ファイナライズ対象から除外する．
            System.GC.SuppressFinalize(this);
        }

		#endregion
	}
}
