using System;

namespace CylaLia.ProcessForce.WeightScaleBase.Exceptions
{
    /// <summary>
    /// Wyjątek wystąpinący podczas połączenia.
    /// </summary>
    public class ConnectionException : Exception
    {
        /// <summary>
        /// Default consturctor.
        /// </summary>
        public ConnectionException()
        {
        }

        /// <summary>
        ///     message.
        /// </summary>
        /// <param name="message"></param>
        public ConnectionException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// message, inner exception.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="inner"></param>
        public ConnectionException(string message, Exception inner)
            : base(message, inner)
        { 
        }
    }
}
