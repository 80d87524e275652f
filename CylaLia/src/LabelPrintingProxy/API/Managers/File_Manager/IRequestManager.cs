namespace CylaLia.LabelPrintingProxy.API.Managers.File_Manager
{
    /// <summary>
    /// What LabelServiceExecution drives: scans for requests and prints them.
    /// </summary>
    public interface IRequestManager
    {
        /// <summary>
        /// Seconds between two scans.
        /// </summary>
        int GetRefreshRate();
        void QueryRequests();
        bool AreThereRequests { get; }
        /// <summary>
        /// Takes one request and prints it on a thread of its own.
        /// </summary>
        void ProcessRequest();
        /// <summary>
        /// Waits for the request threads still running.
        /// </summary>
        void CloseThreads();
    }
}
