/*
 * Thrown when a requested device, dataset or signal cannot be found.
 */
using System;

namespace ObvaRo.GalroRix.Http
{
    public class ResourceNotFoundException : Exception
    {
        public ResourceNotFoundException(string msg) : base(msg)
        {
        }
    }
}
