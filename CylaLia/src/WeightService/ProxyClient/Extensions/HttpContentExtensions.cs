using System.Net.Http;
using System.Threading.Tasks;
using System.IO;

namespace CylaLia.WeightService.ProxyClient.Extensions
{
    public static class HttpContentExtensions
    {
        /// <summary>
        /// Writes the content to a file, creating or truncating it; the overwrite flag is not
        /// consulted.
        /// </summary>
        public static Task ReadAsFileAsync(this HttpContent content, string filename, bool overwrite)
        {
            // Relative names are resolved against the current directory.
            string pathname = Path.GetFullPath(filename);

            FileStream fileStream = null;
            try
            {
                fileStream = new FileStream(pathname, FileMode.Create, FileAccess.Write, FileShare.None);
                // The stream is closed when the copy finishes, whether it succeeded or failed; a
                // failed or cancelled copy then fails the returned task as well.
                return content.CopyToAsync(fileStream).ContinueWith((copyTask) =>
                {
                    fileStream.Close();
                    copyTask.GetAwaiter().GetResult();
                });
            }
            catch
            {
                // Closes the stream if opening succeeded but starting the copy threw.
                fileStream?.Close();

                throw;
            }
        }
    }
}
