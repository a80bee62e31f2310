/*
 * Abstract sound output backend: subclasses read and apply an AudioSetting, and start, send
 * packets to, and stop output for a given source graph object.
 */
namespace AudioPlayback
{
    using System.Runtime.CompilerServices;

    public abstract class SoundOutModule
    {
        // Methods
        public unsafe SoundOutModule(WindowHandle* hwnd)
        {
        }

        public abstract AudioSetting getAudioSetting();
        public abstract void setAudioSetting(AudioSetting setting);
        public abstract void soundOut(object source_graph, AudioPacket packet);
        public abstract void start(object source_graph);
        public abstract void stop(object source_graph);
    }
}
