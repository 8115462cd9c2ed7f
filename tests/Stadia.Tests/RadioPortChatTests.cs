using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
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
            // Matches the payload as a list line ending in a space and its upper-case hex with no
            // dashes, e.g. {0x11, 0x22} must end in " 1122".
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
                // The link queries the module after opening, so these values arrive later and must
                // be waited for.
                Wait.Until(() => form.g_radioRFChannel == ModuleRFChannel);
                Assert.Equal(ModuleProfile, form.g_radioProfile);
                Assert.Equal(3, form.g_radioMultiplier);

                foreach (byte[] payload in new[] { new byte[] { 0x11, 0x22 }, new byte[] { 0xA0, 0xB1, 0xC2, 0xD3 } })
                {
                    // Set before sending so the wait below passes only once the module's reply has
                    // cleared it.
                    RadioPortChat.awaitingWurthSendResponse = true;
                    RadioPortChat.wurthTransmitMessage(payload, payload.Length);
                    Wait.Until(() => !RadioPortChat.awaitingWurthSendResponse && Shows(form, payload));
                }

                // Zeroed so the wait below can only pass when the command's reply sets the channel
                // again.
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
                // Closing the private port from outside stands in for the device going away.
                SerialPort port = (SerialPort)typeof(RadioPortChat).GetField("_serialPort", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                port.Close();
                Wait.Until(() => !RadioPortChat.commsActive && form.statusLabel.Text.Contains("No Device Found"));
            }
            finally
            {
                form.Close();
            }
        }

        [DllImport("libc")]
        static extern int open(string path, int flags);
        [DllImport("libc")]
        static extern int tcflow(int fd, int action);
        [DllImport("libc")]
        static extern int close(int fd);

        [Fact]
        public void ProbeClosesAPortThatTakesNoWrites()
        {
            // TCOOFF (0) suspends output on the module's port until TCOON (1), so writes time out.
            string modulePort = Environment.GetEnvironmentVariable("STADIA_RADIO_PORT") ?? "/dev/ttyUSB0";
            int fd = open(modulePort, 0x102);   // O_RDWR | O_NOCTTY
            tcflow(fd, 0);
            try
            {
                // An empty name means no port answered the probe, and the link must stay down.
                Assert.Equal("", RadioPortChat.FindWurthPortName());
                Assert.False(RadioPortChat.commsActive);
            }
            finally
            {
                tcflow(fd, 1);
                close(fd);
            }
        }

        [Fact]
        public void ReadDecodesAFrameThatFollowsATailInTheSameRead()
        {
            // A pseudo-terminal pair of the test's own: the read thread reads one end, and the
            // test writes the other.
            string ends = Path.Combine(Path.GetTempPath(), "stadia-pty-" + Guid.NewGuid());
            Process socat = Process.Start("socat", "pty,rawer,link=" + ends + "-link pty,rawer,link=" + ends + "-test");
            StadiaForm form = new StadiaForm();
            // Creating the handle without Show lets the list take messages while Load never opens
            // a port.
            Assert.NotEqual(IntPtr.Zero, form.Handle);
            SerialPort link = new SerialPort(ends + "-link", 115200);
            SerialPort test = new SerialPort(ends + "-test", 115200);
            try
            {
                Wait.Until(() => File.Exists(ends + "-link") && File.Exists(ends + "-test"));
                link.Open();
                test.Open();
                // The pseudo-terminal end must be in place before thread_init, since the read
                // thread reads this field.
                typeof(RadioPortChat).GetField("_serialPort", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, link);
                RadioPortChat.thread_init(form);
                RadioPortChat.commsActive = true;
                // The 13-byte factory settings reply comes in two reads, and the second also
                // holds a whole 8-byte data packet.
                byte[] frames = Frame(0x4A, 0x3D, 0x2C, 0x1B, 0x0A, 0x02, 0x01, 0x00, 0, 0).Concat(Frame(0x81, 0xAA, 0xBB, 0xCC, 0x50)).ToArray();
                // The first read stops 5 bytes into the 13-byte reply; the second write of 13
                // bytes is those 5 plus the whole 8-byte packet.
                test.Write(frames, 0, 8);
                // The pause lets the read thread take the first 8 bytes as a read of their own.
                Thread.Sleep(50);
                test.Write(frames, 8, 13);
                Wait.Until(() => Shows(form, new byte[] { 0xAA, 0xBB, 0xCC }));
            }
            finally
            {
                RadioPortChat.commsActive = false;
                RadioPortChat.thread_close();
                link.Close();
                test.Close();
                socat.Kill();
                form.Dispose();
            }
        }

        static byte[] Frame(byte command, params byte[] payload)
        {
            // Layout is 0x02, command, payload length, payload, CRC; e.g. Frame(0x40, 0x00) is
            // five bytes.
            byte[] frame = new byte[] { 0x02, command, (byte)payload.Length }.Concat(payload).Concat(new byte[] { 0 }).ToArray();
            // The CRC covers every byte before it.
            frame[frame.Length - 1] = RadioPortChat.Get_CRC8(frame, frame.Length - 1);
            return frame;
        }

        [Fact]
        public void DecodeKeepsTheFrameRules()
        {
            StadiaForm form = new StadiaForm();
            // A handle lets the list take received messages without the load starting the link.
            Assert.NotEqual(IntPtr.Zero, form.Handle);
            // Decoded messages go to mainform, which is otherwise set only when the link starts.
            RadioPortChat.mainform = form;
            TextWriter console = Console.Out;
            StringWriter log = new StringWriter();
            // Captured so the send failure message can be checked; restored in the finally so
            // later tests keep their output.
            Console.SetOut(log);
            try
            {
                byte[] badStart = Frame(0x40, 0x00);
                badStart[0] = 0x03;
                Assert.Equal(-1, RadioPortChat.attemptWurthTransportDecode(badStart, badStart.Length));
                byte[] badChecksum = Frame(0x40, 0x00);
                // Index 4 is the CRC of a five-byte frame; flipping all its bits can never leave
                // it matching.
                badChecksum[4] ^= 0xFF;
                Assert.Equal(-1, RadioPortChat.attemptWurthTransportDecode(badChecksum, badChecksum.Length));
                // Only 5 of the 7 bytes are given, so an incomplete frame consumes nothing.
                Assert.Equal(0, RadioPortChat.attemptWurthTransportDecode(Frame(0x81, 0x01, 0x02, 0x50), 5));

                RadioPortChat.awaitingWurthSendResponse = true;
                // The return is the number of bytes consumed, here the whole five-byte frame.
                Assert.Equal(5, RadioPortChat.attemptWurthTransportDecode(Frame(0x40, 0x07), 5));
                Assert.False(RadioPortChat.awaitingWurthSendResponse);
                Assert.Contains("Data Send Failed", log.ToString());

                // Set away from 1 so the reset by the settings reply shows.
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
