/*
 * Bundles a texture, its vertex data and a transform for one sprite frame of a given size. The
 * constructor builds the transform with unit scale, no rotation and a shift of minus half the size
 * on x and y, so a sprite of size 64 is offset by (-32, -32). Disposing releases the vertex data
 * and the transform and nulls both; the texture is not released here.
 */
using AudioPlayback;
using System;

namespace AudioPlayback{
	public class C_Sprite :IDisposable{
		protected int size_;
		public Texture SpriteTexture;
		public Vertex VertexData;
		public Matrix44 Transform;
		public C_Sprite( Texture t_, Vertex v_, int s_ ){
			SpriteTexture = t_;
			VertexData = v_;
			size_ = s_;
			Transform = new Matrix44();
			using( Vector3 scl = new Vector3( 1f, 1f, 1f ) )
			using( Vector3 rot = new Vector3( 0f, 0f, 0f ) )
			using( Vector3 pos = new Vector3( -s_*0.5f, -s_*0.5f, 0 ) )
			{
				Transform.SetTransform3D( scl, rot, pos );
			}
		}

		public int Size{ 
			get{ return size_; }
		}

		#region DisposePattern

		/// <summary>
		/// リソース開放の実装のテンプレートメソッド(GCが管理していないリソースのみ解放するメソッド)。
		/// </summary>
		protected virtual void Dispose(bool a){
			if(a){
				//disposeメソッドから呼ばれた場合は、デストラクタ内部で開放したリソースを解放していく。
				ReleaseBuffers();
			}else{
				ReleaseBuffers();
			}

		}

		/// <summary>
		/// Nulling each field after disposing it makes a second Dispose call skip it.
		/// </summary>
		private void ReleaseBuffers(){
			Matrix44 m;
			if( VertexData != null ){
				VertexData.Dispose();
				VertexData = null;
			}
			m = Transform;
			if( m != null ){
				m.Dispose();
				Transform = null;
			}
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
