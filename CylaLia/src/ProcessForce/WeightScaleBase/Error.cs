namespace CylaLia.ProcessForce.WeightScaleBase
{
    /// <summary>
    /// Model zawierający informacje o błędach.
    /// </summary>
    public class Error
    {
        /// <summary>
        /// Ogólny kod błędów np.
        /// </summary>
        public int? Code { get; set; }
        /// <summary>
        /// Text shown for this entry; Result.ToString writes it after the code and a dot.
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// A warning entry is kept in Result.Errors but does not make Result.Success false.
        /// </summary>
        public bool IsWarning { get; set; }

        /// <summary>
        /// Default constructor.
        /// </summary>
        public Error() { Code =  null; IsWarning = false; Message = ""; }

        /// <summary>
        ///     message.
        /// </summary>
        /// <param name="message"></param>
        public Error(string message) { Code =  null; IsWarning = false; Message = message; }

        /// <summary>
        ///     code,message.
        /// </summary>
        public Error(int? code, string message) { Code = code; Message = message; IsWarning = false; }

        /// <summary>
        /// Consturctor with warning init;
        /// </summary>
        public Error(int? code, string message, bool iswarning) { Code = code; IsWarning = iswarning; Message = message; }
    }
}
