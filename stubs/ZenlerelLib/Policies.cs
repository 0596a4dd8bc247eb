// Stand-in for the maker's Zenlerel.Policies library: the default retry policy for Flurl calls.
using Flurl.Http;
using Polly;

namespace Zenlerel.Policies
{
    public static class PolicyManager
    {
        /// <summary>
        /// Retries a call that failed on a timeout, a lost connection or a server-side status
        /// (408, 429, 5xx) three times, waiting 1, 2 and 4 seconds; other failures are not retried.
        /// </summary>
        public static IAsyncPolicy<IFlurlResponse> GetDefaultAsyncFlurlPolicy(Action<Exception, TimeSpan> onRetry)
        {
            return Policy<IFlurlResponse>
                .Handle<FlurlHttpException>(ex => ex.StatusCode is null or 408 or 429 or >= 500)
                .WaitAndRetryAsync(3, attempt => TimeSpan.FromSeconds(Math.Pow(2, attempt - 1)),
                    (outcome, delay) => onRetry?.Invoke(outcome.Exception, delay));
        }
    }
}
