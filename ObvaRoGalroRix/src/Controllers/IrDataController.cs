/*
 * Serves the signal database under /api/irdata as a read-only tree: every device name with its
 * signal names, the signal names of one dataset, and one signal serialized to JSON. Every action
 * goes through the injected SignalDbService. A null from that service is reported as
 * ResourceNotFoundException, with a message naming the missing dataset or signal.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using ObvaRo.Util;
using ObvaRo.Util.Serialization;
using ObvaRo.GalroRix.Core;
using ObvaRo.GalroRix.Http;

namespace ObvaRo.GalroRix.Controllers
{
    [Route("/api/irdata")]
    [ApiController]
    public class IrDataController : ControllerBase
    {
        private readonly SignalDbService signalDbService;

        public IrDataController(SignalDbService signalDbService)
        {
            this.signalDbService = signalDbService;
        }

        [HttpGet]
        public IEnumerable<object> Get()
        {
            // Select is lazy, so GetSignalNamesInDevice runs once per device while the result is
            // enumerated for the response, not when this line runs.
            return signalDbService.GetDeviceNames().Select(d => new
            {
                Device = d,
                Signals = signalDbService.GetSignalNamesInDevice(d)
            });
        }

        [HttpGet("{dataset}")]
        public IList<string> GetDataset(string dataset)
        {
            var signals = signalDbService.GetSignalNamesInDevice(dataset);
            if (signals == null)
            {
                throw new ResourceNotFoundException("No dataset called '" + dataset + "'.");
            }

            return signals;
        }

        [HttpGet("{dataset}/{signal}")]
        public string GetSignal(string dataset, string signal)
        {
            // The dataset is checked first, so a missing dataset and a missing signal in an
            // existing dataset get different messages.
            var signals = signalDbService.GetSignalNamesInDevice(dataset);
            if (signals == null)
            {
                throw new ResourceNotFoundException("No dataset called '" + dataset + "'.");
            }

            var irData = signalDbService.GetSignal(dataset, signal);
            if (irData is null)
            {
                throw new ResourceNotFoundException($"No signal '{signal}' in dataset '{dataset}'.");
            }

            return Serializer.IrPacketToJson(irData);
        }
    }
}
