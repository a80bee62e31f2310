/*
 * The rest of DXVASchedule: whether one more decoder may take a hardware (DXVA) transfer slot.
 */
using System.Collections.Generic;

namespace AudioPlayback
{
    public partial class DXVASchedule
    {
        /// <summary>
        /// A booking weighs 1, or decoderWeight for a full-HD stream (more on GPUs that decode
        /// full HD slowly). obj may book (or rebook) when the weight of the other bookings plus its
        /// own stays within MaxDecoderCount.
        /// </summary>
        public bool isAvailable(object obj, bool is_full_hd)
        {
            int load = 0;
            foreach (KeyValuePair<object, bool> booking in bookingDic)
            {
                if (booking.Key != obj)
                {
                    load += booking.Value ? decoderWeight : 1;
                }
            }
            return load + (is_full_hd ? decoderWeight : 1) <= maxDecoderCount;
        }
    }
}
