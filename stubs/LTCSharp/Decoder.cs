// Stand-in for LTCSharp, a C++/CLI wrapper around libltc that no registry serves. It hands on to
// Debian's libltc (package libltc11) through DllImport.
using System;
using System.Runtime.InteropServices;

namespace LTCSharp
{
    public class Timecode
    {
        public int Hours, Minutes, Seconds, Frame;
    }

    public class Frame
    {
        // libltc's LTCFrame: the 80 bits of one frame.
        readonly byte[] ltcFrame = new byte[10];

        internal Frame(byte[] frameExt)
        {
            Array.Copy(frameExt, ltcFrame, ltcFrame.Length);
        }

        public Timecode getTimecode()
        {
            // libltc's SMPTETimecode: timezone[6], years, months, days, hours, mins, secs, frame.
            byte[] stime = new byte[16];
            ltc_frame_to_time(stime, ltcFrame, 0);
            return new Timecode { Hours = stime[9], Minutes = stime[10], Seconds = stime[11], Frame = stime[12] };
        }

        [DllImport("libltc.so.11")]
        static extern void ltc_frame_to_time(byte[] stime, byte[] frame, int flags);
    }

    public class Decoder
    {
        readonly IntPtr decoder;

        /// <summary>
        /// libltc takes the audio samples per frame, sampleRate / fps, and a queue of queueSize frames.
        /// </summary>
        public Decoder(int sampleRate, int fps, int queueSize)
        {
            decoder = ltc_decoder_create(sampleRate / fps, queueSize);
        }

        /// <summary>
        /// buffer holds 8-bit unsigned mono samples.
        /// </summary>
        public void Write(byte[] buffer, int size, long posinfo)
        {
            ltc_decoder_write(decoder, buffer, (UIntPtr)size, posinfo);
        }

        public int GetQueueLength()
        {
            return ltc_decoder_queue_length(decoder);
        }

        public Frame Read()
        {
            // Room for libltc's LTCFrameExt, which starts with the LTCFrame.
            byte[] frameExt = new byte[1024];
            if (ltc_decoder_read(decoder, frameExt) == 0)
            {
                throw new InvalidOperationException("No LTC frame in the queue");
            }
            return new Frame(frameExt);
        }

        [DllImport("libltc.so.11")]
        static extern IntPtr ltc_decoder_create(int apv, int queue_size);

        [DllImport("libltc.so.11")]
        static extern void ltc_decoder_write(IntPtr d, byte[] buf, UIntPtr size, long posinfo);

        [DllImport("libltc.so.11")]
        static extern int ltc_decoder_queue_length(IntPtr d);

        [DllImport("libltc.so.11")]
        static extern int ltc_decoder_read(IntPtr d, byte[] frame);
    }
}
