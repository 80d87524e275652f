using System;
using System.Threading.Tasks;

namespace CylaLia.WeightService.ProxyClient
{
    /// <summary>
    /// Abstraction over a hub connection so that more than one SignalR client library can stand
    /// behind the same calls.
    /// </summary>
    public interface ISignalrConnectionManager
    {
        /// <summary>
        /// Satrt SignalR Connection
        /// </summary>
        /// <returns>Task</returns>
        Task Start();
        /// <summary>
        /// Invoke method on SignalR Hub
        /// </summary>
        /// <param name="methodName">Hub method name</param>
        /// <param name="arg1">Hub method argument</param>
        /// <returns>Task</returns>
        Task Invoke(string methodName, object arg1);
        /// <summary>
        /// Invoke method on SignalR Hub
        /// </summary>
        /// <param name="methodName">Hub method name</param>
        /// <param name="arg1">Hub method argument</param>
        /// <param name="arg2">Hub method argument</param>
        /// <returns>Task</returns>
        Task Invoke(string methodName, object arg1, object arg2);
        /// <summary>
        /// Invoke method on SignalR Hub
        /// </summary>
        /// <param name="methodName">Hub method name</param>
        /// <param name="arg1">Hub method argument</param>
        /// <param name="arg2">Hub method argument</param>
        /// <param name="arg3">Hub method argument</param>
        /// <returns>Task</returns>
        Task Invoke(string methodName, object arg1, object arg2, object arg3);
        /// <summary>
        /// Invoke method on SignalR Hub
        /// </summary>
        /// <param name="methodName">Hub method name</param>
        /// <param name="arg1">Hub method argument</param>
        /// <param name="arg2">Hub method argument</param>
        /// <param name="arg3">Hub method argument</param>
        /// <param name="arg4">Hub method argument</param>
        /// <returns>Task</returns>
        Task Invoke(string methodName, object arg1, object arg2, object arg3, object arg4);
        /// <summary>
        /// Invoke method on SignalR Hub
        /// </summary>
        /// <param name="methodName">Hub method name</param>
        /// <param name="arg1">Hub method argument</param>
        /// <param name="arg2">Hub method argument</param>
        /// <param name="arg3">Hub method argument</param>
        /// <param name="arg4">Hub method argument</param>
        /// <param name="arg5">Hub method argument</param>
        /// <returns>Task</returns>
        Task Invoke(string methodName, object arg1, object arg2, object arg3, object arg4, object arg5);
        /// <summary>
        /// Invoke method on SignalR Hub
        /// </summary>
        /// <param name="methodName">Hub method name</param>
        /// <returns>Task</returns>
        Task<T> Invoke<T>(string methodName);
        /// <summary>
        /// Set handler for event from hub
        /// </summary>
        /// <typeparam name="T1">Type of event argument</typeparam>
        /// <typeparam name="T2">Type of event argument</typeparam>
        /// <param name="eventName">Event name</param>
        /// <param name="onData">Methods that handle event</param>
        void On<T1,T2>(string eventName, Action<T1, T2> onData);
        /// <summary>
        /// Set handler for event from hub
        /// </summary>
        /// <typeparam name="T1">Type of event argument</typeparam>
        /// <param name="eventName">Event name</param>
        /// <param name="onData">Methods that handle event</param>
        void On<T1>(string eventName, Action<T1> onData);
        /// <summary>
        /// Set handler for event from hub
        /// </summary>
        /// <param name="eventName">Event name</param>
        /// <param name="onData">Methods that handle event</param>
        void On(string eventName, Action onData);
        /// <summary>
        /// Set handler for event from hub
        /// </summary>
        /// <typeparam name="T1">Type of event argument</typeparam>
        /// <typeparam name="T2">Type of event argument</typeparam>
        /// <typeparam name="T3">Type of event argument</typeparam>
        /// <param name="eventName">Event name</param>
        /// <param name="onData">Methods that handle event</param>
        void On<T1, T2, T3>(string eventName, Action<T1, T2, T3> onData);
        /// <summary>
        /// Set handler for when connection is closed.
        /// </summary>
        event Func<Exception, Task> Closed;
        /// <summary>
        /// Set handler for when connection is reconnected.
        /// </summary>
        event Func<string, Task> Reconnected;
        /// <summary>
        /// Test if connection is active
        /// </summary>
        bool IsConnected();
        /// <summary>
        /// Set handler for when connection is connected.
        /// </summary>
        Func<ISignalrConnectionManager, Task> OnConnected { get; set; }
    }
}
