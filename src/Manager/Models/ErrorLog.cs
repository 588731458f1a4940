namespace Manager.Models
{

    /// <summary>
    /// An error log entry.
    /// </summary>
    public class ErrorLog
    {
        private string _colour;
        private string _source;
        private string _object;
        private string _error;

        /// <summary>
        /// Sets the text colour in the view.
        /// </summary>
        public string Colour {
            get => _colour;
            set => _colour = value;
        }

        /// <summary>
        /// Only FontWeight has a default ("Normal"). Colour, Source, Object and Error stay null
        /// until they are set.
        /// </summary>
        private string _weight = "Normal";
        public string FontWeight {
            get => _weight;
            set => _weight = value;
        }


        /// <summary>
        /// Where the error originated from.
        /// </summary>
        public string Source {
            get => _source;
            set => _source = value;
        }

        /// <summary>
        /// The object that threw the error.
        /// </summary>
        public string Object {
            get => _object;
            set => _object = value;
        }

        /// <summary>
        /// Error message from the source.
        /// </summary>
        public string Error {
            get => _error;
            set => _error = value;
        }
    }
}
