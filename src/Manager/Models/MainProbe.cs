/*
 * Holds the state for one probe on a serial link: its Modbus address, connection state, access
 * level and last error, the serial settings for opening the port, and a transmit queue and fixed
 * receive buffer for whatever code drives the port. The register map lives in a ModbusMemory
 * instance that Reset replaces with a fresh one built by the ModbusMemory constructor.
 */
namespace Manager.Models
{
    using System;
    using System.Collections.Generic;
    using System.IO.Ports;


    public class MainProbe
    {
        public enum ErrorCodes
        {
            NONE = 0,
            MODBUS_ADDR_NOT_SET,
            NO_RESPONSE,
            INVALID_RESPONSE,
            INVALID_FUNCTION_CODE,
            ILLEGAL_DATA_FLAG,
            INSUFFICIENT_PERMISSIONS,
            CANNOT_PARSE_DATATYPE_STRING,
            CANNOT_PARSE_DATATYPE_INT,
            CANNOT_PARSE_DATATYPE_MML,
            CANNOT_PARSE_DATATYPE_MNEMONIC,
            CANNOT_PARSE_DATATYPE_FLOAT
        }
        public enum ModbusControlChars
        {
            /// <summary>
            /// These values are used as the function code byte; 3, 6 and 16 match the standard
            /// Modbus read, write single and write multiple holding register codes.
            /// </summary>
            READ_HOLDING_REGISTER = 3,
            READ_HOLDING_REGISTERS = 51,
            WRITE_HOLDING_REGISTER = 6,
            WRITE_HOLDING_REGISTERS = 16,
            WRITE_FIRMWARE = 0x69,
        }

        public enum State
        {
            DISCONNECTED = 0,
            CONNECTED,
            COMMUNICATING,
            UPDATING
        }

        private int _modbus_addr;
        private State _status;
        private bool _msg_rxd;

        public int ModbusAddr {
            get => _modbus_addr;
            set => _modbus_addr = value;
        }

        public State Status {
            get => _status;
            set => _status = value;
        }

        public bool MsgRxd {
            get => _msg_rxd;
            set => _msg_rxd = value;
        }

        public ModbusMemory ModbusMemory = new ModbusMemory();
        public AccessLevels Access = AccessLevels.USER;
        public ErrorCodes ActiveError;
       
        public string ComPort;
        public int BaudRate;
        public System.IO.Ports.Parity Parity;
        public System.IO.Ports.StopBits StopBits;
        public int DataBits;

        public List<byte[]> TxBuff = new List<byte[]>();
        /// <summary>
        /// Fixed at 10240 bytes, so a reply longer than that cannot be held in it.
        /// </summary>
        public Byte[] RxBuff = new Byte[10240];// 10 kb

        public bool ReplyReceived;
        public bool Timeout;

        public int BytesRxd = 0;
        public MainProbe() 
        {
            ModbusMemory = new ModbusMemory();
        }

        /// <summary>
        /// Only the register map is rebuilt; Status, Access, ActiveError, the buffers and the
        /// serial settings keep their current values.
        /// </summary>
        public void Reset()
        {
            ModbusMemory = new ModbusMemory();
        }
    }
}
