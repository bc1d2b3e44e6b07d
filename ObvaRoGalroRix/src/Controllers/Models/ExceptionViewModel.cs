/*
 * Copies an exception's message and stack trace into settable strings; the parameterless
 * constructor leaves both null.
 */
using System;

namespace ObvaRo.GalroRix.Controllers.Models
{
    public class ExceptionViewModel
    {
        public string Message { get; set; }
        public string StackTrace { get; set; }
        public ExceptionViewModel(Exception ex)
        {
            Message = ex.Message;
            StackTrace = ex.StackTrace;
        }

        public ExceptionViewModel() { }
    }
}
