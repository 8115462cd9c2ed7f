// Stand-in for the radio module, a serial device. It talks on one end of a socat pseudo-terminal
// pair whose other end the program opens as its serial port (stubs/run sets both up), with the
// module's framing: 0x02, a command byte, a payload length L, L payload bytes, then the XOR of
// every byte before. It answers a get request (0x0A) for the firmware version, the factory
// settings, the radio profile or the RF channel, and a radio frame (0x00) with an ack (0x40) and
// then, as the remote unit answering over the air, a data packet (0x81) with the same payload and
// a signal-strength byte. Anything else gets no answer.
// Usage: RadioModule.exe PORT [PROFILE [RF_CHANNEL [FIRMWARE [SERIAL]]]]
// Defaults: profile 2, RF channel 108, firmware 1.4.2, serial number 0A1B2C3D (hex).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RadioModule
{
    class Program
    {
        static FileStream port;

        static void Main(string[] args)
        {
            byte profile = byte.Parse(args.Length > 1 ? args[1] : "2");
            byte channel = byte.Parse(args.Length > 2 ? args[2] : "108");
            // The firmware version and the serial number go out lowest byte first.
            byte[] firmware = (args.Length > 3 ? args[3] : "1.4.2").Split('.').Select(byte.Parse).Reverse().ToArray();
            byte[] serial = BitConverter.GetBytes(Convert.ToUInt32(args.Length > 4 ? args[4] : "0A1B2C3D", 16));
            byte[] hardware = { 2, 1, 0 };

            port = new FileStream(args[0], FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
            List<byte> received = new List<byte>();
            byte[] chunk = new byte[256];
            int read;
            while ((read = port.Read(chunk, 0, chunk.Length)) > 0)
            {
                received.AddRange(chunk.Take(read));
                while (received.Count > 0)
                {
                    if (received[0] != 0x02)
                    {
                        received.RemoveAt(0);
                        continue;
                    }
                    if (received.Count < 3 || received.Count < received[2] + 4)
                    {
                        break;
                    }
                    byte[] frame = received.Take(received[2] + 4).ToArray();
                    received.RemoveRange(0, frame.Length);
                    Console.WriteLine("radio module got {0}", BitConverter.ToString(frame));
                    if (Checksum(frame, frame.Length - 1) != frame[frame.Length - 1])
                    {
                        continue;
                    }
                    byte[] payload = frame.Skip(3).Take(frame[2]).ToArray();
                    if (frame[1] == 0x00)
                    {
                        Send(0x40, 0x00);
                        Send(0x81, payload.Concat(new byte[] { 0x50 }).ToArray());
                    }
                    else if (frame[1] == 0x0A && payload.Length == 1)
                    {
                        switch (payload[0])
                        {
                            case 0x21:
                                Send(0x4A, new byte[] { 0x00 }.Concat(firmware).ToArray());
                                break;
                            case 0x01:
                                Send(0x4A, new byte[] { 0x00 }.Concat(serial).Concat(hardware).Concat(new byte[] { 0x00 }).ToArray());
                                break;
                            case 0x03:
                                Send(0x4A, 0x00, profile);
                                break;
                            case 0x20:
                                Send(0x4A, 0x00, channel);
                                break;
                        }
                    }
                }
            }
        }

        static void Send(byte command, params byte[] payload)
        {
            byte[] frame = new byte[] { 0x02, command, (byte)payload.Length }.Concat(payload).Concat(new byte[] { 0 }).ToArray();
            frame[frame.Length - 1] = Checksum(frame, frame.Length - 1);
            port.Write(frame, 0, frame.Length);
            port.Flush();
        }

        static byte Checksum(byte[] frame, int len)
        {
            return frame.Take(len).Aggregate((byte)0, (crc, b) => (byte)(crc ^ b));
        }
    }
}
