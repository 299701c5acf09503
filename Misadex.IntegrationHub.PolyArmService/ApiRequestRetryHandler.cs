/*
 * Wraps HTTP calls in a Polly retry policy that retries on transport errors, cancellations and,
 * for raw responses, non-success status codes. Each retry is logged, and the wait before it comes
 * from backoffLogic. When the retries run out, Polly returns the last failed response or rethrows
 * the last exception.
 */
using Misadex.IntegrationHub.ArmService;
using Polly;
using Serilog;
using Serilog.Events;

namespace Misadex.IntegrationHub.PolyArmService;

internal class ApiRequestRetryHandler (int maxRetries = 20, int firstHalfSeconds = 30, double secondHalfBase = 2.5)
{
    private readonly int _maxRetries = maxRetries;
    private readonly int _firstHalfSeconds = firstHalfSeconds;
    private readonly double _secondHalfBase = secondHalfBase;

    /// <summary>
    /// Retries up to _maxRetries times after the first call. If every attempt fails, the caller
    /// receives the last non-success response rather than an exception.
    /// </summary>
    public async Task<HttpResponseMessage> Request(Func<Task<HttpResponseMessage>> action, string requestUri)
    {
        return await Policy
            .Handle<HttpRequestException>()
            .Or<System.Net.Sockets.SocketException>()
            .Or<TaskCanceledException>()
            .OrResult<HttpResponseMessage>(x => !x.IsSuccessStatusCode)
            .WaitAndRetryAsync(_maxRetries,
                backoffLogic,
                async (result, delay, retry, _) =>
                {
                    // The handled outcome may be an exception or a failed response, so the whole
                    // result is passed to ApiFailure.Describe for the log text.
                    var failure = await ApiFailure.Describe(result);
                    logRetry(failure, result.Exception, delay, retry, requestUri);
                })
            .ExecuteAsync(action);
    }

    /// <summary>
    /// Retries only on the listed exceptions. A result of any value counts as success, because
    /// there is no result predicate.
    /// </summary>
    public async Task<TResult> Request<TResult>(Func<Task<TResult>> action, string requestUri)
    {
        return await Policy
            .Handle<HttpRequestException>()
            .Or<System.Net.Sockets.SocketException>()
            .Or<TaskCanceledException>()
            .WaitAndRetryAsync(_maxRetries,
                backoffLogic,
                (exception, delay, attempt, _) => logRetry(exception.Message, exception, delay, attempt, requestUri))
            .ExecuteAsync(action);
    }

    private void logRetry(string failure, Exception? exception, TimeSpan delay, int retryAttempt, string requestUri)
    {
        // Integer halving sets the threshold. With 20 retries, attempts 1 to 10 log as Warning and
        // attempts 11 to 20 log as Error.
        var logLevel = retryAttempt <= _maxRetries / 2 ? LogEventLevel.Warning : LogEventLevel.Error;
        Log.Write(logLevel, exception, 
                "Error calling API '{RequestUri}': {Failure}. Retrying in {DelaySeconds} seconds. Attempt {Attempt} of {MaxRetries}",
                requestUri, failure, delay.TotalSeconds, retryAttempt, _maxRetries);
    }
    /// <summary>
    /// With the defaults (20, 30, 2.5), retries 1 to 10 wait 30 s each. Retry 11 then waits 2.5^1 =
    /// 2.5 s, retry 12 waits 6.25 s, and retry 20 waits 2.5^10, about 9537 s.
    /// </summary>
    private TimeSpan backoffLogic(int retryAttempt)
    {
        var exponentPoint = _maxRetries / 2;
        if (retryAttempt > exponentPoint)
            return TimeSpan.FromSeconds(Math.Pow(_secondHalfBase, retryAttempt - exponentPoint));
        return TimeSpan.FromSeconds(_firstHalfSeconds);
    }
}
