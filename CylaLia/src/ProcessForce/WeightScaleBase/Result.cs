using System;
using System.Collections.Generic;
using System.Linq;


namespace CylaLia.ProcessForce.WeightScaleBase
{
    /// <summary>
    /// Model odpowiedzi.
    /// </summary>
    public class Result
    {
        /// <summary>
        /// Czy powiodło się.
        /// </summary>
        public bool Success
        {
            get
            {
                // Only non-warning errors count, so a result holding only warnings, or a null
                // list, is a success.
                if (Errors == null || Errors.Count(p => !p.IsWarning) == 0)return true;
                else return false;
            }
        }

        /// <summary>
        /// Liczba błędów.
        /// </summary>
        public int Count
        {
            get
            {
                // Counts warnings too, so Count can be above zero while Success is true.
                if (Errors == null)
                    return 0;
                else return Errors.Count;
            }
        }

        /// <summary>
        /// Lista błędów.
        /// </summary>
        public List<Error> Errors { get; set; }
        /// <summary>
        /// Consturctor.
        /// </summary>
        public Result()
        {
            Errors = new List<Error>();
        }
        /// <summary>
        ///  Override ToString().
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // One line per entry as "code.message"; a null code gives an empty string before the
            // dot. If Errors was set to null, the loop throws.
            string result = "";
            foreach (var error in Errors)
            {
                result += $"{error.Code.ToString()}.{error.Message}\n";
            }

            return result;
        }
        /// <summary>
        /// Zwraca listę ostrzeżeń.
        /// </summary>
        /// <returns></returns>
        public List<Error> GetWarnings()
        {
            // A null list gives an empty list rather than null.
            if (Errors == null) return new List<Error>();
            return Errors.Where(p => p.IsWarning).ToList();
        }

        /// <summary>
        /// Dodaj error.
        /// </summary>
        /// <param name="error"></param>
        public void Add(Error error)
        {
            // Throws if Errors was set to null after construction.
            Errors.Add(error);
        }
    }
}
