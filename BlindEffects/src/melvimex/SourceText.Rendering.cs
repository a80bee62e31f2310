/*
 * The rest of the text source: whether a schedule needs the text drawn again (the typed count, the
 * staff roll's scroll position, the stopwatch's time, a change of the text), the rendering thread
 * that draws it for preview on the application's dispatcher, and drawing the laid-out text into a
 * bitmap: fill, the two curbing outlines, the roll's background and the drop shadow.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace melvimex
{
	public sealed partial class SourceText
	{
		/// <summary>Outline widths (pixels) of the thin, medium and thick curbing.</summary>
		private static readonly double[] s_curbingWidth = { 0.0, 2.0, 4.0, 6.0 };

		/// <summary>
		/// Takes the text as it stands at the schedule's time (a stopwatch's time is written into
		/// it first) and its scroll position, and answers whether that differs from what was
		/// last drawn.
		/// </summary>
		private bool needPreDraw( DrawSchedule next_schedule )
		{
			long time = GetSourceTime( next_schedule.renderTime );
			if( getProperty().textType == BaseTextProperty.TextType.Stopwatch ) {
				updateStopwatchTime( next_schedule.renderTime );
				Application.Current.Dispatcher.Invoke( DispatcherPriority.Normal, new DispatcherOperationCallback( makeStopwatchTimeFlowDocument ), this );
			}
			BaseTextProperty prop = getProperty( time );
			m_textProp = prop;

			// the roll runs over the clip: from below the frame to above it, or through its pages
			double position = 0.0;
			if( prop.textType == BaseTextProperty.TextType.StaffRoll && Duration > 0 ) {
				int pages = 0;
				List<FlowDocumentHelper.DrawFormattedTextGeometryInfo> list = m_fechedRSList;
				if( list != null ) {
					foreach( FlowDocumentHelper.DrawFormattedTextGeometryInfo info in list ) {
						pages = Math.Max( pages, info.drawPage );
					}
				}
				double extent = pages > 0 ? pages + 1 : 2.0 * prop.height / prop.resolutionHeight;
				position = (double)time / Duration * extent * prop.scrollSpeedRate;
			}

			bool need = checkRequestRendering()
				|| m_fechedRSList == null
				|| !m_writeTexture
				|| ( prop.textType == BaseTextProperty.TextType.Normal && prop.textDispCount != m_prevDispCount )
				|| ( prop.textType == BaseTextProperty.TextType.StaffRoll && position != m_scrollPosition );
			m_scrollPosition = position;
			return need;
		}

		/// <summary>
		/// The preview's rendering thread; o is the text source. Each new pre-draw schedule that
		/// needs it is drawn on the application's dispatcher; an error ends the thread and is
		/// thrown there.
		/// </summary>
		private static void renderingThreadFunc( object o )
		{
			SourceText self = (SourceText)o;
			DrawSchedule last = null;
			while( !self.m_renderingThreadStopFlag ) {
				DrawSchedule schd;
				self.lockRendering();
				try {
					schd = self.m_preDrawSchedule;
				} finally {
					self.unlockRendering();
				}
				if( schd == null || schd == last ) {
					Thread.Sleep( 1 );
					continue;
				}
				last = schd;
				try {
					if( self.needPreDraw( schd ) ) {
						Application.Current.Dispatcher.Invoke( DispatcherPriority.Normal, new DispatcherOperationCallback( runDrawCallback ), self );
					}
				} catch( Exception e ) {
					Application.Current.Dispatcher.BeginInvoke( DispatcherPriority.Normal, new DispatcherOperationCallback( renderingErrorCallback ), e );
					return;
				}
			}
		}

		/// <summary>
		/// Draws the first disp_count pieces of text (those of page page_index when the text has
		/// pages) that fall in fetch_rect into a bitmap of its size: the outside and inside curbing
		/// as outlines, the text filled with the document's colour over the roll's background, and
		/// the drop shadow as the visual's effect.
		/// </summary>
		private static BitmapSource renderTextImage( List<FlowDocumentHelper.DrawFormattedTextGeometryInfo> geometries, BaseTextProperty prop,
			BitmapEffect effect, int disp_count, Rect fetch_rect, int page_index )
		{
			bool paged = geometries.Exists( g => 0 < g.drawPage );
			int curbing = (int)prop.curbingType;
			double inside = curbing > 0 ? s_curbingWidth[ ( curbing - 1 ) % 3 + 1 ] : 0.0;
			double outside = curbing > 0 ? s_curbingWidth[ ( curbing - 1 ) / 3 ] : 0.0;
			// the document is read on the thread that made it; elsewhere (the render thread) its saved copy
			Brush fill = prop.document == null ? Brushes.White
				: ( prop.document.CheckAccess() ? prop.document : FlowDocumentHelper.ParseXamlReaderFormat( prop.serializedDocument ) ).Foreground;

			List<GeometryStyle> styles = new List<GeometryStyle>();
			int count = Math.Min( disp_count, geometries.Count );
			for( int i = 0; i < count; i++ ) {
				FlowDocumentHelper.DrawFormattedTextGeometryInfo info = geometries[ i ];
				if( paged && info.drawPage != page_index ) {
					continue;
				}
				if( outside > 0.0 ) {
					styles.Add( new GeometryStyle( null, new Pen( new SolidColorBrush( prop.curbingOutsideColor ), 2.0 * ( inside + outside ) ), info.geometry ) );
				}
				if( inside > 0.0 ) {
					styles.Add( new GeometryStyle( null, new Pen( new SolidColorBrush( prop.curbingInsideColor ), 2.0 * inside ), info.geometry ) );
				}
				styles.Add( new GeometryStyle( fill, null, info.geometry ) );
			}

			int width = Math.Max( 1, (int)fetch_rect.Width );
			int height = Math.Max( 1, (int)fetch_rect.Height );
			DrawingVisual visual = new DrawingVisual();
			using( DrawingContext dc = visual.RenderOpen() ) {
				if( prop.textType == BaseTextProperty.TextType.StaffRoll && prop.backgroundColor.A != 0 ) {
					dc.DrawRectangle( new SolidColorBrush( prop.backgroundColor ), null, new Rect( 0, 0, width, height ) );
				}
				dc.PushTransform( new TranslateTransform( -fetch_rect.X, -fetch_rect.Y ) );
				foreach( GeometryStyle style in styles ) {
					dc.DrawGeometry( style.Brush, style.Pen, style.Geometry );
				}
				dc.Pop();
			}
			visual.BitmapEffect = effect;
			RenderTargetBitmap bitmap = new RenderTargetBitmap( width, height, 96.0, 96.0, PixelFormats.Pbgra32 );
			bitmap.Render( visual );
			bitmap.Freeze();
			return bitmap;
		}
	}
}
