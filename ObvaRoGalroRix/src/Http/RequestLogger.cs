/*
 * Middleware that logs each request's method, scheme, host and path at Info level, then passes the
 * context on to the next component. The query string is not part of the logged line.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using NLog;

namespace ObvaRo.GalroRix.Http
{
    public class RequestLogger
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly RequestDelegate next;

        public RequestLogger(RequestDelegate next)
        {
            this.next = next;
        }

        public async Task Invoke(HttpContext context)
        {
            var request = context.Request;
            logger.Info($"{request.Method} {request.Scheme}://{request.Host}{request.Path}");
            await next.Invoke(context);
        }
    }
}
