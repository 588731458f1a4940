/*
 * Drives ModbusPacketEncoder without a port. BuildModbusMessage fills the probe's TxBuff with one
 * or more frames and returns how many it built. ParseModbusMessage reads a reply that Reply has
 * placed in RxBuff, checking address, function code, length and CRC before storing values in the
 * probe's ModbusMemory. The tests pin the wire layout, in which the two bytes of each register in
 * a value buffer are swapped. xUnit creates a new instance for each test, so every test gets its
 * own encoder and probe.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Manager.Models;
using Manager.Operations;
using Xunit;

namespace Manager.Tests
{
    public class ModbusPacketEncoderTests
    {
        private readonly ModbusPacketEncoder _encoder = new ModbusPacketEncoder();
        private readonly MainProbe _probe = new MainProbe() { ModbusAddr = 1 };

        /// <summary>
        /// Put a reply in the probe's receive buffer as the serial port would, with its CRC.
        /// </summary>
        private int Reply(params byte[] a_frame)
        {
            // Standard Modbus RTU CRC-16: start at 0xFFFF, XOR each byte in, then shift right
            // eight times, XORing in 0xA001 whenever the bit shifted out is 1.
            ushort _crc = 0xFFFF;
            foreach (byte _byte in a_frame)
            {
                _crc ^= _byte;
                for (int bit = 0; bit < 8; bit++)
                {
                    _crc = (_crc & 1) != 0 ? (ushort)((_crc >> 1) ^ 0xA001) : (ushort)(_crc >> 1);
                }
            }
            // On a little-endian machine BitConverter puts the CRC's low byte first, which is the
            // order Modbus RTU sends it in.
            byte[] _reply = a_frame.Concat(BitConverter.GetBytes(_crc)).ToArray();
            // Clears any leftover bytes from a longer earlier reply. The returned length is the
            // byte count Parse is told to read.
            Array.Clear(_probe.RxBuff);
            _reply.CopyTo(_probe.RxBuff, 0);
            return _reply.Length;
        }

        /// <summary>
        /// Swaps each pair of bytes to put a memory buffer into wire order; for example, 01 00 00
        /// 00 becomes 00 01 00 00. The length must be even.
        /// </summary>
        private static byte[] Swapped(byte[] a_memory)
        {
            byte[] _wire = (byte[])a_memory.Clone();
            for (int i = 0; i < _wire.Length; i += 2)
            {
                (_wire[i], _wire[i + 1]) = (_wire[i + 1], _wire[i]);
            }
            return _wire;
        }

        [Fact]
        public void ReadBlockRequestIsTheStandardFrame()
        {
            var _message = new Dictionary<string, object>() { { "ControlChar", MainProbe.ModbusControlChars.READ_HOLDING_REGISTERS }, { "Offset", 40000 }, { "Len", 10 } };

            // One frame: address 1, function 3, start 0x0000 for offset 40000, count 0x000A for 10
            // registers, then the CRC.
            Assert.Equal(1, _encoder.BuildModbusMessage(_probe, _message));
            Assert.Equal(new byte[] { 0x01, 0x03, 0x00, 0x00, 0x00, 0x0A, 0xC5, 0xCD }, _probe.TxBuff[0]);
        }

        [Fact]
        public void ReplyToFirstConnectBlockFillsEachRegister()
        {
            ModbusRegister _date = new ModbusRegister() { Datatype = DataTypes.MML, Len = 2, Value = new DateTime(2024, 3, 15) };
            ModbusRegister _version = new ModbusRegister() { Datatype = DataTypes.MNEMONIC, Len = 2, Value = "2.01" };
            _date.EncodeDatatype();
            _version.EncodeDatatype();
            // The 20 registers from 40034 are read as one block: 2 for the date, 16 for the
            // 32-byte product text and 2 for the version. That makes 40 bytes, the byte count
            // given in the reply.
            byte[] _product = new byte[32];
            // The text is padded with zeros to 32 bytes, and Parse returns it without the padding.
            Encoding.ASCII.GetBytes("Flow probe").CopyTo(_product, 0);
            byte[] _memory = _date.ValueBuff.Concat(_product).Concat(_version.ValueBuff).ToArray();

            var _message = new Dictionary<string, object>() { { "ControlChar", MainProbe.ModbusControlChars.READ_HOLDING_REGISTERS }, { "Offset", 40034 }, { "Len", 20 } };
            _encoder.BuildModbusMessage(_probe, _message);
            int _bytes = Reply(new byte[] { 0x01, 0x03, 40 }.Concat(Swapped(_memory)).ToArray());

            Assert.True(_encoder.ParseModbusMessage(_probe, _message, _bytes));
            Assert.Equal(new DateTime(2024, 3, 15), _probe.ModbusMemory.GetModbusRegisterValue("Hardware_Manufacture_Date"));
            Assert.Equal("Flow probe", _probe.ModbusMemory.GetModbusRegisterValue("Product_Type"));
            Assert.Equal("2.01", _probe.ModbusMemory.GetModbusRegisterValue("Hardware_Version"));
        }

        [Fact]
        public void WritesSwapEachRegisterAndReadBackEqual()
        {
            ModbusRegister _baud = _probe.ModbusMemory.GetModbusRegisterInfo("Baud_Rate");
            _encoder.BuildModbusMessage(_probe, new Dictionary<string, object>() { { "ControlChar", MainProbe.ModbusControlChars.WRITE_HOLDING_REGISTER }, { "Register", _baud }, { "Payload", BitConverter.GetBytes(1) } });
            // Baud_Rate takes two registers, so the write uses function 0x10 with start 0x0470,
            // count 2 and 4 data bytes. The payload 01 00 00 00 goes out as 00 01 00 00.
            Assert.Equal(new byte[] { 0x01, 0x10, 0x04, 0x70, 0x00, 0x02, 0x04, 0x00, 0x01, 0x00, 0x00 }, _probe.TxBuff[0].Take(11));
            var _baud_write = new Dictionary<string, object>() { { "ControlChar", MainProbe.ModbusControlChars.WRITE_HOLDING_REGISTER }, { "Register", _baud }, { "Payload", BitConverter.GetBytes(1) } };
            // The reply to a multi-register write echoes the address, function, start and count.
            Assert.True(_encoder.ParseModbusMessage(_probe, _baud_write, Reply(0x01, 0x10, 0x04, 0x70, 0x00, 0x02)));

            var _single = new Dictionary<string, object>() { { "ControlChar", MainProbe.ModbusControlChars.WRITE_HOLDING_REGISTER }, { "Register", _probe.ModbusMemory.GetModbusRegisterInfo("Measurements_Complete") }, { "Payload", new byte[] { 0x12, 0x34 } } };
            _encoder.BuildModbusMessage(_probe, _single);
            // A one-register write uses function 0x06 with no count or byte count, but it still
            // swaps the two payload bytes, turning 12 34 into 34 12. Its reply is an echo of those
            // six bytes.
            Assert.Equal(new byte[] { 0x01, 0x06, 0x05, 0x5E, 0x34, 0x12 }, _probe.TxBuff[0].Take(6));
            Assert.True(_encoder.ParseModbusMessage(_probe, _single, Reply(_probe.TxBuff[0].Take(6).ToArray())));

            // For each data type, the data bytes of the write frame (after the 7-byte header) are
            // fed back as a read reply, and decoding them must give the value that was encoded.
            foreach (var (_name, _value) in new (string, object)[] { ("Unit_Manufacture_Date", new DateTime(2025, 12, 31)), ("Firmware_Version", "V2.0"), ("Baud_Rate", 1) })
            {
                ModbusRegister _register = _probe.ModbusMemory.GetModbusRegisterInfo(_name);
                _register.Value = _value;
                _register.EncodeDatatype();
                _encoder.BuildModbusMessage(_probe, new Dictionary<string, object>() { { "ControlChar", MainProbe.ModbusControlChars.WRITE_HOLDING_REGISTER }, { "Register", _register }, { "Payload", _register.ValueBuff } });
                byte[] _wire = _probe.TxBuff[0].Skip(7).Take(4).ToArray();
                // Value is cleared first so the asserted value can only come from the parsed
                // reply.
                _register.Value = null;

                var _read = new Dictionary<string, object>() { { "ControlChar", MainProbe.ModbusControlChars.READ_HOLDING_REGISTER }, { "Register", _register } };
                Assert.True(_encoder.ParseModbusMessage(_probe, _read, Reply(new byte[] { 0x01, 0x03, 0x04 }.Concat(_wire).ToArray())));
                // The cast to object makes the assert use object equality, whatever the value's
                // type.
                Assert.Equal(_value, (object)_probe.ModbusMemory.GetModbusRegisterValue(_name));
            }
        }

        [Fact]
        public void FirmwareImageGoesIn4096BytePackets()
        {
            byte[] _image = Enumerable.Range(0, 10000).Select(x => (byte)x).ToArray();
            var _message = new Dictionary<string, object>() { { "ControlChar", MainProbe.ModbusControlChars.WRITE_FIRMWARE }, { "Payload", _image } };

            // 10000 bytes at 4096 per packet gives packets of 4096, 4096 and 1808 bytes, so three
            // frames.
            Assert.Equal(3, _encoder.BuildModbusMessage(_probe, _message));
            for (int i = 0; i < 3; i++)
            {
                int _length = Math.Min(4096, 10000 - (i * 4096));
                // Each packet header is the address, function 0x69, 0x00, the packet index, then
                // the length high byte and low byte. For the last packet, 1808 is sent as 0x07
                // 0x10.
                Assert.Equal(new byte[] { 0x01, 0x69, 0x00, (byte)i, (byte)(_length >> 8), (byte)_length }, _probe.TxBuff[i].Take(6));
                Assert.Equal(_image.Skip(i * 4096).Take(_length), _probe.TxBuff[i].Skip(6).Take(_length));
            }
            // A reply ending in 0 is accepted, and one ending in 1 is refused.
            Assert.True(_encoder.ParseModbusMessage(_probe, _message, Reply(0x01, 0x69, 0x00, 0x02, 0x00)));
            Assert.False(_encoder.ParseModbusMessage(_probe, _message, Reply(0x01, 0x69, 0x00, 0x02, 0x01)));
        }

        [Fact]
        public void BadRepliesAndUnsetAddressAreRefused()
        {
            var _message = new Dictionary<string, object>() { { "ControlChar", MainProbe.ModbusControlChars.READ_HOLDING_REGISTER }, { "Register", _probe.ModbusMemory.GetModbusRegisterInfo("Voltage") } };

            // The three frames have a wrong function code, a wrong address, and a byte count of 2
            // where the other frames carry 4. Each one gives INVALID_RESPONSE.
            foreach (byte[] _frame in new byte[][] { new byte[] { 0x01, 0x04, 0x04, 0, 0, 0, 0 }, new byte[] { 0x02, 0x03, 0x04, 0, 0, 0, 0 }, new byte[] { 0x01, 0x03, 0x02, 0, 0 } })
            {
                // The error is reset on each pass so the assert sees only the error from this
                // frame.
                _probe.ActiveError = MainProbe.ErrorCodes.NONE;
                Assert.False(_encoder.ParseModbusMessage(_probe, _message, Reply(_frame)));
                Assert.Equal(MainProbe.ErrorCodes.INVALID_RESPONSE, _probe.ActiveError);
            }

            int _bytes = Reply(0x01, 0x03, 0x04, 0, 0, 0, 0);
            // Flipping the last byte, which is the CRC's high byte, makes an otherwise valid reply
            // fail.
            _probe.RxBuff[_bytes - 1] ^= 0xFF;
            Assert.False(_encoder.ParseModbusMessage(_probe, _message, _bytes));

            // Address 0 counts as unset: no frame is built, and MODBUS_ADDR_NOT_SET is recorded.
            _probe.ModbusAddr = 0;
            Assert.Equal(0, _encoder.BuildModbusMessage(_probe, _message));
            Assert.Equal(MainProbe.ErrorCodes.MODBUS_ADDR_NOT_SET, _probe.ActiveError);
        }
    }
}
