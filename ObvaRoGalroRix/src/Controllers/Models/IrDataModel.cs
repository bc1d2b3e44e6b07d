using ObvaRo.IR;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObvaRo.GalroRix.Controllers.Models
{    
    /// <summary>
    /// Carries one infrared signal request from a client; no defaults are set, so numeric fields
    /// start at zero.
    /// </summary>
    public class IrDataModel
    {
        public string Dataset { get; set; }
        public string Signal { get; set; }
        public int Duration { get; set; }
        public int Repeats { get; set; }
        public string Data { get; set; }
        public int MaxLengths { get; set; }
        public string JsonData { get; set; }
    }    
}
