/**********************************************************************************************************************

		リソースの継承型クラス群
 
***********************************************************************************************************************/
#pragma warning disable 1591 // XML

namespace AudioPlayback
{
	/// <summary>
	/// Holds shader handles and an owned factory, registering textures loaded from file paths and
	/// slicing a registered texture into a horizontal strip of sprites. The texture and
	/// sprite-sequence methods do nothing until a factory is assigned.
	/// </summary>
	public class ParticleEffectElementResource : PluginResource
	{

		public PixelShader CopyShader;
		public PixelShader ColorShader;
		public VertexShader UVShiftShader;


		protected C_Factory factory;
		/// <summary>
		/// The file path is also the key the texture is stored under.
		/// </summary>
		public void AddTexture( string f_ )
		{
			if ( factory != null )
				factory.AddTexture( f_, new TextureFromFile( f_ ) );
		}
		/// <summary>
		/// Sprite UV origins step right by size_ pixels, so num_ 3 and size_ 32 gives x of 0, 32
		/// and 64. A non-positive num_ still registers an empty sequence.
		/// </summary>
		public void AddSpriteSequences( string seq_name_, string tex_name_, int num_, int size_ )
		{
			if ( factory != null && factory.Textures.ContainsKey( tex_name_ ) )
			{
				C_SpriteSequence seq = new C_SpriteSequence();
				
				if ( 0 < num_ )
				{
					int x = 0;
					int num = num_;
					do
					{
						Texture tex = factory.Textures[tex_name_];
						Vertex vrt = Drawing.CreateRectVertexUVShift( tex.Width, tex.Height, x, 0, size_, false );
						seq.Add(  new C_Sprite( tex, vrt, size_ ) );
						x += size_;
					--num; // ++ではなく --
					}while ( 0 < num );
				}

				factory.AddSpriteSequence( seq_name_, seq );
			}
		}
		/// <summary>
		/// Assigning disposes the current factory before storing the new value.
		/// </summary>
		public C_Factory Factory { get { return factory; } set { if ( factory != null ) { factory.Dispose(); factory = null; } factory = value; } }
	}//class
}//namespace


#pragma warning restore 1591
