/*
 * Defines the debugger's exception family: a namespace-local ApplicationException that keeps its
 * own copy of the message text and returns it from Message, plus command-error subclasses that
 * each wrap that text with a fixed prefix or suffix. Command code throws these to report bad user
 * input, and callers can show Message as it is, with no extra formatting.
 */
using System;
using System.Runtime.Serialization;

namespace NVMDebugger
{
    #region Exceptions 

    /// <summary>
    /// Inside the NVMDebugger namespace this name hides System.ApplicationException, so an
    /// unqualified throw or catch of ApplicationException here refers to this type.
    /// </summary>
    [Serializable]
    public class ApplicationException : Exception, ISerializable
    {
        #region Fields
        /// <summary>
        /// Only the two constructors that take a message set this field. The parameterless and
        /// serialization constructors leave it null, and it is neither written to nor read from
        /// SerializationInfo.
        /// </summary>
        private string m_Message;
        #endregion

        #region Constructors
        public ApplicationException()
            : base()
        {
        }

        protected ApplicationException(SerializationInfo serializationInfo, StreamingContext streamingContext)
            : base(serializationInfo, streamingContext)
        {
        }

        /// <summary>
        /// The text is kept only in m_Message and is not handed to the base constructor; Message
        /// still returns it because the override reads the field.
        /// </summary>
        public ApplicationException(string message)
        {
            m_Message = message;
        }

        public ApplicationException(string message, Exception exInnerException)
            : base(message, exInnerException)
        {
            m_Message = message;
        }
        #endregion

        #region Properties
        /// <summary>
        /// Subclasses that call base.Message get m_Message through this override, not the text
        /// stored by Exception.
        /// </summary>
        public override String Message
        {
            get
            {
                return m_Message;
            }
        }
        #endregion
    }

    [Serializable]
    public class CommandUndefinedException : ApplicationException
    {
        public CommandUndefinedException()
        {
        }

        public CommandUndefinedException(string message)
            : base(message)
        {
        }

        protected CommandUndefinedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public CommandUndefinedException(string message, Exception ex)
            : base(message, ex)
        {
        }
        public override string Message
        {
            get
            {
                // For the message foo this yields: Undefined Command: foo. Try "help".
                return "Undefined Command: " + base.Message + ". Try \"help\"";
            }
        }
    }

    [Serializable]
    class CommandAlreadyDefinedException : ApplicationException
    {
        public CommandAlreadyDefinedException()
        {
        }

        public CommandAlreadyDefinedException(string message)
            : base(message)
        {
        }

        protected CommandAlreadyDefinedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
        public override string Message
        {
            get
            {
                // No space separates the prefix from the text: the message x gives Command Already
                // Defined.x.
                return "Command Already Defined." + base.Message;
            }
        }
    }

    [Serializable]
    class InsufficientArgumentsException : ApplicationException
    {
        public InsufficientArgumentsException()
        {
        }

        public InsufficientArgumentsException(string message)
            : base(message)
        {
        }

        protected InsufficientArgumentsException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
        public override string Message
        {
            get
            {
                // For the message x this gives Insufficient Arguments :x, with the colon after the
                // space.
                return "Insufficient Arguments :" + base.Message;
            }
        }
    }

    [Serializable]
    class InvalidArgumentsException : ApplicationException
    {
        public InvalidArgumentsException()
        { }
        public InvalidArgumentsException(string message)
            : base(message)
        { }
        public override string Message
        {
            get
            {
                // Passes the text through unchanged, so the thrown message is shown exactly as
                // given.
                return base.Message;
            }
        }

        protected InvalidArgumentsException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    [Serializable]
    class TooManyParametersException : ApplicationException
    {
        public TooManyParametersException()
        {
        }

        public TooManyParametersException(string message)
            : base(message)
        {
        }

        public override string Message
        {
            get
            {
                // The message x gives Too many parameters x.
                return "Too many parameters " + base.Message;
            }
        }

        protected TooManyParametersException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
    [Serializable]
    class UndefinedErrorException : ApplicationException
    {
        public UndefinedErrorException()
        {
        }

        public UndefinedErrorException(string message)
            : base(message)
        {
        }

        public override string Message
        {
            get
            {
                // The prefix ends in two spaces before the message text.
                return "Undefined error :  " + base.Message;
            }
        }

        protected UndefinedErrorException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
    #endregion Exceptions
}
