/*
 * Defines the exceptions for a module that fails to load. NestedLoadException adds a second
 * exception, one that occurred after the primary one, alongside the usual inner exception. The
 * nested exception is written during serialization under the key "NestedException" by
 * GetObjectData and read back by the serialization constructor. ToString prints the message and
 * then the inner and nested exceptions in separate marked blocks.
 */
namespace NativeExceptions
{
    using System;
    using System.Runtime.Serialization;
    using System.Security;

    [Serializable]
    internal class ModuleLoadException : Exception
    {
        public const string NativeLoadFailureNote = "A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n";

        /// <summary>
        /// Serialization constructor; the base restores the message and inner exception from info.
        /// </summary>
        protected ModuleLoadException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        public ModuleLoadException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public ModuleLoadException(string message) : base(message)
        {
        }
    }

    [Serializable]
    internal class NestedLoadException : ModuleLoadException
    {
        [SecurityCritical]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            // Written under the same key that the serialization constructor reads; if only one
            // side is renamed, GetValue there throws because the key is not found.
            info.AddValue("NestedException", this.nestedException, typeof(Exception));
        }

        /// <summary>
        /// Replaces the base layout with ExceptionFormat: a leading newline, type and message, then
        /// the inner text between primary markers and the nested text between nested markers. An
        /// absent exception leaves its block empty instead of dropping it, and this exception's own
        /// stack trace is not printed.
        /// </summary>
        public override string ToString()
        {
            object[] args;
            string nestedText;
            string innerText;
            if (this.InnerException != null)
            {
                innerText = this.InnerException.ToString();
            }
            else
            {
                innerText = string.Empty;
            }
            if (this.nestedException != null)
            {
                nestedText = this.nestedException.ToString();
            }
            else
            {
                nestedText = string.Empty;
            }
            args = new object[4];
            args[0] = this.GetType();
            string nestedPart;
            string innerPart;
            string messagePart;
            if (this.Message != null)
            {
                messagePart = this.Message;
            }
            else
            {
                messagePart = string.Empty;
            }
            args[1] = messagePart;
            if (innerText != null)
            {
                innerPart = innerText;
            }
            else
            {
                innerPart = string.Empty;
            }
            args[2] = innerPart;
            if (nestedText != null)
            {
                nestedPart = nestedText;
            }
            else
            {
                nestedPart = string.Empty;
            }
            args[3] = nestedPart;
            return string.Format(ExceptionFormat, args);
        }

        /// <summary>
        /// {0} is the type, {1} the message, {2} the inner exception text and {3} the nested
        /// exception text, so the argument array must keep these four entries in this order.
        /// </summary>
        private const string ExceptionFormat = "\n{0}: {1}\n--- Start of primary exception ---\n{2}\n--- End of primary exception ---\n\n--- Start of nested exception ---\n{3}\n--- End of nested exception ---\n";

        private Exception nestedException;

        protected NestedLoadException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            // Restores the value saved by GetObjectData; the base constructor has already restored
            // everything else.
            this.NestedException = (Exception) info.GetValue("NestedException", typeof(Exception));
        }

        public NestedLoadException(string message, Exception innerException, Exception nestedException) : base(message, innerException)
        {
            this.NestedException = nestedException;
        }

        public Exception NestedException
        {
            get
            {
                return this.nestedException;
            }
            set
            {
                this.nestedException = value;
            }
        }
    }
}
