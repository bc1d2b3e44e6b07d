/*
 * Middleware that catches any exception thrown further down the request pipeline and answers with
 * a JSON body holding Message and StackTrace. The two exception types give downstream code a way
 * to pick the client-facing status.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using NLog;
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Text.Json;

namespace ObvaRo.GalroRix.Http;

public class ForbiddenException : Exception {
    public ForbiddenException(string msg) : base(msg) { }
}

public class BadRequestException : Exception {
    public BadRequestException(string msg) : base(msg) { }
}

public class ExceptionHandler
{
    private static readonly Logger logger = LogManager.GetCurrentClassLogger();

    private readonly RequestDelegate next;

    public ExceptionHandler(RequestDelegate next) => this.next = next;

    public async Task Invoke(HttpContext context, IWebHostEnvironment env)
    {
        try
        {
            await next(context);
        }
        catch (Exception e)
        {
            await HandleExceptionAsync(context, env, e);
        }
    }

    private static Task HandleExceptionAsync(HttpContext context, IWebHostEnvironment env, Exception exception)
    {
        HttpStatusCode statusCode;
        string msg;
        var stackTrace = string.Empty;

        var type = exception?.GetType();
        // Types are compared exactly, not with "is", so a subclass of any of these exceptions
        // falls through to the 500 branch.
        if (type == typeof(BadRequestException))
        {
            msg = exception.Message;
            statusCode = HttpStatusCode.BadRequest;
        }
        else if (type == typeof(ResourceNotFoundException))
        {
            msg = exception.Message;
            statusCode = HttpStatusCode.NotFound;
        }
        else if (type == typeof(ForbiddenException))
        {
            msg = exception.Message;
            statusCode = HttpStatusCode.Forbidden;
        }
        else
        {
            statusCode = HttpStatusCode.InternalServerError;
            msg = exception?.Message;
            // Outside Development the StackTrace field is sent as an empty string rather than
            // omitted.
            if (env.IsEnvironment("Development"))
                stackTrace = exception?.StackTrace;
        }

        // Every mapped exception is logged here, including the 400, 403 and 404 cases, not only
        // the 500s.
        logger.Error(exception, "Exception from HTTP request:");

        // An anonymous object serializes with its property names as written, e.g.
        // {"Message":"...","StackTrace":""}.
        var exceptionJson = JsonSerializer.Serialize(new { Message = msg, StackTrace = stackTrace });
        context.Response.ContentType = "application/json";
        context.Response.StatusCode = (int)statusCode;
        return context.Response.WriteAsync(exceptionJson);
    }
}
