/*
 * Applies the timeout, in milliseconds, given to the constructor to every request this WebClient
 * makes, by setting it on each WebRequest as it is created.
 */
using System;
using System.Net;

namespace Melissa.Helpers
{
    /// <summary>
    /// WebClient с таймаутом запроса в миллисекундах
    /// </summary>
    public class WebClientWithTimeout : WebClient
    {
        private readonly int timeout;

        public WebClientWithTimeout(int timeout)
        {
            this.timeout = timeout;
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest request = base.GetWebRequest(address);
            request.Timeout = timeout;
            return request;
        }
    }
}
