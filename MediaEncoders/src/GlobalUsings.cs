// The engine's shared classes (AudioPacket, SystemMemorySurface, ColorFmt, NanoClock, Debug,
// NormalError, ...) live in the engine part's namespace; every file of this part uses them.
global using AudioPlayback;
// Names the native code gives one thing twice: the H.264 picture structure, the H.264 bit
// reader, and the audio input pin of the export source (whose sink WriteSoundData fills).
global using lj = PictureStructure;
global using lf = BitReader;
global using qb = BitReader;
global using rg = AudioSink;
