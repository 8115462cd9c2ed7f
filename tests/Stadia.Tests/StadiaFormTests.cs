using System;
using System.Diagnostics;
using System.Drawing;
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
        public void WindowStartsTheRadioLinkAndStopsItOnClose()
        {
            StadiaForm form = new StadiaForm();
            form.Show();
            Thread readThread = (Thread)typeof(RadioPortChat).GetField("readThread", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Assert.Same(form, RadioPortChat.mainform);
            Assert.True(readThread.IsAlive);

            form.Close();
            Assert.False(readThread.IsAlive);
            Assert.False(RadioPortChat.commsActive);
        }

        [Fact]
        public void EveryBitmapLoadsFromTheResources()
        {
            PropertyInfo[] bitmaps = typeof(Properties.Resources).GetProperties(BindingFlags.NonPublic | BindingFlags.Static)
                .Where(p => p.PropertyType == typeof(Bitmap)).ToArray();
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
                Application.DoEvents();
                Thread.Sleep(10);
            }
            Assert.True(condition());
        }
    }
}
