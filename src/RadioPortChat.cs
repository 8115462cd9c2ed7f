/*
 * Talks to a radio module over a serial port using framed binary messages. Each frame is a 0x02
 * start byte, a command byte, a payload length, the payload and a one-byte XOR of every byte
 * before it. A background thread started by thread_init polls the port every 10 ms and gathers
 * bytes in read_inbuf. It hands the buffered bytes to attemptWurthTransportDecode, which reports
 * how many bytes a whole frame used, or says to wait or to discard. FindWurthPortName needs that
 * thread to decode the module's reply to move portProbe from 1 to 2, so thread_init has to run
 * before port_init. Received radio data goes to mainform.decodeReceivedMessage, and outgoing
 * frames are built by wurthTransmitMessage and wurthCommandMessage under one lock.
 */
using System;
using System.Windows.Forms;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;

namespace Stadia
{
    public class RadioPortChat
    {
        /// <summary>
        /// Loop flag for Read; thread_close clears it so the loop ends on its next pass.
        /// </summary>
        static bool _continue;
        /// <summary>
        /// One port object shared by the probe, the Read thread and both send methods;
        /// FindWurthPortName replaces it on each call and leaves its PortName on the found port for
        /// port_init to open.
        /// </summary>
        static SerialPort _serialPort;
        static Thread readThread;
        public static string portName;
        public static StadiaForm mainform;
        /// <summary>
        /// Size of both receive buffers; the read in Read is limited so copies never go past it.
        /// </summary>
        const int PR_SIZE = 2048;
        /// <summary>
        /// While false, the Read thread skips the port and both send methods return without
        /// writing; the probe sets it only for each port's 200 ms reply window.
        /// </summary>
        public static bool commsActive = false;
        /// <summary>
        /// Probe state: 1 while FindWurthPortName waits for a reply, 2 once the decoder has seen a
        /// 4-byte 0x4A reply in that state, 0 after a probe that found nothing.
        /// </summary>
        static int portProbe = 0;
        /// <summary>
        /// Cleared when a 0x40 send acknowledgement is decoded.
        /// </summary>
        public static bool awaitingWurthSendResponse = false;
        /// <summary>
        /// Bytes from the latest port read that have not yet been through a decode.
        /// </summary>
        static int read_len;
        /// <summary>
        /// Count of bytes held in read_inbuf, which is also where the next read is copied; Read
        /// decodes frames starting at index 0.
        /// </summary>
        static int read_pos;
        static byte[] read_inbuf = new byte[PR_SIZE];
        /// <summary>
        /// Serializes the two send methods so their frames are not interleaved on the port.
        /// </summary>
        static object wurthWriteLock = new object();
        /// <summary>
        /// Starts the Read loop; it must run before port_init, because the port probe relies on
        /// this thread to decode the module's reply.
        /// </summary>
        public static void thread_init(StadiaForm inForm)
        {
            _continue = true;
            readThread = new Thread(Read);
            readThread.Start();
            mainform = inForm;
        }

        /// <summary>
        /// Stops the Read loop and blocks until Read returns.
        /// </summary>
        public static void thread_close()
        {
            _continue = false;
            readThread.Join();
        }
        /// <summary>
        /// Finds the module's port, opens it with a zero read timeout and sends four command frames
        /// (command 0x0A, one payload byte) 10 ms apart; any replies come in through the Read
        /// thread.
        /// </summary>
        public static void port_init()
        {
            FindWurthPortName();
            if (portName == "")
                return;
            _serialPort.ReadTimeout = 0;
            // Wipes bytes left over from the probe so the first decode starts on fresh data.
            for (int i = 0; i < PR_SIZE; ++i) read_inbuf[i] = 0x00;

            read_len = 0;
            read_pos = 0;
            _serialPort.Open();
            commsActive = true;
            byte[] txbuf = new byte[128];
            txbuf[0]=0x02;
            txbuf[1]=0x0A;
            txbuf[2]=0x01;
            txbuf[3]=0x21;
            // The checksum is the XOR of bytes 0 to 3: 0x02 ^ 0x0A = 0x08, ^ 0x01 = 0x09, ^ 0x21 =
            // 0x28.
            txbuf[4] = Get_CRC8(txbuf, 4);
            _serialPort.Write(txbuf, 0, 5);
            Thread.Sleep(10);
            // Only the payload byte changes between frames, so the checksum is worked out again
            // before each write.
            txbuf[3]=0x01;
            txbuf[4] = Get_CRC8(txbuf, 4);
            _serialPort.Write(txbuf, 0, 5);
            Thread.Sleep(10);
            txbuf[3]=0x03;
            txbuf[4] = Get_CRC8(txbuf, 4);
            _serialPort.Write(txbuf, 0, 5);
            Thread.Sleep(10);
            txbuf[3]=0x20;
            txbuf[4] = Get_CRC8(txbuf, 4);
            _serialPort.Write(txbuf, 0, 5);
        }

