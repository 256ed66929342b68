/*
 * Exception types raised while generating scene objects, each with the three usual constructors.
 * GameObjectGenerator throws NotSupportedHeaderException with the file path as message. The HEO
 * generator throws NotSupportedVersionException inside its try block, so callers receive it
 * wrapped in ParseException. The generators wrap other failures in ParseException, with the
 * original as inner exception.
 */
using System;

namespace ALVERIX.SolvaZo.AssetGenerator
{
    public class ParseException : Exception
    {
        public ParseException()
        {
        }

        public ParseException(string message) : base(message)
        {
        }

        /// <summary>
        /// Keeps the original exception as InnerException, so its type and stack trace stay
        /// available.
        /// </summary>
        public ParseException(string message, Exception inner) : base(message, inner)
        {
        }
    }
    
    public class NotSupportedHeaderException : Exception
    {
        public NotSupportedHeaderException()
        {
        }

        public NotSupportedHeaderException(string message) : base(message)
        {
        }

        public NotSupportedHeaderException(string message, Exception inner) : base(message, inner)
        {
        }
    }
    
    public class NotSupportedVersionException : Exception
    {
        public NotSupportedVersionException()
        {
        }

        public NotSupportedVersionException(string message) : base(message)
        {
        }

        public NotSupportedVersionException(string message, Exception inner) : base(message, inner)
        {
        }
    }
    
    public class ShaderNotFoundException : Exception
    {
        public ShaderNotFoundException()
        {
        }

        public ShaderNotFoundException(string message) : base(message)
        {
        }

        public ShaderNotFoundException(string message, Exception inner) : base(message, inner)
        {
        }
    }

    public class DracoNotSupportedException : Exception
    {
        public DracoNotSupportedException()
        {
        }

        public DracoNotSupportedException(string message) : base(message)
        {
        }

        public DracoNotSupportedException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
