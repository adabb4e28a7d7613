/*
 * HTTP filter that resends a request to an inner filter until it gets a success status or has
 * tried three times.
 */
using System;
using Windows.Web.Http.Filters;
using Windows.Web.Http;

namespace DaltaNia.Services.Core.Transport
{
    using IFilter = IHttpFilter;
    using TRequest = HttpRequestMessage;
    using TResult = HttpResponseMessage;

    internal class RetryFilter : IFilter
    {
        const int MaxRetries = 3;
        readonly IFilter _innerFilter;

        public RetryFilter(IFilter filter)
        {
            _innerFilter = filter;
        }

        public void Dispose()
        {
            _innerFilter.Dispose();
            GC.SuppressFinalize(this);
        }


        public Windows.Foundation.IAsyncOperationWithProgress<TResult, HttpProgress> SendRequestAsync(TRequest request)
        {
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run<TResult, HttpProgress>(async (token, progress) =>
            {
                TResult response = null;
				// MaxRetries counts all sends, so this makes three attempts, not three retries
				// after the first.
				for (int retry = 0; retry < MaxRetries; retry++)
                {
					// Disposes the failed response from the previous attempt before replacing it.
					response?.Dispose();
					response = await _innerFilter.SendRequestAsync(request).AsTask(token, progress);
					// Stops with cancellation even if the send itself finished.
					token.ThrowIfCancellationRequested();

					if (response.IsSuccessStatusCode)
						return response;
                }

                // After three failures the last unsuccessful response is returned instead of an
                // exception.
                return response;
            });
        }
    }
}
