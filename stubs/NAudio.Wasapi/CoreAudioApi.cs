// Stand-in for NAudio.Wasapi (namespace NAudio.CoreAudioApi). WASAPI is Windows' audio device API,
// and the real package throws DllNotFoundException for ole32.dll under Mono. While the environment
// variable STADIA_AUDIO_IN names a WAV file there is one capture device, which plays that file's
// samples (read by NAudio.Core's WaveFileReader) in blocks of about 100 ms at real-time pace;
// otherwise there is no device.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using NAudio.Wave;

namespace NAudio.CoreAudioApi
{
    public enum DataFlow { Render, Capture, All }

    public enum DeviceState { Active = 1 }

    public class MMDevice
    {
        internal string fileName;

        public DataFlow DataFlow { get { return DataFlow.Capture; } }

        public string FriendlyName { get { return "LTC file " + fileName; } }
    }

    public class MMDeviceEnumerator
    {
        public IEnumerable<MMDevice> EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState dwStateMask)
        {
            string fileName = Environment.GetEnvironmentVariable("STADIA_AUDIO_IN");
            if (!string.IsNullOrEmpty(fileName) && dataFlow != DataFlow.Render)
            {
                yield return new MMDevice { fileName = fileName };
            }
        }
    }

    public class WasapiCapture : IDisposable
    {
        readonly MMDevice device;
        Thread captureThread;
        volatile bool recording;

        public WasapiCapture(MMDevice captureDevice)
        {
            device = captureDevice;
        }

        public WaveFormat WaveFormat { get; set; }

        public event EventHandler<WaveInEventArgs> DataAvailable;

        public void StartRecording()
        {
            recording = true;
            captureThread = new Thread(Capture) { IsBackground = true };
            captureThread.Start();
        }

        void Capture()
        {
            using (WaveFileReader reader = new WaveFileReader(device.fileName))
            {
                int bytesPerSecond = reader.WaveFormat.AverageBytesPerSecond;
                byte[] buffer = new byte[bytesPerSecond / 10 / reader.WaveFormat.BlockAlign * reader.WaveFormat.BlockAlign];
                Stopwatch clock = Stopwatch.StartNew();
                long played = 0;
                int read;
                while (recording && (read = reader.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // A block is handed on once the time it takes to play has passed.
                    played += read;
                    long wait = played * 1000 / bytesPerSecond - clock.ElapsedMilliseconds;
                    if (wait > 0)
                    {
                        Thread.Sleep((int)wait);
                    }
                    DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, read));
                }
            }
        }

        public void StopRecording()
        {
            recording = false;
            if (captureThread != null && captureThread != Thread.CurrentThread)
            {
                captureThread.Join();
            }
        }

        public void Dispose()
        {
            StopRecording();
        }
    }
}
