/*
 * Converts the text of an Intel HEX file into a flat byte array whose index is the absolute load
 * address. convert resets the shared parser state, then feeds every character to
 * hex_digit_process, which pairs hex digits into bytes and hands each one to byte_process, a state
 * machine that walks the fields of one record at a time. Extended segment (02) and extended linear
 * (04) records set a base that is added to later record addresses. Data records write into a 512
 * KiB buffer, and the result is trimmed to one past the highest address written.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Stadia
{
    public class hex2bin
    {
        /// <summary>
        /// One past the highest address written so far; convert trims the buffer to this length, so
        /// any gaps below it stay zero.
        /// </summary>
        private int binary_size;
        private byte[] binary;

        private bool errors;

        /// <summary>
        /// True after the high nibble of a byte has been read and the low nibble is still awaited.
        /// </summary>
        private bool hex_digit_state;
        private byte hex_byte;

        /// <summary>
        /// Record fields in the order they follow a ':'. COLON means the rest of the record is
        /// skipped until the next ':'. The EXT states read the two data bytes of 02 and 04 records.
        /// </summary>
        private enum byte_states
        {
            BYTE_STATES_COLON = 0, /* ':'   */
            BYTE_STATES_LINE_LEN,
            BYTE_STATES_ADDR_HI,
            BYTE_STATES_ADDR_LO,
            BYTE_STATES_RECORD_TYPE,
            BYTE_STATES_LINE_DATA,
            BYTE_STATES_CRC,

            BYTE_STATES_EXT_SEG_ADDR_HI,
            BYTE_STATES_EXT_SEG_ADDR_LO,
            BYTE_STATES_EXT_LIN_ADDR_HI,
            BYTE_STATES_EXT_LIN_ADDR_LO
        }

        private byte_states byte_state;
        /// <summary>
        /// Running sum of every byte of the current record, checksum included; a valid record
        /// leaves its low byte at zero.
        /// </summary>
        private uint line_sum;
        /// <summary>
        /// Added to every record address. It is set by a 02 or 04 record and kept for later lines
        /// until another such record replaces it.
        /// </summary>
        private uint line_base_addr;
        /// <summary>
        /// Data bytes still to be read in the current data record.
        /// </summary>
        private byte line_length;
        private uint line_addr;
        private byte line_record_type;

        public byte[] convert (string hex_file_contents)
        {
            // Each call starts with a fresh zeroed buffer and a base address of zero, so nothing
            // carries over from an earlier conversion.
            state_reset();

            if (binary == null)
            {
                return null;
            }

            errors = false;

            StringReader sr = new StringReader (hex_file_contents);
            while (true)
            {
                string line = sr.ReadLine();
                if (line == null)
                {
                    break;
                }
                // Line breaks mean nothing to the parser; records are split only by ':'
                // characters. An end-of-file record does not end this loop, so lines after it are
                // still parsed.
                foreach (char c in line)
                {
                    hex_digit_process (c);
                    // Conversion stops at the first line whose checksum fails, or at data past
                    // the buffer.
                    if (errors) return null;
                }
            }


            if (errors)
            {
                return null;
            }
            else
            {
                // For example, data written only at 0x0100 to 0x010F leaves binary_size at 0x110,
                // so bytes 0 to 0xFF are zero. With no data records the result is an empty array,
                // not null.
                Array.Resize<byte>(ref binary, binary_size);
                return binary;
            }
        }

        private void state_reset ()
        {
            binary_size = 0;
            binary = new byte[512 * 1024]; /* can store 512k in memory */
            hex_digit_state_reset ();
            byte_state = byte_states.BYTE_STATES_LINE_LEN;
            line_base_addr = 0;
        }

        private void hex_digit_state_reset ()
        {
            hex_digit_state = false;
            hex_byte = 0;
        }

        private void hex_digit_process (char digit)
        {
            /* Wait for a ':' */
            if (digit == ':')
            {
                // A ':' starts a record, so the sum, the field state and any half-read byte are
                // all cleared here.
                line_sum = 0;
                byte_state = byte_states.BYTE_STATES_LINE_LEN;
                hex_digit_state_reset();
                return;
            }

            /* Update hex_byte nibble */
            hex_byte |= hex_digit_to_byte (digit);

            /* Toggle  */
            hex_digit_state = !hex_digit_state;

            /* After the first nibble, move it to the high half */
            if (hex_digit_state)
            {
                // For "3F", '3' gives 0x03, which is shifted here to 0x30. 'F' then ORs in 0x0F to
                // give 0x3F, and that byte is passed on.
                hex_byte <<= 4;
                return;
            }

            /* Else we just got a byte, so process it */
            byte_process (hex_byte);

            hex_digit_state_reset ();
        }

        private byte hex_digit_to_byte (char digit)
        {
            // Lower-case letters map like upper-case ones, so 'c' and 'C' both give 12.
            digit = Char.ToUpper(digit);

            if (digit < 'A')
                return (byte)(digit - '0');
            else
                return (byte)((digit - 'A') + 10);
        }

        private void byte_process (byte b)
        {
            /* keep track of the sum of all the bytes in this line */

            line_sum += b;

            // The sum is updated before this switch, so the checksum byte is already counted when
            // the CRC state tests it.
            switch (byte_state)
            {
                case byte_states.BYTE_STATES_COLON:
                    /* Ignore until the next ':' */
                    break;

                case byte_states.BYTE_STATES_LINE_LEN:

                    /* Got the length of this line */
                    line_length = b;
                    byte_state = byte_states.BYTE_STATES_ADDR_HI;
                    line_addr = 0;
                    break;

                case byte_states.BYTE_STATES_ADDR_HI:

                    line_addr = b;
                    byte_state = byte_states.BYTE_STATES_ADDR_LO;
                    break;

                case byte_states.BYTE_STATES_ADDR_LO:

                    // For example, with a base of 0x10000, address bytes 0x12 0x34 give line_addr
                    // 0x11234.
                    line_addr <<= 8;
                    line_addr |= b;
					line_addr += line_base_addr; // factor in segment or linear extended base address, if any
                    byte_state = byte_states.BYTE_STATES_RECORD_TYPE;
                    break;

                case byte_states.BYTE_STATES_RECORD_TYPE:

                    line_record_type = b;

                    if (line_record_type == 0x00)
                    {
                        if (line_length > 0) // data record: 0, page/segment: 2, linear: 4
                        {
                            byte_state = byte_states.BYTE_STATES_LINE_DATA;
                        }
                        else
                        {
                            byte_state = byte_states.BYTE_STATES_CRC;
                        }
                    }
                    else if (line_record_type == 0x01) // end of file record
                    {
                        byte_state = byte_states.BYTE_STATES_CRC;
                    }
                    else if (line_record_type == 0x02) // segment addr reset
                    {
                        byte_state = byte_states.BYTE_STATES_EXT_SEG_ADDR_HI;
                    }
                    else if (line_record_type == 0x04)
                    {
                        byte_state = byte_states.BYTE_STATES_EXT_LIN_ADDR_HI;
                    }
                    else // start address records (03, 05) put nothing in the image
                    {
                        byte_state = byte_states.BYTE_STATES_COLON;
                    }
                    break;

                case byte_states.BYTE_STATES_LINE_DATA:

                    // Data past the end of the buffer fails the conversion.
                    if (line_addr >= binary.Length)
                    {
                        errors = true;
                        break;
                    }
                    // Bytes go to consecutive addresses from the record address. A later record at
                    // the same address overwrites the earlier data.
                    binary[line_addr++] = b;
                    if (line_addr > binary_size)
                    {
                        binary_size = (int)line_addr;
                    }

                    line_length--;

                    if (line_length == 0)
                    {
                        byte_state = byte_states.BYTE_STATES_CRC;
                    }
                    break;

                case byte_states.BYTE_STATES_CRC:

                    // For example, record bytes 01 00 00 00 01 sum to 0x02, so a checksum of 0xFE
                    // brings the sum to 0x100, whose low byte is zero.
                    if ((line_sum & 0x000000FF) != 0x00)
                    {
                        errors = true;
                    }
                    else
                    {
                        byte_state = byte_states.BYTE_STATES_COLON;
                    }
                    break;

                // The two data bytes of a 02 or 04 record are read by these states rather than by
                // LINE_DATA, so they are never written to the image.
                case byte_states.BYTE_STATES_EXT_SEG_ADDR_HI:
                    line_base_addr = b;
                    byte_state = byte_states.BYTE_STATES_EXT_SEG_ADDR_LO;
                    break;

                case byte_states.BYTE_STATES_EXT_SEG_ADDR_LO:
                    line_base_addr <<= 8;
                    line_base_addr |= b;
                    // The segment base is the 16-bit value times 16, so 0x1000 gives 0x10000.
                    line_base_addr *= 16;
                    byte_state = byte_states.BYTE_STATES_CRC;
                    break;


                case byte_states.BYTE_STATES_EXT_LIN_ADDR_HI:
                    line_base_addr = b;
                    byte_state = byte_states.BYTE_STATES_EXT_LIN_ADDR_LO;
                    break;

                case byte_states.BYTE_STATES_EXT_LIN_ADDR_LO:
                    line_base_addr <<= 8;
                    line_base_addr |= b;
                    // The linear base is the 16-bit value moved to the upper half, so 0x0001 gives
                    // 0x10000.
                    line_base_addr <<= 16;
                    byte_state = byte_states.BYTE_STATES_CRC;
                    break;
            }
        }
    }
}
