using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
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
}
