using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using Stadia;
using Xunit;

namespace Stadia.Tests
{
    /// <summary>
    /// Runs against the radio module stand-in that stubs/run starts, with its default settings.
    /// </summary>
    public class RadioPortChatTests
    {
        const int ModuleProfile = 2;
        const int ModuleRFChannel = 108;

        static bool Shows(StadiaForm form, byte[] payload)
        {
            string hex = BitConverter.ToString(payload).Replace("-", "");
            return form.receivedList.Items.Cast<string>().Any(line => line.EndsWith(" " + hex));
        }

        [Fact]
        public void LinkProbesTransmitsAndCommandsTheModule()
        {
            StadiaForm form = new StadiaForm();
            form.Show();
            try
            {
                Assert.True(RadioPortChat.commsActive);
                Assert.NotEqual("", RadioPortChat.portName);
                Wait.Until(() => form.g_radioRFChannel == ModuleRFChannel);
                Assert.Equal(ModuleProfile, form.g_radioProfile);
                Assert.Equal(3, form.g_radioMultiplier);

                foreach (byte[] payload in new[] { new byte[] { 0x11, 0x22 }, new byte[] { 0xA0, 0xB1, 0xC2, 0xD3 } })
                {
                    RadioPortChat.awaitingWurthSendResponse = true;
                    RadioPortChat.wurthTransmitMessage(payload, payload.Length);
                    Wait.Until(() => !RadioPortChat.awaitingWurthSendResponse && Shows(form, payload));
                }

                form.g_radioRFChannel = 0;
                RadioPortChat.wurthCommandMessage(new byte[] { 0x02, 0x0A, 0x01, 0x20 }, 4);
                Wait.Until(() => form.g_radioRFChannel == ModuleRFChannel);
            }
            finally
            {
                form.Close();
            }
            Assert.False(RadioPortChat.commsActive);
            // With the port closed, a write would throw.
            RadioPortChat.wurthTransmitMessage(new byte[] { 0x11 }, 1);
        }

        [Fact]
        public void LosingThePortClosesTheLink()
        {
            StadiaForm form = new StadiaForm();
            form.Show();
            try
            {
                Assert.True(RadioPortChat.commsActive);
                SerialPort port = (SerialPort)typeof(RadioPortChat).GetField("_serialPort", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                port.Close();
                Wait.Until(() => !RadioPortChat.commsActive && form.statusLabel.Text.Contains("No Device Found"));
            }
            finally
            {
                form.Close();
            }
        }

        static byte[] Frame(byte command, params byte[] payload)
        {
            byte[] frame = new byte[] { 0x02, command, (byte)payload.Length }.Concat(payload).Concat(new byte[] { 0 }).ToArray();
            frame[frame.Length - 1] = RadioPortChat.Get_CRC8(frame, frame.Length - 1);
            return frame;
        }

        [Fact]
        public void DecodeKeepsTheFrameRules()
        {
            StadiaForm form = new StadiaForm();
            // A handle lets the list take received messages without the load starting the link.
            Assert.NotEqual(IntPtr.Zero, form.Handle);
            RadioPortChat.mainform = form;
            TextWriter console = Console.Out;
            StringWriter log = new StringWriter();
            Console.SetOut(log);
            try
            {
                byte[] badStart = Frame(0x40, 0x00);
                badStart[0] = 0x03;
                Assert.Equal(-1, RadioPortChat.attemptWurthTransportDecode(badStart, badStart.Length));
                byte[] badChecksum = Frame(0x40, 0x00);
                badChecksum[4] ^= 0xFF;
                Assert.Equal(-1, RadioPortChat.attemptWurthTransportDecode(badChecksum, badChecksum.Length));
                Assert.Equal(0, RadioPortChat.attemptWurthTransportDecode(Frame(0x81, 0x01, 0x02, 0x50), 5));

                RadioPortChat.awaitingWurthSendResponse = true;
                Assert.Equal(5, RadioPortChat.attemptWurthTransportDecode(Frame(0x40, 0x07), 5));
                Assert.False(RadioPortChat.awaitingWurthSendResponse);
                Assert.Contains("Data Send Failed", log.ToString());

                form.g_radioMultiplier = 3;
                Assert.Equal(6, RadioPortChat.attemptWurthTransportDecode(Frame(0x4A, 0x00, 0x00), 6));
                Assert.Equal(1, form.g_radioMultiplier);

                Assert.Equal(8, RadioPortChat.attemptWurthTransportDecode(Frame(0x81, 0xAA, 0xBB, 0xCC, 0x50), 8));
                Wait.Until(() => Shows(form, new byte[] { 0xAA, 0xBB, 0xCC }));
            }
            finally
            {
                Console.SetOut(console);
                form.Dispose();
            }
        }
    }
}
