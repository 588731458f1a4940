/*
 * Turns a message dictionary, keyed by ControlChar with Register, Offset, Len or Payload, into
 * Modbus RTU frames in the probe's TxBuff, and checks the matching reply in RxBuff. Both methods
 * branch on the same ControlChar, so a reply must be parsed with the dictionary that built its
 * request. Every frame is address, function, data and a CRC-16 whose bytes come from BitConverter,
 * and the parser reads them back the same way. Register addresses go on the wire with 40000 taken
 * off, but are kept whole when reply data is matched to registers.
 */
using System;
using System.Collections.Generic;
using Manager.Models;

namespace Manager.Operations
{
    /// <summary>
    /// Builds the Modbus RTU frames that are sent to the probe and parses its replies.
    /// </summary>
    public class ModbusPacketEncoder
    {
        #region Constants

        /// <summary>
        /// For example, a register at 40010 is sent as start offset 10, bytes 0x00 0x0A.
        /// </summary>
        private const int REGISTER_BASE = 40000;
        private const int FIRMWARE_CHUNK = 4096;
        private const byte READ_FUNCTION = 0x03;
        private const byte WRITE_SINGLE_FUNCTION = 0x06;
        private const byte WRITE_MULTIPLE_FUNCTION = 0x10;
        private const byte FIRMWARE_FUNCTION = 0x69;

        #endregion

        #region Methods

        /// <summary>
        /// Fill Probe.TxBuff with the packets of a message.
        /// </summary>
        /// <returns> Number of packets to send </returns>
        public int BuildModbusMessage(MainProbe a_probe, Dictionary<string, object> a_dictionary)
        {
            // The buffer is cleared first, so a rejected or unknown message leaves no stale
            // packets and returns 0.
            a_probe.TxBuff.Clear();

            if (a_probe.ModbusAddr == 0)
            {
                // No packets are built without an address; the error is left on the probe for the
                // caller.
                a_probe.ActiveError = MainProbe.ErrorCodes.MODBUS_ADDR_NOT_SET;
                return 0;
            }

            switch ((MainProbe.ModbusControlChars)a_dictionary["ControlChar"])
            {
                case MainProbe.ModbusControlChars.READ_HOLDING_REGISTER:
                    {
                        ModbusRegister _register = (ModbusRegister)a_dictionary["Register"];
                        a_probe.TxBuff.Add(Frame(a_probe, READ_FUNCTION, Word(_register.ModbusAddress - REGISTER_BASE), Word(_register.Len)));
                        break;
                    }
                case MainProbe.ModbusControlChars.READ_HOLDING_REGISTERS:
                    {
                        a_probe.TxBuff.Add(Frame(a_probe, READ_FUNCTION, Word((int)a_dictionary["Offset"] - REGISTER_BASE), Word((int)a_dictionary["Len"])));
                        break;
                    }
                case MainProbe.ModbusControlChars.WRITE_HOLDING_REGISTER:
                    {
                        ModbusRegister _register = (ModbusRegister)a_dictionary["Register"];
                        byte[] _payload = SwapPairs((byte[])a_dictionary["Payload"]);
                        byte[] _start = Word(_register.ModbusAddress - REGISTER_BASE);
                        if (_payload.Length == 2)
                        {
                            a_probe.TxBuff.Add(Frame(a_probe, WRITE_SINGLE_FUNCTION, _start, _payload));
                        }
                        else
                        {
                            // For example, a 4-byte payload gives quantity 0x00 0x02 and a byte
                            // count of 4 ahead of the data.
                            a_probe.TxBuff.Add(Frame(a_probe, WRITE_MULTIPLE_FUNCTION, _start, Word(_payload.Length / 2), new byte[] { (byte)_payload.Length }, _payload));
                        }
                        break;
                    }
                case MainProbe.ModbusControlChars.WRITE_FIRMWARE:
                    {
                        byte[] _image = (byte[])a_dictionary["Payload"];
                        // For example, a 10000-byte image gives three packets of 4096, 4096 and
                        // 1808 bytes numbered 0, 1 and 2; an empty image gives none.
                        for (int i = 0; i * FIRMWARE_CHUNK < _image.Length; i++)
                        {
                            byte[] _chunk = _image.SubArray(i * FIRMWARE_CHUNK, Math.Min(FIRMWARE_CHUNK, _image.Length - (i * FIRMWARE_CHUNK)));
                            a_probe.TxBuff.Add(Frame(a_probe, FIRMWARE_FUNCTION, Word(i), Word(_chunk.Length), _chunk));
                        }
                        break;
                    }
            }

            return a_probe.TxBuff.Count;
        }

