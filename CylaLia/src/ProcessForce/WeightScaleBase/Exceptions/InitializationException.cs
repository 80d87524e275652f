using System;

namespace CylaLia.ProcessForce.WeightScaleBase.Exceptions
{
    /// <summary>
    /// Wyjątek wystąpinący podczas Inizjalizacji.
    /// </summary>
    public class InitializationException : Exception
    {
        /// <summary>
        /// Default consturctor.
        /// </summary>
        public InitializationException() 
        {
        }

        /// <summary>
        ///     message.
        /// </summary>
        /// <param name="message"></param>
        public InitializationException(string message) 
            : base(message) 
        { 
        }

        /// <summary>
        ///     message, inner exception.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="inner"></param>
        public InitializationException(string message, Exception inner) 
            : base(message, inner)
        { 
        }
    }
}
