/*
 * Exception that carries a Types category. The constructor that wraps another exception always
 * marks it Internal and gives it an empty message.
 */
using System;

namespace Elysium.ComponentLib
{
    public class ElyException : Exception
    {
        public enum Types
        {
            Internal,
            PropertyNotFound,
            NotImplemented
        };

        public Types Type { get; set; }

        /// <summary>
        /// With no message argument, the base Exception supplies its default message.
        /// </summary>
        public ElyException(Types type)
        {
            Type = type;
        }

        public ElyException(Types type, string message)
            : base(message)
        {
            Type = type;
        }

        public ElyException(Exception innerException)
            : base("", innerException)
        {
            Type = Types.Internal;
        }

    }
}
