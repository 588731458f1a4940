/*
 * Holds one Modbus register's settings and converts between its raw byte payload and a typed
 * value. DecodeDatatype takes bytes that were read, stores them in ValueBuff and sets Value
 * according to Datatype. EncodeDatatype goes the other way and builds ValueBuff from Value. Both
 * methods switch on Datatype, reorder bytes in a way that depends on the type, and catch
 * conversion errors by tracing them instead of throwing. Datatype, and Len for INT and STRING,
 * must be set before either call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Manager.Models
{
    public class ModbusRegister
    {
        private string _name;
        private int _len;
        private AccessLevels _access_level;
        private int _access;
        private int _modbus_address;
        private int _modbus_address_v2;
        private DataTypes _data_type;
        /// <summary>
        /// The runtime type depends on Datatype after DecodeDatatype: string for STRING, MNEMONIC
        /// and HEX_STRING, int or short for INT, DateTime for MML, and float for FLOAT.
        /// EncodeDatatype expects the same types through dynamic dispatch.
        /// </summary>
        private dynamic _value;
        private byte[] _value_buff;
        private bool _updated;

        public bool Deprecated;
        public bool Response = true;

        public string Name { get => _name; set => _name = value; }
        public int Len { get => _len; set => _len = value; }
        public AccessLevels AccessLevel { get => _access_level; set => _access_level = value; }
        public int Access { get => _access; set => _access = value; }
        public int ModbusAddress { get => _modbus_address; set => _modbus_address = value; }
        public int ModbusAddressV2 { get => _modbus_address_v2; set => _modbus_address_v2 = value; }
        public DataTypes Datatype { get => _data_type; set => _data_type = value; }
        public dynamic Value { get => _value; set => _value = value; }
        public byte[] ValueBuff { get => _value_buff; set => _value_buff = value; }
        public bool Updated { get => _updated; set => _updated = value; }

        public void DecodeDatatype(byte[] a_payload)
        {
            // ValueBuff is the caller's own array, so the in-place reordering below also changes
            // ValueBuff and the caller's buffer.
            ValueBuff = a_payload;

            switch (Datatype)
            {
                case DataTypes.STRING:
                    {
                        try
                        {
                            // swap
                            short[] words = new short[a_payload.Length / 2];
                            // An odd payload length makes this copy throw, and the catch traces it
                            // with Value unchanged.
                            Buffer.BlockCopy(a_payload, 0, words, 0, a_payload.Length);
                            Array.Reverse(words);
                            Buffer.BlockCopy(words, 0, a_payload, 0, a_payload.Length);

                            // reverse
                            Array.Reverse(a_payload);
                            // Reversing the word order and then all the bytes swaps the two bytes
                            // inside each 16-bit word and keeps the word order, so A B C D becomes
                            // B A D C. NUL characters are then dropped from the ASCII text.
                            Value = Encoding.ASCII.GetString(a_payload).Replace("\0", string.Empty);
                        }
                        catch (Exception _e)
                        {
                            System.Diagnostics.Trace.WriteLine($"Exception {_e}");
                        }
                        break;
                    }
                case DataTypes.INT:
                    {
                        try
                        {
                            // swap
                            short[] words = new short[a_payload.Length / 2];
                            Buffer.BlockCopy(a_payload, 0, words, 0, a_payload.Length);
                            Array.Reverse(words);
                            Buffer.BlockCopy(words, 0, a_payload, 0, a_payload.Length);

                            // reverse
                            Array.Reverse(a_payload);
                            // The reordering matches STRING, so on a little-endian host 12 34 56
                            // 78 becomes 34 12 78 56 and reads as 0x56781234, with the first
                            // register as the low half. Len 2 reads 32 bits and Len 1 reads 16;
                            // any other Len leaves Value unchanged.
                            if (Len * 2 == 4)
                            {
                                Value = BitConverter.ToInt32(a_payload);
                            }
                            else if (Len * 2 == 2)
                            {
                                Value = BitConverter.ToInt16(a_payload);
                            }
                        }
                        catch (Exception _e)
                        {
                            System.Diagnostics.Trace.WriteLine($"Exception {_e}");
                        }
                        break;
                    }
                case DataTypes.MML:
                    {
                        try
                        {
                            // Payloads under 4 bytes are skipped without touching Value, and this
                            // break leaves the switch from inside the try.
                            if (a_payload.Length < 4) break;
                            string _tmp = BitConverter.ToString(a_payload);
                            _tmp = _tmp.Replace("-", "");
                            System.Diagnostics.Trace.WriteLine("_tmp: " + _tmp);
                            // The hex digits of each byte are read as two decimal digits, so the
                            // bytes must come in year, year, day, month order. More than 4 bytes,
                            // or any nibble above 9, makes parsing fail, and the catch traces it.
                            Value = DateTime.ParseExact(_tmp, "yyyyddMM", CultureInfo.InvariantCulture);
                        }
                        catch (Exception _e)
                        {
                            System.Diagnostics.Trace.WriteLine($"Exception {_e}");
                        }
                        break;
                    }
                case DataTypes.MNEMONIC:
                    {
                        try
                        {
                            // swap
                            short[] words = new short[a_payload.Length / 2];
                            Buffer.BlockCopy(a_payload, 0, words, 0, a_payload.Length);
                            Array.Reverse(words);
                            Buffer.BlockCopy(words, 0, a_payload, 0, a_payload.Length);

                            // There is no full reverse here, so only the word order flips and each
                            // word keeps its bytes: A B C D becomes C D A B.
                            Value = Encoding.ASCII.GetString(a_payload).Replace("\0", string.Empty);
                        }
                        catch (Exception _e)
                        {
                            System.Diagnostics.Trace.WriteLine($"Exception {_e}");
                        }
                        break;
                    }
                case DataTypes.FLOAT:
                    {
                        try
                        {
                            // swap
                            short[] words = new short[a_payload.Length / 2];
                            Buffer.BlockCopy(a_payload, 0, words, 0, a_payload.Length);
                            Array.Reverse(words);
                            Buffer.BlockCopy(words, 0, a_payload, 0, a_payload.Length);

                            Array.Reverse(a_payload);
                            // The reordering matches INT. Fewer than 4 bytes makes ToSingle throw,
                            // and any bytes after the first 4 are ignored.
                            Value = BitConverter.ToSingle(a_payload, 0);
                        }
                        catch (Exception _e)
                        {
                            System.Diagnostics.Trace.WriteLine($"Exception {_e}");
                        }
                        break;
                    }
                case DataTypes.HEX_STRING:
                    {
                        Value = "";
                        for (int i = 0; i < a_payload.Length; i++)
                        {
                            // Each byte becomes two uppercase hex digits, so 0x0A gives 0A. An
                            // empty payload gives an empty string, and ValueBuff is not reordered.
                            Value += $"{a_payload[i] & 0xFF:X}".PadLeft(2, '0'); // hex
                        }
                        break;
                    }
            }
        }

        public void EncodeDatatype()
        {
            switch (Datatype)
            {
                case DataTypes.STRING:
                    {
                        try
                        {
                            // The zero-filled buffer is Len * 4 bytes. Text longer than that makes
                            // the copy throw after ValueBuff has already been replaced, which
                            // leaves it all zeros.
                            ValueBuff = new byte[Len * 4];
                            string dataAsString = Value.ToString();
                            byte[] dataAsBytes = Encoding.ASCII.GetBytes(dataAsString);
                            Buffer.BlockCopy(dataAsBytes, 0, ValueBuff, 0, dataAsBytes.Length);

                            // swap
                            uint[] words = new uint[ValueBuff.Length / 4];
                            Buffer.BlockCopy(ValueBuff, 0, words, 0, ValueBuff.Length);
                            Array.Reverse(words);
                            // Reversing the 4-byte groups and then all bytes reverses the bytes
                            // inside each group and keeps the group order: A B C D E F G H becomes
                            // D C B A H G F E.
                            Buffer.BlockCopy(words, 0, ValueBuff, 0, words.Length * 4);

                            // reverse
                            Array.Reverse(ValueBuff);
                        }
                        catch (Exception _e)
                        {
                            System.Diagnostics.Trace.WriteLine($"Exception {_e}");
                        }
                        break;
                    }
                case DataTypes.INT:
                    {
                        try
                        {
                            // Dynamic dispatch picks the GetBytes overload from Value's runtime
                            // type, so an int gives 4 bytes and a short gives 2, in host byte
                            // order with no swapping. A null or unsupported Value throws and is
                            // traced.
                            ValueBuff = BitConverter.GetBytes(Value);
                        }
                        catch (Exception _e)
                        {
                            System.Diagnostics.Trace.WriteLine($"Exception {_e}");
                        }
                        break;
                    }
                case DataTypes.MML:
                    {
                        try
                        {
                            // Value must be a DateTime at runtime for this format string to work.
                            string dataAsString = Value.ToString("ddMMyyyy");
                            var bytes = new List<byte>();
                            for (int i = 0; i < dataAsString.Length - 1; i += 2)
                            {
                                // Each pair of decimal digits is parsed as hex, so the digits are
                                // packed unchanged into one byte; for example, 15 becomes 0x15.
                                bytes.Add(Byte.Parse(dataAsString.Substring(i, 2), NumberStyles.HexNumber));
                            }
                            ValueBuff = bytes.ToArray();
                            // The day, month, century and year bytes are reversed, so the buffer
                            // holds year, century, month, day.
                            Array.Reverse(ValueBuff);
                        }
                        catch (Exception _e)
                        {
                            System.Diagnostics.Trace.WriteLine($"Exception {_e}");
                        }
                        break;
                    }
                case DataTypes.MNEMONIC:
                    {
                        try
                        {
                            // REVERSE
                            char[] charArray = Value.ToCharArray();
                            Array.Reverse(charArray);
                            string reversedString = new string(charArray);
                            // The characters are written in reverse order, so ABCD becomes the
                            // bytes of DCBA. Value must be a string.
                            ValueBuff = Encoding.ASCII.GetBytes(reversedString);
                        }
                        catch (Exception _e)
                        {
                            System.Diagnostics.Trace.WriteLine($"Exception {_e}");
                        }
                        break;
                    }
                case DataTypes.FLOAT:
                    {
                        try
                        {
                            // As with INT, the runtime type picks the overload: a float gives 4
                            // bytes and a double gives 8.
                            ValueBuff = BitConverter.GetBytes(Value);
                        }
                        catch (Exception _e)
                        {
                            System.Diagnostics.Trace.WriteLine($"Exception {_e}");
                        }
                        break;
                    }
                // These types get no conversion, and ValueBuff keeps whatever it held.
                case DataTypes.HEX_STRING:
                default:
                    {
                        break;
                    }
            }
        }
    }
}
