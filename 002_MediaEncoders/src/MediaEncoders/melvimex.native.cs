/*
 * The members the capture, player, decoder and deque classes call and do not hold: the capture
 * command worker, the player's media format and release, and the Dispose(bool) of the decoder
 * and the deque.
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
        static unsafe void csm(object h)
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
                    global::Module1.cqe(dshowCapture.nativeDevice, command);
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
    }

    public partial class DShowPlayer
    {
        /// <summary>
        /// The colour format of the decoded frames; unknown until a source is opened.
        /// </summary>
        ColorFmt mediaFormat = ColorFmt.unknown;

        /// <summary>
        /// Lets go of the native objects and the audio packet and marks the player closed.
        /// </summary>
        unsafe void clearInstanceResource()
        {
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
                global::Module1.cqw(this.decoder);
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
