using System.Diagnostics; // Debug.

namespace AudioPlayback
{
	//------------------------------------------------------------------------------
	/**
		@brief	エフェクトエレメントの抽象クラスです.
	*/
	public abstract class EffectElement : Element
	{
		private int instanceResourceWidth_	= 0;
		private int instanceResourceHeight_	= 0;
		private SourceElement privateSource_ = null;

		//------------------------------------------------------------------------------
		/**
			@brief		描画処理. C++ からのコールバック.
			@param		input		入力.
			@param		output		出力.
			@param		info     	時間情報.
			@retval		true		成功.
			@retval		false		失敗.
		*/
		public abstract bool OnDraw( Texture input, TargetTexture output, DrawSchedule info );

		//--------------------------------------------------------------------------
		/**
			@brief		ソースのサイズ変更.
			@param		new_width	新しい幅.
			@param		new_height	新しい高さ.
		*/
		protected virtual void onSourceResized( int new_width, int new_height )
		{
		}

		//------------------------------------------------------------------------------
		/**
			@brief		ソースの設定.
		*/
		public SourceElement SourceElement
		{
			get { return privateSource_; }
			set { privateSource_ = value; }
		}

		//------------------------------------------------------------------------------
		/**
			@brief		描画.
			@param		input			入力.
			@param		output			出力.
			@param		info     		時間情報.
			@retval		true			成功.
			@retval		false			失敗.
		*/
		public virtual bool Draw( Texture input, TargetTexture output, DrawSchedule info )
		{
			if( ResourceState.None == InstanceResourceState )
				return false;

			return OnDraw( input, output, info );
		}

		//------------------------------------------------------------------------------
		/**
			@brief		再生 or プレビュー時間においてエレメントが描画されているかどうかを判断する.
			@param		schd			再生 or プレビューのスケジュール情報.
			@retval		true			エレメントは描画.
			@retval		false			エレメントは描画されてない.
		*/
		public override bool isReadyToDraw( DrawSchedule schd )
		{
			return isResourceReady( schd );
		}

		//------------------------------------------------------------------------------
		/**
			@brief		指定時間においてエレメントが描画する用意ができているか判別する.
			@param		schd			再生 or プレビューのスケジュール情報.
			@retval		true			エレメントは描画する用意ができている.
			@retval		false			エレメントは描画する用意ができていない.
		*/
		public override bool isResourceReady( DrawSchedule schd )
		{
			if( privateSource_.isPlayTime( schd ) && ResourceState.Created != InstanceResourceState ) 		// 再生 or プレビューはインスタンスリソースのステータスと作成状態で描画用意ができているか調べるようにする.
				return false;

			return true;
		}

		//------------------------------------------------------------------------------
		/**
			@brief		インスタンスのリソースを制御します.
		*/
		public override void ControlInstanceResource( DrawSchedule schd, AudioSetting setting )
		{
			Debug.Assert( 0 != (privateSource_ == null ?  0 : 1) );

			if( privateSource_.isPlayTime( schd ) ) 
			{
				if( ResourceState.None == InstanceResourceState )	// 生成 or プレビュー.
				{
					OnCreateInstanceResource( schd, setting );

					if( null != privateSource_ )
					{
						instanceResourceWidth_ = privateSource_.Width;		// サイズを保存しておく.
						instanceResourceHeight_ = privateSource_.Height;
					}
				}
				else if( ResourceState.Created == InstanceResourceState )
				{
					if( null != privateSource_ )						//  ソースのサイズ確認して, サイズが異なっていたらサイズ変更を通知.
						if( ( instanceResourceWidth_ != privateSource_.Width ) || ( instanceResourceHeight_ != privateSource_.Height ) )
						{
							int new_width = privateSource_.Width;
							int new_height = privateSource_.Height;
							onSourceResized( new_width, new_height );					

							instanceResourceWidth_ = privateSource_.Width;
							instanceResourceHeight_ = privateSource_.Height;							
						}
				}
			}
			else if( ( ResourceState.Creating == InstanceResourceState ) || ( ResourceState.Created == InstanceResourceState ) )   // 停止 or プレビュー停止 or プレイリストに並んだエレメントが描画されない場合.
			{
				OnClearInstanceResource();
			}
		}

		//------------------------------------------------------------------------------
		/**
			@brief		インスタンスのリソースを解放する.			
		*/
		public override void ClearInstanceResource()
		{
			OnClearInstanceResource();
		}

		//------------------------------------------------------------------------------
		/**
			@brief		保存
			@param		writer	書き込みクラス.
		*/
		public override void save( ProjectWriter writer )
		{
			writer.beginNode( "Effect" );
			writer.writeAttribute( "Name", Info.Name );
			writer.writeAttribute( "CharCode", Info.CharCode );
			writer.writeAttribute( "Version", string.Format( "{0}.{1}.{2}", Info.MajorVersion, Info.MinorVersion, Info.BuildVersion ) );

			writeParamList( writer );

			writeOptionalData( writer );

			writer.endNode();
		}

		//------------------------------------------------------------------------------
		/**
			@param	disposing	アンマネージド リソースとマネージド リソースの
								両方を解放するには true を指定し、アンマネージド リソース
								だけを解放するには false を指定します.
			@retval	なし.
		*/
		protected override void Dispose( bool disposing )
		{
			base.Dispose( disposing );
		}
	}
}
