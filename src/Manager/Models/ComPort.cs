namespace Manager.Models
{
    /// <summary>
    /// Holds one baud-rate option as text. Nothing here parses or checks it.
    /// </summary>
    public class ComPortOpt_BaudRate
    {
        private string _baud;
        public string Baud {
            get => _baud;
            set => _baud = value;
        }
    }

    /// <summary>
    /// Stop bits kept as plain text. Converting it to a SerialPort value is left to the caller.
    /// </summary>
    public class ComPortOpt_StopBits
    {
        private string _stop_bits;
        public string StopBits {
            get => _stop_bits;
            set => _stop_bits = value;
        }
    }

    public class ComPortOpt_Parity
    {
        private string _parity;
        public string Parity {
            get => _parity;
            set => _parity = value;
        }
    }

    /// <summary>
    /// Components of a ComPort used by SerialPort.
    /// </summary>
    public class ComPort
    {
        private int _id;
        private string _name;
        
        /// <summary>
        /// A numerical value representing a unique ID.
        /// </summary>
        public int Id {
            get => _id;
            set => _id = value;
        }

        /// <summary>
        /// The name of the COM port. E.g. Arduino Leonardo
        /// </summary>
        public string Number {
            // Number is stored in _name, so the port's name and its "number" are the same string.
            get => _name;
            set => _name = value;
        }
    }
}
