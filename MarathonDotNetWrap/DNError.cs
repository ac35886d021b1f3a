/*
 * Turns .NET exceptions into error values that survive serialization and can be reported as a
 * numeric code plus text. ExceptionCarrier copies an exception's strings, and those of its inner
 * chain, so no live exception object is kept. DNError pairs that copy with an error code and its
 * own message. DNErrorFromException finds or builds a DNError for any exception, and
 * ExtractErrorMsg writes its combined text to an LStr handle through DNObjUtils and returns the
 * code.
 */
using System;
using System.Runtime.Serialization;
using System.Text;

namespace NationalInstruments.LabVIEW
{
    // ------------------------------------------------------------
    /// <summary>
    /// Serializable copy of the information held by a .NET exception.
    /// </summary>
    [Serializable]
    public sealed class ExceptionCarrier
    {
        /// <summary>
        /// Copies each field as a string and recurses into InnerException, so a chain of three
        /// exceptions yields three nested carriers. innerException is dereferenced at once, so it
        /// must not be null. Type holds the full runtime type name, such as System.IO.IOException.
        /// </summary>
        public ExceptionCarrier(Exception innerException)
        {
            m_message = innerException.Message;
            m_memberName = null;
            m_source = innerException.Source;
            m_stackTrace = innerException.StackTrace;
            m_type = innerException.GetType().ToString();
            m_helpLink = innerException.HelpLink;
            m_innerException = null;
            // TargetSite can be null, for example for an exception that was created but never
            // thrown; MemberName then stays null.
            if (innerException.TargetSite != null)
                m_memberName = innerException.TargetSite.Name;
            if (innerException.InnerException != null)
                m_innerException = new ExceptionCarrier(innerException.InnerException);
        }

        public ExceptionCarrier()
        {
            m_message = null;
            m_memberName = null;
            m_source = null;
            m_stackTrace = null;
            m_type = null;
            m_helpLink = null;
            m_innerException = null;
        }

        public string Message
        {
            get { return m_message; }
        }

        /// <summary>
        /// Builds "Type: Message" and, by recursion, appends each inner carrier on a new
        /// tab-indented line, without stack traces. Example: an IOException "disk" wrapping an
        /// ArgumentException "x" gives "System.IO.IOException: disk", a newline, then "\tInner
        /// Exception: System.ArgumentException: x".
        /// </summary>
        public string DetailedMessage
        {
            get
            {
                StringBuilder builder = new StringBuilder(1024);
                builder.Append(m_type);
                builder.Append(": ");
                if (m_message != null)
                    builder.Append(m_message);
                else
                    builder.Append("<no msg>");
                if (HasInnerException)
                {
                    builder.Append("\n");
                    builder.Append("\tInner Exception: ");
                    builder.Append(m_innerException.DetailedMessage);
                }
                return builder.ToString();
            }
        }

        public string MemberName
        {
            get { return m_memberName; }
        }

        public string Source
        {
            get { return m_source; }
        }

        public string StackTrace
        {
            get { return m_stackTrace; }
        }

        public string Type
        {
            get { return m_type; }
        }

        public string HelpLink
        {
            get { return m_helpLink; }
        }

        public bool HasInnerException
        {
            get { return m_innerException != null; }
        }

        public ExceptionCarrier InnerException
        {
            get { return m_innerException; }
        }

        /// <summary>
        /// Same layout as DetailedMessage, except that each level adds its stack trace between
        /// newlines, so the inner text follows the outer trace.
        /// </summary>
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder(1024);
            builder.Append(m_type);
            builder.Append(": ");
            if (m_message != null)
                builder.Append(m_message);
            else
                builder.Append("<no msg>");
            builder.Append("\n");
            builder.Append(m_stackTrace);
            builder.Append("\n");
            if (HasInnerException)
            {
                builder.Append("\tInner Exception: ");
                builder.Append(m_innerException.ToString());
            }
            return builder.ToString();
        }

