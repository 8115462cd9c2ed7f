using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Stadia;
using Xunit;

namespace Stadia.Tests
{
    public class StadiaFormTests
    {
        [Fact]
        public void WindowStartsTheRadioLinkAndTimecodeAndStopsThemOnClose()
        {
            // The file is released before the form reads it, and the variable is cleared after
            // Show so later forms don't open it.
            StadiaSMPTETimeCodeTests.LtcWav audio = new StadiaSMPTETimeCodeTests.LtcWav().Silence(2000);
            audio.Dispose();
            Environment.SetEnvironmentVariable("STADIA_AUDIO_IN", audio.Path);
            StadiaForm form = new StadiaForm();
            form.Show();
            Environment.SetEnvironmentVariable("STADIA_AUDIO_IN", null);
            // References are taken before Close so the threads can still be checked afterwards.
            Thread readThread = (Thread)typeof(RadioPortChat).GetField("readThread", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Thread listenThread = (Thread)typeof(StadiaSMPTETimeCode).GetField("listenThread", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Assert.Same(form, RadioPortChat.mainform);
            Assert.True(readThread.IsAlive);
            Assert.True(listenThread.IsAlive);

            form.Close();
            File.Delete(audio.Path);
            // No wait here, so Close must end both threads before it returns.
            Assert.False(readThread.IsAlive);
            Assert.False(listenThread.IsAlive);
            Assert.False(RadioPortChat.commsActive);
            Assert.False(StadiaSMPTETimeCode.timecodeActive);
        }

        [Fact]
        public void EveryBitmapLoadsFromTheResources()
        {
            PropertyInfo[] bitmaps = typeof(Properties.Resources).GetProperties(BindingFlags.NonPublic | BindingFlags.Static)
                .Where(p => p.PropertyType == typeof(Bitmap)).ToArray();
            // A fixed count catches a bitmap added to or dropped from the resources.
            Assert.Equal(18, bitmaps.Length);
            foreach (PropertyInfo bitmap in bitmaps)
            {
                Assert.NotNull(bitmap.GetValue(null));
            }
        }
    }

    static class Wait
    {
        /// <summary>
        /// Pumps the window's messages until the condition holds, for at most five seconds.
        /// </summary>
        public static void Until(Func<bool> condition)
        {
            Stopwatch waited = Stopwatch.StartNew();
            while (!condition() && waited.ElapsedMilliseconds < 5000)
            {
                // Pumping runs updates sent to the window, which would never arrive if the thread
                // only slept.
                Application.DoEvents();
                Thread.Sleep(10);
            }
            // Checked once more so a timeout fails the test.
            Assert.True(condition());
        }
    }
}
