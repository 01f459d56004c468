using System;
using System.Globalization;
using System.Runtime.Serialization;
using System.Security;
using System.Text;

namespace CYRIBEX.Crypto.Elroro
{
    /// <summary>
    /// Represents exception occured when <see cref="PkiSession"/></summary>
    [Serializable]
    public class PkiException : ApplicationException
    {
        #region Constructors
        /// <summary>
        /// Generates an instance of <see cref="PkiException"/> using specified parameters</summary>
        /// <param name="errorCode"><see cref="PkiErrorCode"/> value</param>
        /// <param name="errorMessage"><see cref="PkiErrorCode"/> localized text</param>
        /// <param name="errorText">An error string information provided by backend</param>
        /// <param name="fileText">A filename where exception has occured</param>
        /// <param name="errorData">An error-specific data</param>
        /// <param name="function">Function name exception has generated from</param>
        public PkiException(PkiErrorCode errorCode, string errorMessage, string errorText = null, string fileText = null, string errorData = null, string function = null)
            : base(MakeErrorMessage(errorCode, errorMessage, function, errorText, fileText, errorData))
        {
            // The constructor message from base() keeps the extra text, while ShortMessage drops
            // ErrorText, FileText and ErrorData.
            Error = errorCode;
            ErrorMessage = errorMessage;
            ErrorText = errorText;
            FileText = fileText;
            ErrorData = errorData;
            Function = function;
            // ShortMessage is not written by GetObjectData; deserialization computes it again.
            ShortMessage = MakeErrorMessage(errorCode, errorMessage, function);
        }
        /// <summary>
        /// Constructs an instance of <see cref="PkiException"/> used by .NET serialization and deserialization procedures
        /// </summary>
        /// <param name="info">The <see cref="SerializationInfo"/> that holds the serialized object data</param>
        /// <param name="context">An instance of <see cref="StreamingContext"/> that contains contextual information about the source</param>
        protected PkiException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            // The key names and the uint cast here must match GetObjectData, or deserialization
            // throws SerializationException for the missing entry.
            Error = (PkiErrorCode)info.GetUInt32("PkiErrorCode");
            ErrorMessage = info.GetString("PkiErrorMessage");
            ErrorText = info.GetString("PkiErrorText");
            FileText = info.GetString("PkiFileText");
            ErrorData = info.GetString("PkiErrorData");
            Function = info.GetString("PkiFunction");
            ShortMessage = MakeErrorMessage(Error, ErrorMessage, Function);
        }
        #endregion

        #region Public properties
        /// <summary>
        /// Gets error code</summary>
        public PkiErrorCode Error { get; private set; }
        /// <summary>
        /// Short message (without <see cref="ErrorText"/> and <see cref="ErrorData"/>)
        /// </summary>
        public string ShortMessage { get; private set; }
        /// <summary>
        /// Gets error message</summary>
        public string ErrorMessage { get; private set; }
        /// <summary>
        /// Gets error text (backend-specific)</summary>
        public string ErrorText { get; private set; }
        /// <summary>
        /// Gets filename where error occured</summary>
        public string FileText { get; private set; }
        /// <summary>
        /// Gets error-specific addition data</summary>
        public string ErrorData { get; private set; }
        /// <summary>
        /// Gets name of function thrown an exception</summary>
        public string Function { get; private set; }
        #endregion

        #region Serialization
        /// <summary>
        /// Sets the <see cref="SerializationInfo"/> with specified data</summary>
        /// <param name="info">The serialization information</param>
        /// <param name="context">Streaming context for serialization</param>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // The base class data is written first so that Message and the stack trace survive the
            // round trip, and the Pki* entries are added after it.
            base.GetObjectData(info, context);
            // The error code is stored as uint so the reader can use GetUInt32 and cast it back to
            // PkiErrorCode.
            info.AddValue("PkiErrorCode", (uint)Error);
            info.AddValue("PkiErrorMessage", ErrorMessage);
            info.AddValue("PkiErrorText", ErrorText);
            info.AddValue("PkiFileText", FileText);
            info.AddValue("PkiErrorData", ErrorData);
            info.AddValue("PkiFunction", Function);
        }
        #endregion

        #region Private helper methods
        /// <summary>
        /// The result is an optional "[function]: " prefix, then "Name (0xHEX) "message"", then
        /// each non-blank extra on its own line. For example, code value 5 named Foo with message
        /// "bad" gives Foo (0x00000005) "bad".
        /// </summary>
        private static string MakeErrorMessage(PkiErrorCode errorCode, string message, string function, params string[] extra)
        {
            var buffer = new StringBuilder();
            if (!string.IsNullOrEmpty(function))
            {
                // The prefix is left out when function is null or empty, so the message then
                // starts straight with the code name.
                buffer.Append('[' + function + "]: ");
            }
            // InvariantCulture keeps the code text the same on every locale. X08 pads the hex to
            // eight digits.
            buffer.Append(
                string.Format(
                    CultureInfo.InvariantCulture,
                    "{0:G} (0x{1:X08}) \"{2}\"",
                    errorCode,
                    (uint)errorCode,
                    message
                    )
                );
            // Append any extra info appended
            foreach (var error in extra)
            {
                // Null or whitespace extras are skipped, so unset optional arguments add no blank
                // lines.
                if (!string.IsNullOrWhiteSpace(error))
                {
                    buffer.AppendLine();
                    buffer.Append(error.Trim());
                }
            }
            // The final Trim removes padding at either end that comes from the message or an
            // extra.
            var errorMessage = buffer.ToString().Trim();
            return errorMessage;
        }
        #endregion
    }

    /// <summary>
    /// Represents an exception raised when object operation cannot be performed
    /// </summary>
    [Serializable]
    public class PkiOperationException : InvalidOperationException
    {
        /// <summary>
        /// Only this assembly can create this exception. Outside code can only catch it.
        /// </summary>
        internal PkiOperationException(string message) : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:PkiOperationException"/> class with serialized data.
        /// </summary>
        /// <param name="info">The <see cref="T:System.Runtime.Serialization.SerializationInfo"/> that holds the serialized object data about the  exception being thrown.</param>
        /// <param name="context">The <see cref="T:System.Runtime.Serialization.StreamingContext"/> that contains contextual information about the source or destination.</param>
        /// <exception cref="T:System.ArgumentNullException">The <paramref name="info"/> parameter is null. </exception>
        /// <exception cref="T:System.Runtime.Serialization.SerializationException">The class name is null or <see cref="P:System.Exception.HResult"/> is zero (0). </exception>
        protected internal PkiOperationException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    /// <summary>
    /// Represents an exception raised when provided cryptography data is out-of-date regarding current time
    /// </summary>
    [Serializable]
    public class PkiOutOfDateException : ApplicationException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="T:PkiOutOfDateException"/> class. 
        /// </summary>
        /// <param name="message">Exception message</param>
        public PkiOutOfDateException(string message) : base(message)
        {
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="T:PkiOutOfDateException"/> class with serialized data.
        /// </summary>
        /// <param name="info">The <see cref="T:System.Runtime.Serialization.SerializationInfo"/> that holds the serialized object data about the  exception being thrown.</param>
        /// <param name="context">The <see cref="T:System.Runtime.Serialization.StreamingContext"/> that contains contextual information about the source or destination.</param>
        /// <exception cref="T:System.ArgumentNullException">The <paramref name="info"/> parameter is null. </exception>
        /// <exception cref="T:System.Runtime.Serialization.SerializationException">The class name is null or <see cref="P:System.Exception.HResult"/> is zero (0). </exception>
        protected PkiOutOfDateException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
