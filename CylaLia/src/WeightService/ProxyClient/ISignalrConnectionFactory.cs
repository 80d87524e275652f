namespace CylaLia.WeightService.ProxyClient
{
    /// <summary>
    /// Builds a connection manager for the given hub URL; the connection is not started until Start
    /// is called.
    /// </summary>
    public interface ISignalrConnectionFactory
    {
        /// <summary>
        /// Create connection to SignalR Hub
        /// </summary>
        /// <param name="url">Url of SignalR Hub</param>
        ISignalrConnectionManager Create(string url);
    }
}
