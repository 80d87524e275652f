using System;

namespace CylaLia.ProcessForce.WeightScaleBase.Exceptions
{
    /// <summary>
    /// Błędy związane z ustawieniami.
    /// </summary>
    public class SettingsException : Exception
    {
        /// <summary>
        /// Default consturctor.
        /// </summary>
        public SettingsException() { }
        /// <summary>
        ///     message.
        /// </summary>
        /// <param name="message"></param>
        public SettingsException(string message) 
            : base(message) 
        { 
        }
                /// <summary>
        ///     message, inner exception.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="inner"></param>
        public SettingsException(string message, Exception inner) 
            : base(message, inner) 
        { 
        }
    }
}
