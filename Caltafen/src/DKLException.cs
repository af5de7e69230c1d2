/*
 * Exception carrying an error code, a source position and a fatal flag, which ToString formats
 * around the message unless the static OnlyMessage switch asks for the bare text.
 */
using System;

namespace Caltafen
{
    public class DKLException:Exception
    {
        /// <summary>
        /// If true, ToString returns only Message text without suffixes.
        /// </summary>
        public static bool OnlyMessage { get; set; } = false;

        public override string ToString()
        {
            if (OnlyMessage)
                return Message;

            // For code 5, position 12 and message "x" this gives "{5} x[Ln= 12]"; a position of 0
            // or less drops the bracket suffix.
            return "{" + DKLErrorCode.ToString() + "} " + Message + (Position > 0 ? "[Ln= " + Position.ToString() + "]" : "");
        }

        /// <summary>
        /// Error position into the source code
        /// </summary>
        public int Position { get; set; } = 0;
        public bool Fatal { get; set; } = false;
        public int DKLErrorCode { get; set; } = 1;

        /// <summary>
        /// Every constructor runs this first, so the code is 1 unless the four-argument constructor
        /// overwrites it afterwards.
        /// </summary>
        private void Init()
        {
            DKLErrorCode = 1;
        }

        public DKLException():base()
        {
            Init();
        }
        public DKLException(string message):base(message)
        {
            Init();
        }
        public DKLException(string message, Exception innerEx):base(message, innerEx)
        {
            Init();
        }
        public DKLException(int errorCode, int position, bool fatal, string message, Exception innerEx = null) : base(message, innerEx)
        {
            Init();
            Position = position;
            DKLErrorCode = errorCode;
            Fatal = fatal;
        }
    }
}
