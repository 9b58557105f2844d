/*
 * An HttpMessageHandler that answers requests without a network, recording each request body and
 * the last segment of its URI in concurrent queues. Every call increments Attempts first. Offline
 * then throws before anything is recorded, and RetryOnce turns the next recorded request into one
 * 503 response with a five-second Retry-After. Every other request gets a 200 response.
 */
using System.Linq;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace LootGodot;

internal sealed class StatisticsCaptureHandler : HttpMessageHandler
    {
        public readonly System.Collections.Concurrent.ConcurrentQueue<string> Reports = new();
        public readonly System.Collections.Concurrent.ConcurrentQueue<string> Endpoints = new();
        public volatile bool Offline, RetryOnce;
        public int Count => Reports.Count;
        /// <summary>
        /// Read with Volatile so callers on other threads see the latest increment.
        /// </summary>
        public int Attempts => System.Threading.Volatile.Read(ref _attempts);
        private int _attempts;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, System.Threading.CancellationToken cancellationToken)
        {
            System.Threading.Interlocked.Increment(ref _attempts);
            if (Offline) throw new HttpRequestException("Simulated offline");
            string report = await request.Content!.ReadAsStringAsync(cancellationToken);
            Reports.Enqueue(report);
            Endpoints.Enqueue(request.RequestUri!.Segments.Last());
            if (RetryOnce)
            {
                // Cleared before responding, so only the first request after setting it gets the
                // busy response.
                RetryOnce = false;
                return new HttpResponseMessage(System.Net.HttpStatusCode.ServiceUnavailable)
                { Content = new StringContent("{\"code\":\"database_busy\"}"), Headers = { RetryAfter = new System.Net.Http.Headers.RetryConditionHeaderValue(TimeSpan.FromSeconds(5)) } };
            }
            return new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new StringContent("{\"changed\":true}") };
        }
    }
