using System;

namespace CylaLia.ProcessForce.WeightScaleBase.Exceptions
{
    /// <summary>
    /// Wyjątek wystąpinący podczas wykonywania funkcji odczytu danych.
    /// </summary>
    public class WeightModeException : Exception
    {
        /// <summary>
        /// Default consturctor.
        /// </summary>
        public WeightModeException() { }
        /// <summary>
        ///     message.
        /// </summary>
        /// <param name="message"></param>
        public WeightModeException(string message) 
            : base(message) 
        { 
        }
                /// <summary>
        ///     message, inner exception.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="inner"></param>
        public WeightModeException(string message, Exception inner) 
            : base(message, inner) 
        { 
        }
    }
}
