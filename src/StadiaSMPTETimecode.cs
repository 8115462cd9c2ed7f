/*
 * Reads SMPTE linear timecode from an audio capture device and keeps the current position in
 * timecodeTime as milliseconds. The capture callback mixes each block down to mono and writes it
 * into the LTCSharp Decoder, while a separate Listen thread reads decoded frames back out. Both
 * take the decoder's lock, and Listen waits on it when the queue is empty so the callback can get
 * in. thread_init sets everything up, and thread_close stops capture before ending the thread.
 */
using System;
using System.Linq;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using LTCSharp;
using System.Threading;

namespace Stadia
{
    public class StadiaSMPTETimeCode
    {
        /// <summary>
        /// Set only once a capture device has been opened and Listen started.
        /// </summary>
        public static bool timecodeActive = false;
        /// <summary>
        /// Milliseconds built from hours, minutes, seconds and frame; Listen updates it only for a
        /// step of at most one frame from the previous decode.
        /// </summary>
        public static int timecodeTime = 0;
        /// <summary>
        /// Frame rate passed to the decoder; Listen counts 40 ms per frame at 25 and 33 ms for any
        /// other value.
        /// </summary>
        public static int timecodeFPS = 25;

        static bool _continue;
        static Thread listenThread;
        public static StadiaForm mainform;

        static MMDevice[] AudioDevices;
        static WasapiCapture waveIn = null;
        static Decoder FDecoder;
        /// <summary>
        /// Time of the last decoded frame, whether or not it was accepted.
        /// </summary>
        static int previousTick = 0;


        /// <summary>
        /// Returns without starting anything if there is no capture device or getwave fails;
        /// mainform and timecodeActive are set only when both succeed.
        /// </summary>
        public static void thread_init(StadiaForm inForm)
        {
            timecodeTime = 0;
            if (getAudioInputList() == 0)
            { //no input devices
                return;
            }
            if (!getwave(0))
            { //cant open wave device
                return;
            }

            _continue = true;
            listenThread = new Thread(Listen);
            listenThread.Start();
            mainform = inForm;
            timecodeActive = true;
        }

        public static void thread_close()
        {
            if (waveIn != null)
            {
                // Recording stops first so no more callbacks write into the decoder.
                waveIn.StopRecording();
                waveIn.Dispose();
            }
            timecodeActive = false;
            _continue = false;
            // There is no listen thread when thread_init found no capture device.
            if (listenThread != null)
            {
                listenThread.Join();
            }
        }
        /// <summary>
        /// Averages each 8-bit stereo pair into one mono byte, for example 200 and 100 give 150;
        /// adding as int keeps the sum 300 from wrapping before the division.
        /// </summary>
        static void waveIn_DataAvailable(object sender, WaveInEventArgs e)
        {
            lock (FDecoder)
            {
                byte[] buffer = new byte[e.BytesRecorded / 2];
                for (int i = 0; i < e.BytesRecorded / 2; i++)
                {
                    buffer[i] = (byte)((e.Buffer[i * 2] + e.Buffer[i * 2 + 1]) / 2);
                }
                FDecoder.Write(buffer, e.BytesRecorded / 2, 0);
            }
        }

        /// <summary>
        /// Stores every active endpoint, inputs and outputs alike, in AudioDevices and returns how
        /// many are capture devices.
        /// </summary>
        static int getAudioInputList()
        {
            AudioDevices = new MMDeviceEnumerator()
                .EnumerateAudioEndPoints(DataFlow.All, DeviceState.Active).ToArray();
            int inputCount = 0;
            foreach (MMDevice device in AudioDevices)
            {
                if (device.DataFlow == DataFlow.Capture)
                {
                    inputCount++;
                }
                Console.WriteLine((device.DataFlow == DataFlow.Capture ? "INPUT" : "OUTPUT") + ": " + device.FriendlyName);
            }
            return inputCount;
        }

        /// <summary>
        /// Skips outputs while counting capture devices to find the toUse-th one, so with [output,
        /// capture] and toUse 0 it stops at index 1. It needs at least toUse + 1 capture devices,
        /// and thread_init checks that for toUse 0. The 44.1 kHz 8-bit stereo format is what the
        /// downmix expects, since it reads bytes in pairs.
        /// </summary>
        static bool getwave(int toUse)
        {
            int deviceIndex = 0;

            foreach (MMDevice device in AudioDevices)
            {
                if (device.DataFlow != DataFlow.Capture)
                {
                    deviceIndex++;
                    continue;
                }
                if (toUse == 0)
                {
                    break;
                }
                toUse--;
                deviceIndex++;
            }
            MMDevice selectedDevice = AudioDevices[deviceIndex];
            Console.WriteLine("SELECTED:" + selectedDevice.FriendlyName);

            waveIn = new WasapiCapture(selectedDevice);
            waveIn.WaveFormat = new WaveFormat(44100, 8, 2); //stereo/8bit/44100  
            Console.WriteLine("Device format: " + waveIn.WaveFormat.ToString());

            FDecoder = new Decoder(waveIn.WaveFormat.SampleRate, timecodeFPS, 32);
            waveIn.DataAvailable += waveIn_DataAvailable;
            waveIn.StartRecording();

            return true;
        }


        public static void Listen()
        {
            int newTimecodeTime;

            while (_continue)
            { //listen thread
                lock (FDecoder)
                {
                    if (FDecoder.GetQueueLength() > 0)
                    {
                        try
                        {
                            Timecode tc = FDecoder.Read().getTimecode();
                            int frameTick = 33;

                            if (timecodeFPS == 25)
                            {
                                frameTick = 40;
                            }
                            // For example 01:02:03 frame 10 at 25 fps gives 3600000 + 120000 +
                            // 3000 + 400 = 3723400 ms.
                            newTimecodeTime = (tc.Hours * 3600000) + (tc.Minutes * 60000) + (tc.Seconds * 1000) + (tc.Frame * frameTick);
                            // Accepts the same time or a step of up to 43 ms, which is one frame
                            // (at 30 fps, frame 29 to the next second's frame 0 is 1000 - 957).
                            // After a jump the clock holds, but previousTick still moves, so the
                            // next frame in sequence is accepted.
                            if ((newTimecodeTime >= previousTick) && (newTimecodeTime <= (previousTick + 43)))
                            {
                                timecodeTime = newTimecodeTime;
                            }
                            previousTick = newTimecodeTime;
                            }
                        catch (Exception e)
                        {
                            // A decode error is logged and the loop carries on.
                            Console.Write(e);
                        }
                    }
                    else
                    {
                        // Lets go of the lock while it waits, so the capture thread can write.
                        Monitor.Wait(FDecoder, 10);
                    }
                }
            }
        }
    }
}
