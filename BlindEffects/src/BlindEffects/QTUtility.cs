/*
 * Wraps the native movie runtime for a plugin: starting, stopping and restarting it, handing
 * managed strings to native string objects, reading the clock, and inspecting an open movie
 * through calls on Module1. Start must come before any movie query, and stop undoes start in
 * reverse order. The query helpers take native movie, media and handler pointers, write results
 * through out-pointers cleared to null or zero first, and return the runtime's error code.
 * checkQuickTimeAPIError turns such a code into an exception.
 */
using System;
using System.Runtime.InteropServices;

namespace BlindEffects {
	public partial class QTUtility {
		private const uint VisualMediaCharacteristic = 0x65796573; // 'eyes'
		private const uint AudioMediaCharacteristic = 0x65617273; // 'ears'
		private const uint SoundMediaType = 0x736F756E; // 'soun'
		private const uint HasVideoFrameRateCharacteristic = 0x76667272; // 'vfrr'
		private const uint MPEGMediaType = 0x6D706567; // 'mpeg'
		private const int MovieTrackMediaType = 1;
		private const int MovieTrackCharacteristicEnabledOnly = 6;
		private const short FileBusyError = -47;
		
		/// <summary>
		/// Initializes the native layer before entering the movie toolbox, because the toolbox
		/// depends on it.
		/// </summary>
		public static void beginQT() {
#region OpenQTForWindows #guid(QTUtility.beginQT_blockinitialization)
			//QT Initialize
			Module1.call_Initialize_QTML(0);
			Module1.call_Enter_Movies();
#endregion
		}
		
		/// <summary>
		/// Leaves the movie toolbox before tearing down the native layer, the reverse of beginQT.
		/// </summary>
		public static void terminateQT() {
#region CloseQTForWindows #guid(QTUtility.terminateQT_exitmovie)
			//QT Terminate
			Module1.call_ExitMovies	();
			Module1.call_TerminateQTML ();
#endregion
		}

		/// <summary>
		/// A full shutdown followed by a fresh start, in the same order as terminateQT and then
		/// beginQT.
		/// </summary>
		public static void resetQT() {
#region CloseQTForWindows #guid(QTUtility.resetQT_closeqtforwindows)
			//QT Terminate
			Module1.call_ExitMovies	();
			Module1.call_TerminateQTML ();
#endregion
#region OpenQTForWindows #guid(QTUtility.resetQT_openqtforwindows)
			//QT Initialize
			Module1.call_Initialize_QTML(0);
			Module1.call_Enter_Movies();
#endregion
		}
		

		/// <summary>
		/// Puts s in a temporary UTF-16 buffer and copies it into os. The buffer is freed straight
		/// after the copy, so os must keep its own copy and not the pointer.
		/// </summary>
		unsafe public static void convString2string(String s, StdWString* os){
			char *str;
			IntPtr retPtr;
			IntPtr strPtr;
			retPtr = Marshal.StringToHGlobalUni(s);
			str = (char*)retPtr.ToPointer();
			Module1.call_Std_Convert_Strings_Copy(os,str);
			strPtr = new IntPtr(str);
			Marshal.FreeHGlobal(strPtr);
		}
		
		/// <summary>
		/// ANSI counterpart for StdString, with the same copy-then-free rule.
		/// </summary>
		unsafe public static void convString2string(String s, StdString* os){
			sbyte *str;
			IntPtr retPtr;
			IntPtr strPtr;
			retPtr = Marshal.StringToHGlobalAnsi(s);
			str = (sbyte*)retPtr.ToPointer();
			Module1.call_Std_Convert_Strings_Copy(os,str);
			strPtr = new IntPtr(str);
			Marshal.FreeHGlobal(strPtr);
		}
		
		/// <summary>
		/// Divides the clock value by 1e9, so 2,500,000,000 becomes 2.5.
		/// </summary>
		public static double getNowTime() {
			return NanoClock.Now/1e9d;
		}
		

		[return : MarshalAs(UnmanagedType.U1)]
		unsafe public static bool MovieHasVisualTrack(MovieRecord** theMovie)
		{
			// Asks only for the first enabled track with the characteristic, so a single match is
			// enough for true.
			return( (Module1.GetMovieIndTrackType(theMovie,1,VisualMediaCharacteristic,MovieTrackCharacteristicEnabledOnly) == null) ) ? false:true;
		}
		
		[return : MarshalAs(UnmanagedType.U1)]
		unsafe public static bool MovieHasSoundTrack(MovieRecord** theMovie)
		{
			return( (Module1.GetMovieIndTrackType(theMovie,1,AudioMediaCharacteristic,MovieTrackCharacteristicEnabledOnly) == null) ) ? false:true;
		}
		
