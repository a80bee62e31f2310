/*
 * Declares the ways a DirectShow AVI codec can be configured, plus an abstract encoder whose
 * subclasses must supply four hooks that all work through raw NativeErrorInfo pointers in unsafe
 * code.
 */
namespace MediaEncoders
{
    public enum DShowAVICodecConfigType {
        VfwDialog,
        PropertyPage,
        None
    }

    public abstract partial class DShowIntelMSDKEncoder : DShowIntelMSDKEncoderBase
    {
        /// <summary>
        /// The create hooks return nothing and write their result through a double pointer instead.
        /// </summary>
        protected abstract unsafe void createVideoEncoder(global::NativeErrorInfo** @out);
        protected abstract unsafe void createAudioEncoder(global::NativeErrorInfo** @out);
        protected abstract unsafe void createMuxer(global::NativeErrorInfo** @out);
        protected abstract unsafe void configure(
            global::NativeErrorInfo* video_encoder,
            global::NativeErrorInfo* audio_encoder,
            global::NativeErrorInfo* muxer);
    }
}