        /// <summary>
        /// Check the reply in Probe.RxBuff and store the register values that it carries.
        /// </summary>
        /// <returns> Whether the reply is good </returns>
        public bool ParseModbusMessage(MainProbe a_probe, Dictionary<string, object> a_dictionary, int a_bytes_rxd)
        {
            // Only the bytes actually received count, capped at the buffer length.
            byte[] _reply = a_probe.RxBuff.SubArray(0, Math.Min(a_bytes_rxd, a_probe.RxBuff.Length));
            byte _function = READ_FUNCTION;
            // This default fits both write replies: address, function, two start bytes, two value
            // or quantity bytes and the CRC.
            int _expected_len = 8;
            int _start = 0;
            int _quantity = 0;

            switch ((MainProbe.ModbusControlChars)a_dictionary["ControlChar"])
            {
                case MainProbe.ModbusControlChars.READ_HOLDING_REGISTER:
                    {
                        ModbusRegister _register = (ModbusRegister)a_dictionary["Register"];
                        _start = _register.ModbusAddress;
                        _quantity = _register.Len;
                        // The reply is address, function, byte count, two bytes per register and
                        // the CRC; for 3 registers that is 11 bytes.
                        _expected_len = 5 + (_quantity * 2);
                        break;
                    }
                case MainProbe.ModbusControlChars.READ_HOLDING_REGISTERS:
                    {
                        _start = (int)a_dictionary["Offset"];
                        _quantity = (int)a_dictionary["Len"];
                        _expected_len = 5 + (_quantity * 2);
                        break;
                    }
                case MainProbe.ModbusControlChars.WRITE_HOLDING_REGISTER:
                    {
                        _function = ((byte[])a_dictionary["Payload"]).Length == 2 ? WRITE_SINGLE_FUNCTION : WRITE_MULTIPLE_FUNCTION;
                        break;
                    }
                case MainProbe.ModbusControlChars.WRITE_FIRMWARE:
                    {
                        _function = FIRMWARE_FUNCTION;
                        _expected_len = 7;
                        break;
                    }
            }

            // The length test comes first and short-circuits, so the indexed reads never run on a
            // short reply.
            if ((_reply.Length != _expected_len) || (_reply[0] != a_probe.ModbusAddr) || (_reply[1] != _function)
                || (Crc(_reply, _reply.Length - 2) != BitConverter.ToUInt16(_reply, _reply.Length - 2))
                || ((_function == READ_FUNCTION) && (_reply[2] != _quantity * 2))
                || ((_function == FIRMWARE_FUNCTION) && (_reply[4] != 0)))
            {
                a_probe.ActiveError = MainProbe.ErrorCodes.INVALID_RESPONSE;
                return false;
            }

            // Write and firmware replies carry no register data, so only reads update
            // ModbusMemory.
            if (_function == READ_FUNCTION)
            {
                foreach (ModbusRegister _register in a_probe.ModbusMemory.registers)
                {
                    // Only registers wholly inside the read range are decoded; with start 40100
                    // and quantity 10, a 2-register entry at 40104 ends at 40106 and is taken from
                    // reply bytes 11 to 14.
                    if ((_register.ModbusAddress >= _start) && (_register.ModbusAddress + _register.Len <= _start + _quantity))
                    {
                        _register.DecodeDatatype(_reply.SubArray(3 + ((_register.ModbusAddress - _start) * 2), _register.Len * 2));
                    }
                }
            }

            return true;
        }

        #endregion

        #region Support Functions

        /// <summary>
        /// [address] [function] [data...] [CRC low] [CRC high]
        /// </summary>
        private byte[] Frame(MainProbe a_probe, byte a_function, params byte[][] a_parts)
        {
            List<byte> _frame = new List<byte>() { (byte)a_probe.ModbusAddr, a_function };
            foreach (byte[] _part in a_parts)
            {
                _frame.AddRange(_part);
            }
            // The CRC covers the address, the function and every part.
            _frame.AddRange(BitConverter.GetBytes(Crc(_frame.ToArray(), _frame.Count)));
            return _frame.ToArray();
        }

        /// <summary>
        /// A 16-bit value, high byte first.
        /// </summary>
        private byte[] Word(int a_value)
        {
            // Only the low 16 bits survive the byte casts; Word(300) gives 0x01 0x2C.
            return new byte[] { (byte)(a_value >> 8), (byte)a_value };
        }

        /// <summary>
        /// The probe's memory order to the wire's: each 16-bit register goes high byte first.
        /// </summary>
        private byte[] SwapPairs(byte[] a_payload)
        {
            // A copy is swapped, so the caller's array is unchanged; an odd last byte stays where
            // it is.
            byte[] _swapped = (byte[])a_payload.Clone();
            for (int i = 0; i + 1 < _swapped.Length; i += 2)
            {
                (_swapped[i], _swapped[i + 1]) = (_swapped[i + 1], _swapped[i]);
            }
            return _swapped;
        }

        /// <summary>
        /// CRC-16/MODBUS of the first a_len bytes.
        /// </summary>
        private ushort Crc(byte[] a_buffer, int a_len)
        {
            ushort _crc = 0xFFFF;
            for (int i = 0; i < a_len; i++)
            {
                _crc ^= a_buffer[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    // This is the reflected form: each bit shifted out as 1 folds in 0xA001.
                    _crc = (_crc & 1) != 0 ? (ushort)((_crc >> 1) ^ 0xA001) : (ushort)(_crc >> 1);
                }
            }
            return _crc;
        }

        #endregion
    }
}