		/// <summary>
		/// Returns the longest sound-track duration in seconds, or 0 when the movie has no tracks.
		/// For example, sound tracks of 1200 and 3000 units with a time scale of 600 give 3000 /
		/// 600 = 5.0.
		/// </summary>
		unsafe public static double GetMovieExtractionDuration(MovieRecord** theMovie)
		{
			int i;
			int eachDurationUnits;
			int outMax = 0;
			int nbTracks=Module1.GetMovieTrackCount(theMovie);
			
			if (nbTracks!=0) {
				//NOTA BENE: track index is 1-based.
				for (i=1;i<=(nbTracks+1-1);i++) {
					TrackRecord** track=Module1.GetMovieIndTrackType(theMovie,(int)i,SoundMediaType,MovieTrackMediaType);
					if (track!=null)
					{
						eachDurationUnits=Module1.GetTrackDuration(track);
						if (eachDurationUnits > outMax) outMax = eachDurationUnits;
					}
				}
				
				return outMax / (double)Module1.GetMovieTimeScale(theMovie);
			}
			else
			{
				return 0d;
			}
		}
		
		
		/// <summary>
		/// Both outputs are nulled first, so a movie with no frame-rate track, or a track with no
		/// media, leaves the caller with nulls.
		/// </summary>
		unsafe public static void MovieGetVideoMediaAndMediaHandler(MovieRecord** inMovie, MediaRecord*** outMedia, 
																		ComponentInstanceRecord** outMediaHandler)
		{
			Debug.Assert(0!=( (inMovie!=null) ? (byte)1:(byte)0));
			Debug.Assert(0!=( (outMedia!=null) ? (byte)1:(byte)0));
			Debug.Assert(0!=( (outMediaHandler!=null) ? (byte)1:(byte)0));
			
			*outMedia=null;
			*outMediaHandler=null;
			
			TrackRecord** track = Module1.GetMovieIndTrackType(inMovie,
				1,HasVideoFrameRateCharacteristic,MovieTrackCharacteristicEnabledOnly);
			if(track!=null){
				MediaRecord** media=Module1.GetTrackMedia(track);
				*outMedia=media;
				if (media!=null)
				{
					*outMediaHandler=Module1.GetMediaHandler(media);
				}
			}
		}
		
		/// <summary>
		/// outIsMPEG receives the answer, and the return value is the call's error code.
		/// </summary>
		unsafe public static short IsMPEGMediaHandler(
			ComponentInstanceRecord* inMediaHandler,
			byte* outIsMPEG
		){
			Debug.Assert(0!=( (inMediaHandler!=null) ? (byte)1:(byte)0));
			Debug.Assert(0!=( (outIsMPEG!=null) ? (byte)1:(byte)0));
			
			return (short) ( Module1.MediaHasCharacteristic(inMediaHandler, MPEGMediaType, outIsMPEG) );
		}
		
		/// <summary>
		/// Computes frames per second as sampleCount * scale / duration. The runtime error is
		/// checked after each call, and the first nonzero error is returned with outFPS left at 0.
		/// For example, 300 samples, scale 600 and duration 6000 give 30.
		/// </summary>
		unsafe public static short MediaGetStaticFrameRate(
			MediaRecord** inMovieMedia,
			double* outFPS)
		{
			Debug.Assert(0!=( (inMovieMedia!=null) ? (byte)1:(byte)0));
			Debug.Assert(0!=( (outFPS!=null) ? (byte)1:(byte)0));
			
			short outerr;
			*outFPS = 0d;
			
			int scale=Module1.GetMediaTimeScale(inMovieMedia);
			outerr=Module1.GetMoviesError();
			if(scale != 0 && outerr == 0){
				long duration=Module1.GetMediaDisplayDuration(inMovieMedia);
				outerr=Module1.GetMoviesError();
				if(outerr == 0){
					long sampleCount=Module1.GetMediaSampleCount(inMovieMedia);
					outerr=Module1.GetMoviesError();
					if(outerr == 0){
						*outFPS = (double) sampleCount * scale / duration;
					}
				}
			}
			
			return outerr;
		}
		
		/// <summary>
		/// Computes the rate as GetMPEGFrameCount(theMovie) * timeScale / duration. Any error from
		/// the duration or time-scale call leaves fps at 0 and is returned.
		/// </summary>
		unsafe public static short MPEGMovieGetFrameRate(MovieRecord** theMovie, double* fps)
		{	
			double duration;
			short err;
			
			Debug.Assert(0!=( (theMovie!=null) ? (byte)1:(byte)0));
			Debug.Assert(0!=( (fps!=null) ? (byte)1:(byte)0));
			
			*fps = 0d;
			
			duration = (double) Module1.GetMovieDuration(theMovie);
			err = Module1.GetMoviesError();
			if (err == 0) {
				double timeScale = Module1.GetMovieTimeScale(theMovie);
				err=Module1.GetMoviesError();
				if (err == 0) {
					*fps = GetMPEGFrameCount(theMovie) * timeScale / duration;
				}
			}
			
			return err;
		}
		
		/// <summary>
		/// Returns quietly on 0, throws QTFileBusyException on -47, and otherwise throws
		/// CriticalError naming the function and code, with codicil appended after a tab when it is
		/// given.
		/// </summary>
		public static void checkQuickTimeAPIError(String func_name, short my_err, String codicil)
		{
			if (my_err==0) {
			} else if (my_err==FileBusyError) {
				throw new QTFileBusyException("fBsyErr");
			} else {
				String specificErrorMessage = "QuickTimeAPI occurs an error.\nFunction = " + 
					func_name + "\nError Code = " + my_err;
				
				if( codicil != null ){
					specificErrorMessage = specificErrorMessage + "\t: " + codicil;
				}
				throw new CriticalError( specificErrorMessage );
			}
		}
	}
	
}
