/*
 * Carries an exception's message and stack trace as settable strings. The parameterless
 * constructor leaves both null.
 */
using System;

namespace ObvaRo.GalroRix.Models
{
    public class ExceptionViewModel
    {
        public ExceptionViewModel(Exception ex)
        {
            Message = ex.Message;
            StackTrace = ex.StackTrace;
        }

        public ExceptionViewModel()
        {
            
        }
            
        public string Message { get; set; }
        public string StackTrace { get; set; }
    }
}
