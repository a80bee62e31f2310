/*
 * Base for sources backed by a file. Its static loaders read attributes of a "File" XML element,
 * and save writes that element back using the same attribute names, followed by parameters,
 * effects and optional data. Subclasses supply the codec details: extensions and getting, setting
 * and resetting media info. applyMediaInfo copies a MediaInfo onto the element's size, timing and
 * stream flags, and deepCopyTo fills a new instance of the subclass with this one's state. The
 * loaders expect the reader to sit on the File start element.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;  // Debug
using System.IO;            // Path.
using System.Xml;

namespace AudioPlayback
{
	//------------------------------------------------------------------------------
	/**
		@brief	ファイル ソース要素の抽象クラスです.
	*/
	public abstract class FileSourceElement : SourceElement
	{
		//------------------------------------------------------------------------------
		/**
			@param		reader	読み込みクラス.
			@return		ファイルの URI 文字列.
		*/
		public static string loadFileUri( XmlReader reader )
		{
			// The check runs only in debug builds; in release builds the attribute is still read
			// from whatever node the reader is on. GetAttribute returns null when the attribute is
			// missing.
			if( reader.Name != "File" || reader.NodeType != XmlNodeType.Element )
				Debug.Assert( false );

			string uriStr = reader.GetAttribute( "Uri" );
			return uriStr;
		}

		//------------------------------------------------------------------------------
		/**
			@param		reader	読み込みクラス.
			@return		ファイルの相対 URI 文字列.
		*/
		public static string loadFileRelativeUri( XmlReader reader )
		{
			if( reader.Name != "File" || reader.NodeType != XmlNodeType.Element )
				Debug.Assert( false );

			// save writes RelativeUri only for rooted paths that form valid file URIs, so this is
			// often null.
			string uriStr = reader.GetAttribute( "RelativeUri" );
			return uriStr;
		}

		//------------------------------------------------------------------------------
		/**
			@param		reader	読み込みクラス.
			@return		プロキシ ファイルの URI 文字列.
		*/
		public static string loadProxyFileUri( XmlReader reader )
		{
			if( reader.Name != "File" || reader.NodeType != XmlNodeType.Element )
				Debug.Assert( false );

			string uriStr = reader.GetAttribute("ProxyUri");

			// An empty ProxyUri is handled like a missing one, so callers get null in both cases.
			if( !string.IsNullOrEmpty( uriStr ) )
				return uriStr;

			return null;
		}
		//------------------------------------------------------------------------------
		/**
			@param		reader	読み込みクラス.
			@return		ファイル名.
		*/
		public static string loadFileElementName( XmlReader reader )
		{
			if( reader.Name != "File" || reader.NodeType != XmlNodeType.Element )
				Debug.Assert( false );

			string name = reader.GetAttribute( "Name" );
			return name;
		}

		//------------------------------------------------------------------------------
		/**
			@param		reader	読み込みクラス.
			@return		キャラクタコード
		*/
		public static string loadFileElementCharCode( XmlReader reader )
		{
			if( reader.Name != "File" || reader.NodeType != XmlNodeType.Element )
				Debug.Assert( false );

			string name = reader.GetAttribute( "CharCode" );
			return name;
		}
		public abstract List<string> CreateExtList();
		public abstract void initMediaInfo( bool force_init );
		public abstract void resetMediaInfo();
		/**
			MediaInfoを返す.
			@return		MediaInfo.
		*/
		public abstract ValueType getMediaInfo();

		/**
			MediaInfoの設定.
			@param		MediaInfo.
		*/
		public abstract void setMediaInfo( ValueType info );
		protected string privateFileUri = null;
		protected string privateProxyFileUri = null;
		public virtual int defaultPriority
		{
			get { return 0; }
		}
		/// <summary>
		/// Falls back to defaultPriority, so a subclass that overrides only defaultPriority changes
		/// both values.
		/// </summary>
		public virtual int integratedCodecPriority
		{
			get { return defaultPriority; }
		}
		public virtual string fileUri
		{
			get { return privateFileUri; }
			set { privateFileUri = value; }
		}
		public virtual string proxyFileUri
		{
			get { return privateProxyFileUri; }
			set { privateProxyFileUri = value; }
		}
		public override void save( ProjectWriter writer )
		{
			writer.beginNode( "File" );
			writer.writeAttribute( "Name", Info.Name );
			writer.writeAttribute( "CharCode", Info.CharCode );
			writer.writeAttribute( "Version", string.Format( "{0}.{1}.{2}", Info.MajorVersion, Info.MinorVersion, Info.BuildVersion ) );
			writer.writeAttribute( "Uri", this.fileUri );
			// ProxyUri is left out when null; on load, loadProxyFileUri turns both an absent and
			// an empty value back into null.
			if( this.proxyFileUri != null )
			{
				writer.writeAttribute( "ProxyUri", this.proxyFileUri );
			}
			writer.writeAttribute( "InPoint", InPoint.ToString() );
			writer.writeAttribute( "OutPoint", OutPoint.ToString() );
			// Path.GetPathRoot returns an empty string for a relative path, so a relative URI is
			// worked out only for rooted paths.
			if( Path.GetPathRoot( this.fileUri ).CompareTo( "" ) != 0 )
			{
				try
				{
					// Both URIs must parse as absolute. A malformed one throws UriFormatException,
					// which the catch below ignores, so the element is saved without RelativeUri.
					// For example, a base of C:\proj\ and a file C:\proj\media\a.wav give
					// media/a.wav.
					System.Uri baseUrl = new System.Uri( writer.RelativePathRoot );
					System.Uri fileUrl = new System.Uri( this.fileUri );
					if( fileUrl.IsFile )
					{
						System.Uri relativeUrl = baseUrl.MakeRelativeUri( fileUrl );
						// UnescapeDataString turns escapes such as %20 back into spaces, so the
						// stored path reads as an ordinary path.
						writer.writeAttribute( "RelativeUri", System.Uri.UnescapeDataString( relativeUrl.ToString() ) );
					}
				}
				catch( System.UriFormatException )
				{
				}
			}
			// Child data is written inside the File node, before endNode closes it.
			this.writeParamList( writer );
			this.writeEffectList( writer );
			this.writeOptionalData( writer );
			writer.endNode();
		}
		/// <summary>
		/// Takes a movie or sound file's MediaInfo: size, interlacing, frame time, duration, which
		/// of visual and audio it has, and in and out points over the whole duration.
		/// </summary>
		protected void applyMediaInfo( MediaInfo info )
		{
			hasVisual = info.HasVisual;
			hasAudio = info.HasAudio;
			Width = info.Width;
			Height = info.Height;
			isInterlacedOutput = info.IsInterlaced;
			OneFrameTime = info.OneFrameTime;
			Duration = info.Duration;
			// This runs last, after Duration is assigned; it resets the in and out points to
			// StartTime and EndTime, replacing any earlier trim.
			setInOutPoint( StartTime, EndTime );
		}
		/// <summary>
		/// Fills copy, a new decoder of the same kind, with this one's file, media info, times,
		/// parameters, effects, sub-elements and transform; answers copy.
		/// </summary>
		protected object deepCopyTo( FileSourceElement copy )
		{
			copy.fileUri = fileUri;
			copy.proxyFileUri = proxyFileUri;
			// Media info is copied only when this element has some; otherwise copy keeps its own.
			ValueType info = getMediaInfo();
			if( info != null )
			{
				copy.setMediaInfo( info );
			}
			copy.srcSpeed = srcSpeed;
			copy.StartTime = StartTime;
			// The in and out points are copied through the backing fields, so no setInOutPoint
			// logic runs on them.
			copy.privateInPoint = privateInPoint;
			copy.privateOutPoint = privateOutPoint;
			copy.ParamList = paramDeepCopy();
			copy.SubElementList = subElementDeepCopy();
			// Each effect is deep-copied and attached through AddEffect, so the copy holds
			// separate effect instances.
			foreach( EffectElement effect in EffectList )
			{
				copy.AddEffect( (EffectElement)effect.deepCopy() );
			}
			copy.transform = (TransformParam)transform.deepCopy();
			copy.isInitLayerTransform = isInitLayerTransform;
			return copy;
		}
		/// <summary>
		/// Set by applyMediaInfo from the media's interlacing flag.
		/// </summary>
		private bool isInterlacedOutput_ = false;
		public virtual bool isInterlacedOutput
		{
			get { return isInterlacedOutput_; }
			set { isInterlacedOutput_ = value; }
		}
	}
}