        private string m_message;
        private string m_memberName;
        private string m_source;
        private string m_stackTrace;
        private string m_type;
        private string m_helpLink;
        private ExceptionCarrier m_innerException;
    } // ExceptionCarrier

    // ------------------------------------------------------------
    /// <summary>
    /// Error raised by the .NET wrapper, carrying an error code and the original exception.
    /// </summary>
    [Serializable]
    public sealed class DNError : ApplicationException
    {
        /// <summary>
        /// The three keys must match the names written by GetObjectData; the carrier is read back
        /// as an ExceptionCarrier object.
        /// </summary>
        public DNError(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            m_err = info.GetInt32("m_err");
            m_message = info.GetString("m_message");
            m_innerException = (ExceptionCarrier)info.GetValue("m_innerException", typeof(ExceptionCarrier));
        }

        /// <summary>
        /// The base class always receives ".NET Exception", but Message is overridden to return
        /// m_message, so callers never read that base text.
        /// </summary>
        public DNError(int err, string errMsg, Exception inner)
            : base(".NET Exception")
        {
            m_err = err;
            m_message = errMsg;
            m_innerException = new ExceptionCarrier(inner);
        }

        public DNError(int err, string errMsg)
            : base(".NET Exception")
        {
            m_err = err;
            m_message = errMsg;
            m_innerException = null;
        }

        public DNError(int err, Exception inner)
            : base(".NET Exception")
        {
            m_err = err;
            m_message = "";
            m_innerException = new ExceptionCarrier(inner);
        }

        public DNError(int err)
            : base(".NET Exception")
        {
            m_err = err;
            m_message = "";
            m_innerException = null;
        }

        public DNError(string errMsg, Exception inner)
            : base(".NET Exception")
        {
            m_err = 1172;
            m_message = errMsg;
            m_innerException = new ExceptionCarrier(inner);
        }

        public DNError(Exception inner)
            : base(".NET Exception")
        {
            m_err = 1172;
            m_message = "";
            m_innerException = new ExceptionCarrier(inner);
        }

        public DNError()
            : base(".NET Exception")
        {
            m_err = 1172;
            m_message = "";
            m_innerException = null;
        }

        public override string Message
        {
            get { return m_message; }
        }

        public int ErrorCode
        {
            get { return m_err; }
        }

        public bool HasInnerException
        {
            get { return m_innerException != null; }
        }

        /// <summary>
        /// Hides Exception.InnerException. The base constructor gets no inner exception, so the
        /// base property stays null and a walk through Exception.InnerException never reaches the
        /// carrier.
        /// </summary>
        public new ExceptionCarrier InnerException
        {
            get { return m_innerException; }
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("m_err", m_err);
            info.AddValue("m_message", m_message);
            info.AddValue("m_innerException", m_innerException, typeof(ExceptionCarrier));
        }

        // The DNError that an exception is or carries, else one that wraps it.
        public static DNError DNErrorFromException(Exception ex)
        {
            // Walks from the outermost exception inward and returns the first DNError it finds, so
            // a wrapped DNError is reused with its code unchanged.
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                if (e is DNError)
                    return (DNError)e;
            }
            // One level of TargetInvocationException is removed, so the carrier describes the
            // exception thrown by the invoked member. Example: a TargetInvocationException
            // wrapping an ArgumentException yields code 1172 and carrier type
            // System.ArgumentException.
            if (ex is System.Reflection.TargetInvocationException && ex.InnerException != null)
                ex = ex.InnerException;
            return new DNError(ex);
        }

        // Writes the error's text into the caller's LStr handle and returns the error's code.
        public static unsafe int ExtractErrorMsg(DNError err, LStr*** errStrOut)
        {
            // With a null errStrOut only the code is returned. Otherwise the text is the message,
            // a newline, and the inner carrier's DetailedMessage. An empty message drops the
            // newline, so "" plus an IOException "disk" gives "System.IO.IOException: disk".
            if (errStrOut != null)
            {
                string message = err.Message;
                if (err.HasInnerException)
                    message = (message.Length > 0 ? message + "\n" : "") + err.InnerException.DetailedMessage;
                DNObjUtils.ToLStrHandle(message, errStrOut);
            }
            return err.ErrorCode;
        }

        /// <summary>
        /// Example: message "Open failed", code 5 and no inner carrier give "DNError: Open failed
        /// (5). ". An inner carrier appends its ToString, stack traces included.
        /// </summary>
        public override string ToString()
        {
            string message = Message;
            StringBuilder builder = new StringBuilder(1024);
            builder.Append("DNError: ");
            if (message != null)
                builder.Append(message);
            else
                builder.Append("<no msg>");
            builder.Append(" (");
            builder.Append(ErrorCode);
            builder.Append("). ");
            if (InnerException != null)
                builder.Append(InnerException.ToString());
            return builder.ToString();
        }

        private int m_err;
        private string m_message;
        private ExceptionCarrier m_innerException;
    } // DNError
}
