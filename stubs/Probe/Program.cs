// Stand-in for the flow probe, a device that cannot be had here. It answers Manager's Modbus RTU
// frames on a serial port from register memory laid out as ModbusMemory lays out the probe: a
// little-endian processor's memory, sent a register at a time high byte first.
//   dotnet run --project stubs/Probe -- PORT [address]
// Access codes (Home tab): 7856 gives ADMIN, 2468 gives PRODUCTION, any other USER.
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;

namespace Probe
{
    class Program
    {
        #region Register map

        private const int BASE = 40000;
        private const int LAST = 41412;
        private const int ACCESS_MODE = 41132;
        private const int ACCESS_CODE = 41134;
        private const int REBOOT_PRODUCT = 41370;
        private const int MEASUREMENTS_COMPLETE = 41374;
        private const int VELOCITY_MMS = 41376;
        private const int VOLTAGE = 41394;

        private static readonly byte[] ADMIN_CODE = { 0x78, 0x56 };
        private static readonly byte[] PRODUCTION_CODE = { 0x24, 0x68 };

        #endregion

        private static readonly byte[] _memory = new byte[(LAST - BASE) * 2];
        private static readonly Random _random = new Random();
        private static DateTime _last_measurement = DateTime.MinValue;
        private static byte _address = 1;

        static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("Usage: Probe PORT [address]");
                return;
            }
            if (args.Length > 1)
            {
                _address = byte.Parse(args[1]);
            }
            Identity();

            using SerialPort _port = new SerialPort(args[0], 19200, Parity.Even, 8, StopBits.One);
            _port.Open();
            Console.WriteLine($"Probe stand-in at address {_address} on {args[0]}");

