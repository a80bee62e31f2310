/*
 * The members the capture, player, decoder and deque classes call and do not hold: the capture
 * command and write-back workers and the capture's device mode, audio setting and formats, the
 * player's media format and release, and the Dispose(bool) of the decoder and the deque.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace MediaEncoders
{
    public sealed partial class DShowCapture
    {
        static readonly SortedList<CaptureDeviceMode, int> commandTable = CreateCommandTable();

        /// <summary>
        /// The command worker queued by TransferDeviceCommand: under syncRoot it sends the pending
        /// command's number to the device and clears isBusy; a failure goes to OnRenderingError.
        /// </summary>
        static unsafe void DeviceCommandWork(object h)
        {
            DShowCapture dshowCapture = h as DShowCapture;
            if (dshowCapture == null)
                return;
            object obj = dshowCapture.syncRoot;
            if (obj != null)
                Monitor.Enter(obj);
            try
            {
                int command;
                if (dshowCapture.nativeDevice != null && commandTable.TryGetValue(dshowCapture.pendingCommand, out command))
                    global::Module1.SetCaptureTransportMode(dshowCapture.nativeDevice, command);
                dshowCapture.isBusy = false;
            }
            catch (Exception ex)
            {
                dshowCapture.OnRenderingError(ex);
            }
            finally
            {
                if (obj != null)
                    Monitor.Exit(obj);
            }
        }

        /// <summary>
        /// The write-back worker queued by WriteFileToDevice: under syncRoot the native side plays
        /// outputFilePath into the chosen device until all of it is written, then isBusy clears. A
        /// failed write goes back to the preview (as StartDeviceWork does) and to OnRenderingError.
        /// </summary>
        static unsafe void WriteFileWork(object h)
        {
            DShowCapture dshowCapture = (DShowCapture)h;
            object obj = dshowCapture.syncRoot;
            if (obj != null)
                Monitor.Enter(obj);
            try
            {
                if (dshowCapture.nativeDevice != null)
                    global::Module1.WriteFileToCaptureDevice(dshowCapture.nativeDevice, dshowCapture.outputFilePath);
                dshowCapture.isBusy = false;
            }
            catch (Exception ex)
            {
                dshowCapture.outputFilePath = null;
                StartDeviceWork(h);
                dshowCapture.OnRenderingError(ex);
            }
            finally
            {
                if (obj != null)
                    Monitor.Exit(obj);
            }
        }

        /// <summary>
        /// The mode the device's transport reports, through the command table; Indetermination
        /// without a device, without a transport or for a number the table does not hold.
        /// </summary>
        public unsafe CaptureDeviceMode GetCaptureDeviceMode()
        {
            if (this.nativeDevice == null)
                return CaptureDeviceMode.Indetermination;
            int index = commandTable.IndexOfValue(global::Module1.GetCaptureTransportMode(this.nativeDevice));
            return index >= 0 ? commandTable.Keys[index] : CaptureDeviceMode.Indetermination;
        }

        public unsafe void GetAudioSetting(AudioSetting* setting)
        {
            if (this.nativeDevice != null)
                global::Module1.GetCaptureAudioSetting(this.nativeDevice, setting);
        }

        /// <summary>
        /// A video device records through AVI Mux; nothing else has a known format.
        /// </summary>
        public CaptureOutputFormat GetOutputFormat()
        {
            return this.choosedVideoDevice != null ? CaptureOutputFormat.avi : CaptureOutputFormat.unknown;
        }

        /// <summary>
        /// A chosen video device's frames are drawn from the output texture.
        /// </summary>
        public CapturePreviewVideoRenderFormat GetPreviewVideoRenderFormat()
        {
            return this.choosedVideoDevice != null ? CapturePreviewVideoRenderFormat.standard : CapturePreviewVideoRenderFormat.unknown;
        }
    }

    public partial class DShowPlayer
    {
        /// <summary>
        /// The colour format of the decoded frames; unknown until a source is opened.
        /// </summary>
        public ColorFmt mediaFormat = ColorFmt.unknown;

        /// <summary>
        /// Lets go of the native objects and the audio packet and marks the player closed.
        /// </summary>
        unsafe void clearInstanceResource()
        {
            releaseGraph();
            if (this.audioPacket != null)
            {
                this.audioPacket.Dispose();
                this.audioPacket = null;
            }
            this.playerContext = null;
            this.handleValue = null;
            this.joHandle = null;
            this.audioRenderer = null;
            this.syncController = null;
            this.subtitleRenderer = null;
            this.videoPipeline = null;
            this.audioStream = null;
            this.audioSink = null;
            this.isOpened = false;
            this.isPlaying = false;
        }
    }

    public partial class DXVADecoderH264Managed
    {
        unsafe void Dispose(bool disposing)
        {
            if (this.decoder != null)
            {
                global::Module1.FreeHeap(this.decoder);
                this.decoder = null;
            }
        }
    }

    public partial class AudioDequeManaged
    {
        unsafe void Dispose(bool disposing)
        {
            if (m_dq != null)
            {
                Module1.DestroyDeque(m_dq);
                m_dq = null;
            }
        }
    }
}
