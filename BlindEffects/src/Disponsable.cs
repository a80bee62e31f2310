/*
 * Two holders that each own one disposable object: TextureHolder lets its texture be replaced,
 * handed back to the caller, or disposed, and StreamHolder disposes the FileStream it was given.
 */
using System;
using System.IO;

internal class TextureHolder : IDisposable
{
	private AudioPlayback.Texture texture = null;

	public TextureHolder()
	{
	}

	public AudioPlayback.Texture GetTexture()
	{
		return texture;
	}

	public bool IsEmpty()
	{
		return texture == null;
	}

	public void SetTexture( AudioPlayback.Texture tex )
	{
		// Passing the held reference again keeps it alive; any other value, null included,
		// disposes the old texture first.
		if( !ReferenceEquals( texture, tex ) )
		{
			if( texture != null )
			{
				texture.Dispose();
			}
			texture = tex;
		}
	}

	public AudioPlayback.Texture TakeTexture()
	{
		AudioPlayback.Texture tex = texture;
		// Clearing the field gives ownership to the caller, so a later Dispose or SetTexture
		// leaves that texture alive.
		texture = null;
		return tex;
	}

	protected virtual void Dispose2( bool disposing )
	{
		if( disposing )
		{
			if( texture != null )
			{
				texture.Dispose();
			}
		}
	}

	public void Dispose()
	{
		Dispose2( true );
		GC.SuppressFinalize( this );
	}
}

internal class StreamHolder : IDisposable
{
	private FileStream stream;

	public StreamHolder( FileStream s )
	{
		stream = s;
	}

	public FileStream GetStream()
	{
		return stream;
	}

	protected virtual void Dispose3( bool disposing )
	{
		if( disposing )
		{
			if( stream != null )
			{
				stream.Dispose();
			}
		}
	}

	public void Dispose()
	{
		Dispose3( true );
		GC.SuppressFinalize( this );
	}
}