            List<byte> _rx = new List<byte>();
            DateTime _last_byte = DateTime.Now;
            while (true)
            {
                if (_port.BytesToRead > 0)
                {
                    byte[] _chunk = new byte[_port.BytesToRead];
                    _rx.AddRange(_chunk.Take(_port.Read(_chunk, 0, _chunk.Length)));
                    _last_byte = DateTime.Now;
                }
                else if (_rx.Count > 0 && (DateTime.Now - _last_byte).TotalMilliseconds > 500)
                {
                    Console.WriteLine("Dropped: " + BitConverter.ToString(_rx.ToArray()));
                    _rx.Clear();
                }

                // Frames are split by the length their function code implies, not by the
                // 3.5-character silence that Modbus RTU uses, and a partial frame is dropped only
                // after 500 ms with no bytes.
                int _length = FrameLength(_rx);
                if (_length == 0 || _rx.Count < _length)
                {
                    Thread.Sleep(5);
                    continue;
                }
                byte[] _frame = _rx.Take(_length).ToArray();
                _rx.RemoveRange(0, _length);
                if (Crc(_frame, _length - 2) != BitConverter.ToUInt16(_frame, _length - 2) || _frame[0] != _address)
                {
                    continue;
                }

                Console.WriteLine("Rx: " + BitConverter.ToString(_frame.Take(16).ToArray()) + (_length > 16 ? "..." : ""));
                byte[] _reply = Answer(_frame);
                if (_reply != null)
                {
                    _reply = _reply.Concat(BitConverter.GetBytes(Crc(_reply, _reply.Length))).ToArray();
                    _port.Write(_reply, 0, _reply.Length);
                    Console.WriteLine("Tx: " + BitConverter.ToString(_reply));
                }
            }
        }

        /// <summary>
        /// Length of the frame at the head of the buffer, 0 while too little has arrived to tell.
        /// </summary>
        private static int FrameLength(List<byte> a_rx)
        {
            if (a_rx.Count < 7)
            {
                return 0;
            }
            switch (a_rx[1])
            {
                case 0x10: return 9 + a_rx[6];
                case 0x69: return 8 + ((a_rx[4] << 8) | a_rx[5]);
                default: return 8;
            }
        }

        private static byte[] Answer(byte[] a_frame)
        {
            byte _function = a_frame[1];
            int _start = (a_frame[2] << 8) | a_frame[3];
            int _value = (a_frame[4] << 8) | a_frame[5];
            byte[] _head = a_frame.Take(6).ToArray();

            switch (_function)
            {
                case 0x03:
                    // Any register count that fits in memory is accepted, including zero. The
                    // Modbus standard limits a read to 1–125 registers and answers exception 03
                    // otherwise.
                    if ((_start + _value) * 2 > _memory.Length)
                    {
                        return new byte[] { _address, 0x83, 0x02 };
                    }
                    if (_start + BASE + _value > VELOCITY_MMS && _start + BASE <= VOLTAGE && (DateTime.Now - _last_measurement).TotalSeconds >= 1)
                    {
                        Measure();
                    }
                    return new byte[] { _address, 0x03, (byte)(_value * 2) }.Concat(Swap(_memory.Skip(_start * 2).Take(_value * 2).ToArray())).ToArray();
                case 0x06:
                    return Write(_start, a_frame.Skip(4).Take(2).ToArray()) ? a_frame.Take(6).ToArray() : null;
                case 0x10:
                    return Write(_start, a_frame.Skip(7).Take(a_frame[6]).ToArray()) ? _head : null;
                case 0x69:
                    Console.WriteLine($"Firmware packet {_start}: {_value} bytes written");
                    return new byte[] { _address, 0x69, a_frame[2], a_frame[3], 0x00 };
                default:
                    return new byte[] { _address, (byte)(_function | 0x80), 0x01 };
            }
        }

        /// <summary>
        /// Keep a write and act on it; false when the probe does not answer it.
        /// </summary>
        private static bool Write(int a_start, byte[] a_wire)
        {
            if (a_start * 2 + a_wire.Length > _memory.Length)
            {
                // A write past the end of memory is acknowledged but not stored, where a standard
                // Modbus device answers exception 02.
                return true;
            }
            Swap(a_wire).CopyTo(_memory, a_start * 2);

            switch (a_start + BASE)
            {
                case ACCESS_CODE:
                    byte[] _code = _memory.Skip((ACCESS_CODE - BASE) * 2).Take(2).ToArray();
                    SetInt(ACCESS_MODE, _code.SequenceEqual(ADMIN_CODE) ? 3 : _code.SequenceEqual(PRODUCTION_CODE) ? 5 : 1);
                    break;
                case MEASUREMENTS_COMPLETE:
                    Measure();
                    break;
                case REBOOT_PRODUCT:
                    Console.WriteLine("Reboot");
                    SetInt(ACCESS_MODE, 1);
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Take a new measurement: one velocity in every unit, temperature, signal quality and voltage.
        /// </summary>
        private static void Measure()
        {
            _last_measurement = DateTime.Now;
            double _t = (DateTime.Now - DateTime.Today).TotalSeconds;
            float _mms = (float)(250 + (100 * Math.Sin(_t / 60)) + (_random.NextDouble() * 10));
            float _celsius = (float)(15 + (3 * Math.Sin(_t / 600)));
            float[] _values = { _mms, _mms / 10, _mms / 1000, _mms / 25.4f, _mms / 304.8f, _mms / 304.8f * 60,
                (float)(70 + (_random.NextDouble() * 20)), _celsius, (_celsius * 9 / 5) + 32, (float)(12 + (_random.NextDouble() * 0.2)) };
            for (int i = 0; i < _values.Length; i++)
            {
                BitConverter.GetBytes(_values[i]).CopyTo(_memory, (VELOCITY_MMS - BASE + (i * 2)) * 2);
            }
        }

        private static void Identity()
        {
            SetText(40002, "0000000101");
            SetText(40018, "PS-0101");
            SetDate(40034, new DateTime(2025, 2, 3));
            SetText(40036, "Flow probe");
            SetMnemonic(40052, "2.01");
            SetText(40714, "MP00101");
            SetDate(40730, new DateTime(2025, 3, 12));
            SetMnemonic(40732, "3.10");
            SetText(40990, "Probe stand-in");
            SetText(41006, "Manager");
            SetInt(41022, 0);      // Device_Locale: UK
            SetInt(ACCESS_MODE, 1);
            SetInt(41136, 3);      // Baud_Rate: 19200
            SetInt(41138, 1);      // Stop_Bits
            SetInt(41140, 8);      // Data_Bits
            SetInt(41142, 2);      // Parity: Even
            SetInt(41144, _address);
            SetInt(41156, 1);      // Measurement_Time: 1 second
            SetInt(41158, 1);      // Measurement_Interval: 15 seconds
            SetInt(41334, 1);      // Bi_Directional_Velocity
            SetInt(41338, 6);      // Noise_Suppression
            SetInt(41340, 1);      // MAMS_Cycle_Count
            SetInt(41344, 1);      // Velocity_Signal_Quality_Cut_off
            SetInt(41352, 5);      // Velocity_Fail_Holdoff_Count
            SetInt(41354, 0);      // Velocity_Direction_Reversal
            Measure();
        }

        #region Memory

        private static void SetInt(int a_register, int a_value)
        {
            BitConverter.GetBytes(a_value).CopyTo(_memory, (a_register - BASE) * 2);
        }

        private static void SetText(int a_register, string a_text)
        {
            Encoding.ASCII.GetBytes(a_text).CopyTo(_memory, (a_register - BASE) * 2);
        }

        /// <summary>
        /// The date's ddMMyyyy digits as hex bytes, last first.
        /// </summary>
        private static void SetDate(int a_register, DateTime a_date)
        {
            string _digits = a_date.ToString("ddMMyyyy");
            for (int i = 0; i < 4; i++)
            {
                _memory[((a_register - BASE) * 2) + 3 - i] = Convert.ToByte(_digits.Substring(i * 2, 2), 16);
            }
        }

        /// <summary>
        /// Four characters, last first.
        /// </summary>
        private static void SetMnemonic(int a_register, string a_text)
        {
            SetText(a_register, new string(a_text.Reverse().ToArray()));
        }

        /// <summary>
        /// Memory order to wire order and back: the two bytes of each register change places.
        /// </summary>
        private static byte[] Swap(byte[] a_bytes)
        {
            byte[] _swapped = (byte[])a_bytes.Clone();
            for (int i = 0; i + 1 < _swapped.Length; i += 2)
            {
                (_swapped[i], _swapped[i + 1]) = (_swapped[i + 1], _swapped[i]);
            }
            return _swapped;
        }

        private static ushort Crc(byte[] a_buffer, int a_len)
        {
            ushort _crc = 0xFFFF;
            for (int i = 0; i < a_len; i++)
            {
                _crc ^= a_buffer[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    _crc = (_crc & 1) != 0 ? (ushort)((_crc >> 1) ^ 0xA001) : (ushort)(_crc >> 1);
                }
            }
            return _crc;
        }

        #endregion
    }
}