        /// <summary>
        /// Closes the port only when it is marked active, so a repeated call or a call after a
        /// failed probe leaves the port alone.
        /// </summary>
        public static void port_close()
        {
            if (commsActive)
            {
                commsActive = false;
                _serialPort.Close();
            }
            Console.WriteLine("Port connection closed");
        }
        /// <summary>
        /// Body of the reader thread: each 10 ms pass copies up to 64 new bytes onto the end of
        /// read_inbuf, then decodes from the start of the buffer until it needs more data or the
        /// new bytes are used up.
        /// </summary>
        public static void Read()
        {
            int result, i;
            byte[] inbuf = new byte[PR_SIZE];
            string cs;
            Stopwatch portTime = new Stopwatch();

            while (_continue)
            {
                if (commsActive)
                {

                    try
                    {
                        if (_serialPort.BytesToRead > 0)
                        {
                            // A full buffer in which no frame was found is dropped by writing from
                            // the start again.
                            if (read_pos >= PR_SIZE)
                            {
                                read_pos = 0;
                            }
                            // At most 64 bytes, and never more than the room left, so the copy
                            // below stays inside read_inbuf; for example read_pos 2000 allows 48.
                            read_len = _serialPort.Read(inbuf, 0, Math.Min(64, PR_SIZE - read_pos));

                            for (i = 0; i < read_len; i++)
                            {
                                read_inbuf[read_pos + i] = inbuf[i];
                            }
                            Console.WriteLine("read_len=" + read_len.ToString() + " read_pos=" + read_pos.ToString());
                            cs = "";
                            // Logs two bytes past the new data as well, stopping at the buffer
                            // end.
                            for (i = 0; (i < read_len + 2) && (read_pos + i < PR_SIZE); i++)
                            {
                                cs += (read_inbuf[read_pos + i].ToString("X2"));
                            }
                            Console.WriteLine("read data {0}+2 from read_len:{1}", cs, read_len);
                            read_pos += read_len;
                        }
                        else
                        {
                            // With nothing new, a partial frame left for more than 200 ms since
                            // portTime was last restarted is thrown away, so a lost byte cannot
                            // hold up decoding.
                            read_len = 0;
                            if ((read_pos > 0) && (portTime.ElapsedMilliseconds > 200))
                            {
                                read_pos = 0;
                                portTime.Reset();
                            }
                        }
                        // Decodes the whole buffer, not just the new bytes, because one frame can
                        // arrive over several reads.
                        while (read_len > 0)
                        {  
                            result = attemptWurthTransportDecode(read_inbuf, read_pos);
                            if (result < 0)
                            {
                                // A missing start byte or a bad checksum empties the buffer,
                                // dropping everything received so far.
                                if (result == -1)
                                {
                                    cs = "";
                                    for (i = 0; (i < read_len) && (read_pos + i < PR_SIZE); i++)
                                    {
                                        cs += (read_inbuf[read_pos + i].ToString("X2"));
                                    }
                                    Console.WriteLine("Invalid data to discard {0}", cs);
                                    read_len = 0;
                                    read_pos = 0;
                                    portTime.Restart();
                                }

                                break;
                            }
                            else if (result == 0)
                            {   //valid rf not yet received, but some stuf on port.
                                portTime.Restart();
                                break;
                            }
                            else if (result > 0)
                            {   // have a packet of some sort.
                                // Clamped so the shift below cannot read past the buffered bytes.
                                if (result > read_pos)
                                {
                                    result = read_pos;
                                }
                                for (i = 0; i < read_pos - result; i++)
                                {   //move remaining data to start of buffer
                                    read_inbuf[i] = read_inbuf[i + result];
                                }
                                read_pos -= (result);   //less the len from the write point
                                // The frame can begin with bytes from an earlier read, so the
                                // new bytes left are never more than the bytes left.
                                read_len = Math.Min(read_len, read_pos);   //the new bytes still to process
                                portTime.Restart();

                            }

                        }

                    }
                    catch (InvalidOperationException)
                    {
                        // SerialPort throws this when the port is used while closed; the form is
                        // told to disconnect.
                        mainform.comms_Disconnect();
                    }
                    catch (TimeoutException)
                    {
                    }
                    catch (UnauthorizedAccessException)
                    {
                        mainform.comms_Disconnect();
                        MessageBox.Show("No Device Found", "Connection Lost", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    }
                }

                // Pause between passes, which also sets how soon the loop sees _continue cleared.
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Looks for one frame at the start of srcbuf and returns -1 to discard (no 0x02 start or a
        /// checksum mismatch), 0 to wait for more bytes, or the number of bytes the frame used. A
        /// frame with payload length ulen takes ulen + 4 bytes, so 02 0A 01 21 28 uses 5. Command
        /// 0x81 carries radio data, 0x40 and 0x4A update state, and other commands are skipped by
        /// their length.
        /// </summary>
        public static int attemptWurthTransportDecode(byte[] srcbuf, int len)
        {
            int ulen;
            int i,p,x,pp;

            string cs = "";

            for (i = 0; i < len; i++)
            {
                cs += (srcbuf[i].ToString("X2"));
            }
            Console.WriteLine("wurth gets {0} bytes:{1}", len, cs);
            cs = "";
            if (srcbuf[0] != 0x02)
            {
                return -1;   //start code missing
            }
            // The length sits at index 2, so at least three bytes are needed to read it.
            if ((len < 3))
            {
                return 0;   // wait for more data
            }
            ulen = srcbuf[2];
            if ((ulen + 4) > len)
            {
                return 0;   // wait for more data
            }
            // The checksum covers the start, command and length bytes and the payload.
            if (srcbuf[ulen+3] != Get_CRC8(srcbuf, ulen+3))
            {
                for (i = 0; i < len; i++)
                {
                    cs += (srcbuf[i].ToString("X2"));
                }
                Console.WriteLine("Invalid checksum on Message {0}", cs);
                return -1;
            }
            switch (srcbuf[1])
            {
                case 0x40:   // data send ack command
                    // An ack byte of 0 means success; this reply is consumed as 5 bytes, which
                    // matches a one-byte payload.
                    awaitingWurthSendResponse = false;
                    if (srcbuf[3] != 0x00)
                    {
                        Console.WriteLine(mainform.getlcs() + "Data Send Failed. ACK={0}", srcbuf[3]);
                    }
                    return 5;      
                case 0x4A:
                    // 0x4A replies are told apart by payload length.
                    if (ulen == 9)
                    {
                        Console.WriteLine("Factory Settings - Serial Number {0}.{1}{2}{3} Hardware Version {4}.{5}.{6}", srcbuf[7].ToString("X2"), srcbuf[6].ToString("X2"), srcbuf[5].ToString("X2"), srcbuf[4].ToString("X2"), srcbuf[8].ToString("X2"), srcbuf[9].ToString("X2"), srcbuf[10].ToString("X2"));
                        return ulen + 4;
                    }
                    else if (ulen == 4)
                    {
                        // During the probe, the first 4-byte reply shows the module is on this
                        // port, and moving to 2 ends the search in FindWurthPortName.
                        if (portProbe == 1)
                        {
                            portProbe++;
                        }
                        else
                        {
                            Console.WriteLine("Firmware Version {0}.{1}.{2}", srcbuf[6], srcbuf[5], srcbuf[4]);
                        }
                        return ulen + 4;
                    }
                    else if (ulen == 2)
                    {
                        x = srcbuf[4];
                        // Values 0 to 5 are taken as a radio profile; any larger value is stored
                        // as the RF channel.
                        if ((x >= 0) && (x <= 5))
                        {
                            Console.WriteLine("Radio profile {0}", srcbuf[4]);
                            // Profile 0 sets a multiplier of 1; profiles 1 to 5 set 3.
                            if (srcbuf[4] == 0)
                            {
                                StadiaForm.g_ThisStadiaForm.g_radioMultiplier = 1;
                            }
                            else
                            {
                                StadiaForm.g_ThisStadiaForm.g_radioMultiplier = 3;
                            }
                            StadiaForm.g_ThisStadiaForm.g_radioProfile = srcbuf[4];
                        }
                        else
                        {
                            StadiaForm.g_ThisStadiaForm.g_radioRFChannel = x;
                            Console.WriteLine("Radio RF Channel {0}", StadiaForm.g_ThisStadiaForm.g_radioRFChannel);
                        }
                        return ulen + 4;
                    }
                    return ulen + 4;
                // Leaves the switch and carries on to the radio data path below.
                case 0x81:
                    break;
                default:
                    return ulen + 4;
            }
            // Got a data packet.
            for (int j = 0; j < len; j++)
            {
                cs += (srcbuf[j].ToString("X2"));
            }

            // The last payload byte gives the strength: its low 7 bits minus 128, so 0x50 (80) is
            // -48 dBm and 10 - 48/12 = 6 bars with integer division, while 0x00 gives -128 dBm and
            // 0 bars.
            p = -128 + (srcbuf[ulen + 2] & 0x7F);
            pp = 10 - (0 - p) / 12;
            Console.WriteLine("Valid Data Packet received strength {0}dBm ({1}Bars) len {2}:{3}", p, pp, ulen, cs);
            byte[] output = new byte[256];

            // Copies the payload without its last byte, the strength byte, into output.
            for (i = 0; i < (ulen - 1); i++)
            {
                output[i] = srcbuf[i + 3];
            }
            mainform.decodeReceivedMessage(output, ulen - 1);
            return ulen + 4;
        }

        /// <summary>
        /// XOR of the first len bytes; an empty range gives 0.
        /// </summary>
        public static byte Get_CRC8(byte[] bufP, int len)
        {
            byte crc = 0;
            int i;
            for (i = 0; i < len; i++)
            {
                crc ^= bufP[i];
            }
            return crc;
        }
        /// <summary>
        /// Sets up _serialPort, then for each port name opens it, sends a 0x0A request and leaves
        /// commsActive set for 200 ms so the Read thread can decode a reply. Busy or failing ports
        /// are skipped. On success the loop stops with PortName still on the found port, which
        /// port_init then opens.
        /// </summary>
        public static string FindWurthPortName()  // probe all ports for the radio module and return the comm portname or ""
        {
            portName = "";

            _serialPort = new SerialPort();
            _serialPort.PortName = "COM5";                      // Set your board COM
            _serialPort.BaudRate = 115200;
            _serialPort.Parity = Parity.None;
            _serialPort.DataBits = 8;
            _serialPort.StopBits = StopBits.One;
            _serialPort.Handshake = Handshake.None;
            _serialPort.ReadTimeout = 2000; //blocking. 0 = immediate return.
            _serialPort.WriteTimeout = 100;

            byte[] txbuf = new byte[128];
            txbuf[0] = 0x02;
            txbuf[1] = 0x0A;   //request firmware version
            txbuf[2] = 0x01;
            txbuf[3] = 0x21;
            txbuf[4] = Get_CRC8(txbuf, 4);
            portProbe=1;
            // This read timeout replaces the 2000 set above before any port is opened.
            _serialPort.ReadTimeout = 100; //blocking. 0 = immediate return.
            foreach (string s in SerialPort.GetPortNames())
            {
                Console.WriteLine("Wurth Checking Port {0}", s);
                // Each port starts with an empty buffer so leftovers from the previous port are
                // not decoded.
                for (int i = 0; i < PR_SIZE; ++i) read_inbuf[i] = 0x00;
                read_len = 0;
                read_pos = 0;
                _serialPort.PortName = s;
                try
                {
                    if (!_serialPort.IsOpen)
                    {
                        _serialPort.Open();
                    }
                    else
                    {
                        continue; //already in use
                    }
                }
                catch (System.IO.IOException)
                {
                    Console.WriteLine("WURTH System.IO.IOException: 'The parameter is incorrect' (probably incompatible baud speed)");
                    continue;
                }
                catch (System.UnauthorizedAccessException)
                {
                    Console.WriteLine("WURTH System.UnauthorizedAccessException: 'Access to the port '{0}' is denied.' (its already in use by somethign else)", s);
                    continue;
                }
                commsActive = true;
                try
                {
                    _serialPort.Write(txbuf, 0, 5);
                }
                // A port that opens but takes no write is closed below like one that does not
                // answer.
                catch (TimeoutException)
                {
                }
                catch (System.IO.IOException)
                {
                }
                // Reply window: the Read thread decodes whatever arrives during this sleep.
                Thread.Sleep(200); //Timeout
                commsActive = false;
                _serialPort.Close();
                // Checked after the port is closed; port_init opens it again later.
                if (portProbe == 2)
                {
                    portName = s;
                    Console.WriteLine("Device found on Port {0}", s);
                    break;
                }
            }
            // Resetting to 0 means a later 4-byte 0x4A reply is logged as a firmware version
            // instead of being counted.
            if (portProbe != 2) {
                portProbe = 0;
                Console.WriteLine("No Device found");
            }
            return portName;
        }

        /// <summary>
        /// Wraps len message bytes in a radio frame (0x02, 0x00, len, message, XOR) and writes len
        /// + 4 bytes, so len must be at most 124 to fit txbuf. Nothing is sent while the port is
        /// inactive.
        /// </summary>
        public static void wurthTransmitMessage(byte[] message, int len)
        {
            lock (wurthWriteLock)
            {
            byte[] txbuf = new byte[128];
            if (!commsActive){
                return ;
            }
            txbuf[0] = 0x02;
            txbuf[1] = 0x00;     // radio frame
            txbuf[2] = (byte)len;   // the length of the message
            for (int i = 0; i < len; i++)
            {
                txbuf[i + 3] = message[i];  // the actual message
            }
            txbuf[len+3] = Get_CRC8(txbuf, len+3);
            _serialPort.Write(txbuf, 0, len + 4);
            string cs = "";

            for (int j = 0; j <= len; j++)
            {
                cs += (txbuf[j].ToString("X2"));
            }
            Console.WriteLine("wurth Transmit message len {0} bytes:{1}", len + 1, cs);
            }
        }
        /// <summary>
        /// Sends a frame the caller has built, start byte included, with its XOR appended, so len +
        /// 1 bytes go out; len must be at most 127.
        /// </summary>
        public static void wurthCommandMessage(byte[] message, int len)
        {
            lock (wurthWriteLock)
            {
            byte[] txbuf = new byte[128];
            if (!commsActive){
                return ;
            }
            for (int i = 0; i < len; i++)
            {
                txbuf[i] = message[i];  // the actual message
            }
            txbuf[len] = Get_CRC8(txbuf, len);
            _serialPort.Write(txbuf, 0, len + 1);
            string cs = "";

            for (int j = 0; j <= len; j++)
            {
                cs += (txbuf[j].ToString("X2"));
            }
            Console.WriteLine("wurth command message len {0} bytes:{1}", len + 1, cs);
            }
        }

    }
}
