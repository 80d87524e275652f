/*
 * Gives a reconnect delay that grows by 5 seconds per attempt with no upper limit, and logs each
 * delay with the reason for the retry.
 */
using Microsoft.AspNetCore.SignalR.Client;
using NLog;
using System;

namespace CylaLia.WeightService.ProxyClient.SignalrImplementation;
public class UnlimitedRetryPolicy : IRetryPolicy
{
    private Logger logger = LogManager.GetCurrentClassLogger();
    public TimeSpan? NextRetryDelay(RetryContext retryContext)
    {
        // For example, PreviousRetryCount 3 gives 3 * 5 + 5 = 20 seconds. Because a delay is
        // always returned, retries never stop.
        var seconds = (retryContext.PreviousRetryCount * 5) + 5;
        logger.Info($"Retry count: {retryContext.PreviousRetryCount} , Next retry in {seconds} secounds :{retryContext.RetryReason?.Message}");
        return TimeSpan.FromSeconds(seconds);
    }
}
