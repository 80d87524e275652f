/*
 * Collects the numbered error messages of one print; Success is computed from the list, so there
 * is no separate flag to keep in step.
 */
using System.Collections.Generic;

namespace CylaLia.LabelPrinting.Drivers
{
    /// <summary>
    /// Outcome of a print: every error added makes Success false.
    /// </summary>
    public class PrintResult
    {
        public List<KeyValuePair<int, string>> Errors { get; } = new List<KeyValuePair<int, string>>();
        public string OutputFilePdf { get; set; }
        public bool Success { get { return Errors.Count == 0; } }

        public void AddError(int code, string message)
        {
            Errors.Add(new KeyValuePair<int, string>(code, message));
        }

        public override string ToString()
        {
            // Example: errors (1, "no paper") and (3, "timeout") give "1.no paper; 3.timeout"; no
            // errors give an empty string.
            return string.Join("; ", Errors.ConvertAll(e => e.Key + "." + e.Value));
        }
    }
}
