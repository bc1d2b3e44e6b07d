/*
 * Base class for the API controllers. It supplies a helper that turns an AggregateException into
 * newline-separated text of messages and, on request, stack traces.
 */
using Microsoft.AspNetCore.Mvc;
using NLog;
using System;
using System.Reflection;
using System.Text;

namespace ObvaRo.GalroRix.Controllers
{
    public abstract class ApiControllerBase : ControllerBase
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public static string AggregateExceptionToString(AggregateException aex, bool includeStackTrace)
        {
            var sb = new StringBuilder();
            // Handle calls the lambda for each direct inner exception. The lambda returns true
            // every time, so all are marked handled and Handle does not rethrow.
            aex.Handle(ex =>
                       {
                           // A TargetInvocationException's own message is skipped and its whole
                           // inner chain is appended instead. A wrapper holding A, where A holds
                           // B, gives A's message and then B's.
                           if (ex is TargetInvocationException)
                           {
                               while (ex.InnerException != null)
                               {
                                   sb.Append(ex.InnerException.Message + "\n");
                                   if (includeStackTrace)
                                   {
                                       sb.Append(ex.InnerException.StackTrace + "\n");
                                   }
                                   ex = ex.InnerException;
                               }
                           }
                           else
                           {
                               sb.Append(ex.Message + "\n");
                               if (includeStackTrace)
                               {
                                   sb.Append(ex.StackTrace + "\n");
                               }
                           }

                           return true;
                       });
            
            return sb.ToString();
        }
        
    }
    

}
