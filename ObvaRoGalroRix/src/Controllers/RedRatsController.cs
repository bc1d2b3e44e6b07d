/*
 * Maps /api/redrats onto RrHubController to list, inspect, configure, remove, block, allow,
 * rename, reset and send signals to devices. Each per-device action rejects an empty id and turns
 * the id into a Command keyed by IP address, MAC address or name through CreateCommandFromId. Most
 * actions then resolve the Command with GetConnInfoOrThrow, which rejects unknown and blocked
 * devices; Allow looks the device up directly, so a blocked device can be allowed again. Blocking
 * hub calls run on the thread pool through Task.Run. Send, reset and NIC reset replies must read
 * OK, or an exception is thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using ConnectionInfo = ObvaRo.GalroRix.Core.ConnectionInfo;
using ObvaRo.ObvaRo4.StreamIO;
using ObvaRo.ObvaRo4.StreamIO.IP;
using ObvaRo.GalroRix.Controllers.Models;
using ObvaRo.GalroRix.Core;
using ObvaRo.GalroRix.Http;
using ObvaRo.Util.Serialization;

namespace ObvaRo.GalroRix.Controllers
{
    [Route("/api/redrats")]
    [ApiController]
    public class RedRatsController : ControllerBase
    {
        /// <summary>
        /// Injected hub whose RedRats list, ConnectionManager and device operations back every
        /// action here.
        /// </summary>
        private readonly RrHubController rrHubController;

        public RedRatsController(RrHubController rrHubController)
        {
            this.rrHubController = rrHubController;
        }

        [HttpGet]
        public async Task<IEnumerable<object>> Get(bool rescan)
        {
            // With rescan=true, FindRedRats runs to completion on a pool thread before the list is
            // read; otherwise the current list is returned as it is.
            if (rescan)
            {
                await Task.Run(rrHubController.FindRedRats);
            }
            // The list is sorted by location name, and the projection is lazy, so it runs while
            // the response is serialized.
            return rrHubController.RedRats.OrderBy(r => r.LocationInfo.Name).Select(ConnectionInfoModel.ConnInfoToObj);
        }

        [HttpGet("{id}")]
        public object? Get(string id)
        {
            CheckObvaRoId(id);
            var command = CreateCommandFromId(id);

            return ConnectionInfoModel.ConnInfoToObj(GetConnInfoOrThrow(command));
        }

        [HttpGet("{id}/firmwareversion")]
        public async Task<string> GetFirmwareVersionAsync(string id)
        {
            CheckObvaRoId(id);
            Command command = CreateCommandFromId(id);

            // The result is discarded; the call is made only for its not-found and blocked checks.
            GetConnInfoOrThrow(command);

            // The query text selects what is read. Unlike reset, this reply is returned trimmed
            // without an OK check, and so are the serial number and other query replies below.
            command.HardwareQuery = "firmware version";
            var response = await Task.Run(() => rrHubController.HandleHardwareQuery(command));
            return response.Message.Trim();
        }

        [HttpGet("{id}/serialnumber")]
        public async Task<string> GetSerialNumberAsync(string id)
        {
            CheckObvaRoId(id);
            Command command = CreateCommandFromId(id);

            GetConnInfoOrThrow(command);

            command.HardwareQuery = "serial number";
            var response = await Task.Run(() => rrHubController.HandleHardwareQuery(command));
            return response.Message.Trim();
        }

        [HttpGet("{id}/network")]
        public async Task<object?> GetNetworkInfoAsync(string id)
        {
            CheckObvaRoId(id);
            Command command = CreateCommandFromId(id);

            ConnectionInfo connInfo = GetConnInfoOrThrow(command);

            // GetNetworkInfo runs on a pool thread, like the other device calls in this
            // controller.
            return await Task.Run(() => NetworkInfoModel.NetworkInfoToObj(connInfo.GetNetworkInfo()));
        }

        [HttpPut("{id}/network")]
        public async Task<IActionResult> SetNetworkInfoAsync(string id, [FromForm] bool dhcp, [FromForm] string? ipAddress, [FromForm] string? netmask, [FromForm] string? gateway)
        {
            CheckObvaRoId(id);
            var command = CreateCommandFromId(id);

            var connInfo = GetConnInfoOrThrow(command);

            // Settings are read before the interface check, then changed in a copy so unchanged
            // fields keep their current values and the device's own settings stay as they are
            // until they are compared with the new ones.
            NetworkInfo current = await Task.Run(() => connInfo.GetNetworkInfo());

            // A device without a network interface gets 403, and no settings are sent to it.
            if (!connInfo.HasNetworkInterface)
            {
                return StatusCode(StatusCodes.Status403Forbidden);
            }
            NetworkInfo networkInfo = new NetworkInfo { IpAssignment = current.IpAssignment, IpAddress = current.IpAddress, SubnetMask = current.SubnetMask, GatewayAddress = current.GatewayAddress, MacAddress = current.MacAddress };

            if (!dhcp)
            {
                if (!IPAddress.TryParse(ipAddress, out var outIpAddress))
                {
                    throw new Exception($"Unable to parse IP address '{ipAddress}'");
                }

                if (!IPAddress.TryParse(netmask, out var outNetmask))
                {
                    throw new Exception($"Unable to parse subnet-mask '{netmask}'");
                }

                if (!IPAddress.TryParse(gateway, out var outGateway))
                {
                    throw new Exception($"Unable to parse gateway address '{gateway}'");
                }

                networkInfo.IpAssignment = NetworkInfo.AddressAssignEnum.STATIC;
                networkInfo.IpAddress = outIpAddress;
                networkInfo.SubnetMask = outNetmask;
                networkInfo.GatewayAddress = outGateway;
            }
            else
            {
                networkInfo.IpAssignment = NetworkInfo.AddressAssignEnum.DHCP;
            }

            // SetNetworkConfigAsync is awaited directly, not wrapped in Task.Run like the other
            // hub calls here.
            await rrHubController.SetNetworkConfigAsync(command, networkInfo);

            // Success is reported as 205 Reset Content rather than 200.
            return StatusCode(StatusCodes.Status205ResetContent);
        }

        [HttpDelete("{id}")]
        public IActionResult Remove(string id)
        {
            CheckObvaRoId(id);
            var command = CreateCommandFromId(id);

            GetConnInfoOrThrow(command);

            // GetConnInfoOrThrow runs first, so a device on the blocked list cannot be removed
            // through this route.
            rrHubController.RemoveObvaRo(command, false);

            return Ok();
        }

        [HttpPut("{id}/block")]
        public IActionResult Block(string id)
        {
            CheckObvaRoId(id);
            Command command = CreateCommandFromId(id);

            GetConnInfoOrThrow(command);

            // Blocking a device that is already blocked fails in GetConnInfoOrThrow with
            // ForbiddenException and never reaches BlockObvaRo.
            rrHubController.BlockObvaRo(command, false);

            return Ok();
        }

        [HttpPut("{id}/allow")]
        public IActionResult Allow(string id)
        {
            CheckObvaRoId(id);
            var command = CreateCommandFromId(id);

            // GetConnInfoOrThrow is bypassed because it would reject exactly the blocked devices
            // this action exists for; only an unknown id is rejected here.
            var connInfo = rrHubController.ConnectionManager.GetConnectionInfo(command);

            if (connInfo is null)
            {
                throw new ResourceNotFoundException($"Unable to find ObvaRo device with id '{command.ObvaRoId}'.");
            }

            rrHubController.AllowObvaRo(command, false);

            return Ok();
        }

        [HttpPut("{id}/name")]
        public IActionResult SetName(string id, [FromForm] string? newName)
        {
            CheckObvaRoId(id);
            Command command = CreateCommandFromId(id);

            GetConnInfoOrThrow(command);

            // newName is passed on as given, even when it is null or empty.
            rrHubController.SetName(command, newName);

            return Ok();
        }

        [HttpPost("{id}/{outputs}")]
        public async Task<IActionResult> SendAsync(string id, string outputs, [FromForm] IrDataModel signalData)
        {
            CheckObvaRoId(id);
            // Outputs are parsed from the route segment before the device is looked up.
            var outputPorts = CommandSource.ParseOutputs(outputs);
            Command command = CreateCommandFromId(id);

            GetConnInfoOrThrow(command);
            command.Outputs = outputPorts;
            command.DatasetName = signalData.Dataset;
            command.SignalName = signalData.Signal;
            command.RepeatDuration = signalData.Duration;
            command.RepeatCount = signalData.Repeats;
            command.Data = signalData.Data;
            command.JsonData = signalData.JsonData;
            // MaxLengths is copied only when it is positive, so 0 or a negative value leaves the
            // Command's own value.
            if (signalData.MaxLengths > 0)
            {
                command.MaxLengths = signalData.MaxLengths;
            }

            var result = await Task.Run(() =>
            {
                ReturnMessage? returnMsg = null;
                using var opCompleteEvent = new ManualResetEvent(false);
                // ProcessReturn is assigned before TransmitSignal, so a reply delivered during
                // that call still lands in returnMsg and sets the event. The event is disposed
                // when the lambda returns.
                command.ProcessReturn = (ReturnMessage message, SocketAsyncEventArgs? args) =>
                {
                    returnMsg = message;
                    opCompleteEvent.Set();
                };
                // A non-null return means the result was synchronous; null means waiting for the
                // callback, which blocks a pool thread with no timeout. The callback may already
                // have run, so a null return does not overwrite its reply.
                var syncReturnMsg = rrHubController.TransmitSignal(command);
                if (syncReturnMsg is null)
                {
                    opCompleteEvent.WaitOne();
                    return returnMsg;
                }
                return syncReturnMsg;
            });

            // Only a trimmed reply of exactly OK gives 200; any other reply text is thrown as an
            // Exception.
            return CheckCommandIsOk(result);
        }

        [HttpGet("{id}/reset")]
        public async Task<IActionResult> ResetAsync(string id)
        {
            CheckObvaRoId(id);

            var command = CreateCommandFromId(id);

            GetConnInfoOrThrow(command);

            // Unlike resetnic, reset sets no ProcessReturn callback and checks the direct return
            // of HandleHardwareQuery.
            command.HardwareQuery = "reset";
            var response = await Task.Run(() => rrHubController.HandleHardwareQuery(command));
            return CheckCommandIsOk(response);
        }

        [HttpGet("{id}/resetnic")]
        public async Task<IActionResult> ResetNicAsync(string id)
        {
            var response = await DoResetNicAsync(id);
            return CheckCommandIsOk(response);
        }

        /// <summary>
        /// Uses the same wait pattern as SendAsync, applied to a hardware query. When
        /// HandleHardwareQuery returns null, the pool thread waits without a timeout until
        /// ProcessReturn delivers the reply.
        /// </summary>
        private async Task<ReturnMessage> DoResetNicAsync(string id)
        {
            CheckObvaRoId(id);

            Command command = CreateCommandFromId(id);

            GetConnInfoOrThrow(command);

            command.HardwareQuery = "reset nic";
            return await Task.Run(() =>
            {
                ReturnMessage? returnMsg = null;
                using var resetCompleteEvent = new ManualResetEvent(false);
                command.ProcessReturn = (ReturnMessage message, SocketAsyncEventArgs? args) =>
                {
                    returnMsg = message;
                    resetCompleteEvent.Set();
                };
                var syncReturnMsg = rrHubController.HandleHardwareQuery(command);
                if (syncReturnMsg is null)
                {
                    resetCompleteEvent.WaitOne();
                    return returnMsg;
                }
                return syncReturnMsg;
            });
        }

        /// <summary>
        /// Rejects a null or empty id with BadRequestException before any parsing or lookup.
        /// </summary>
        private void CheckObvaRoId(string id)
        {
            if (string.IsNullOrEmpty(id))
                throw new BadRequestException("No identifier given for ObvaRo device.");
        }

        /// <summary>
        /// The comparison is case-sensitive after trimming: " OK\r\n" succeeds, while "ok" or
        /// "ERROR" is thrown as the Exception message.
        /// </summary>
        private IActionResult CheckCommandIsOk(ReturnMessage returnMsg)
        {
            if (returnMsg.Message.Trim() != "OK")
            {
                throw new Exception(returnMsg.Message);
            }
            return Ok();
        }

        /// <summary>
        /// An id that parses as an IP address wins. Otherwise, a trimmed 17-character id containing
        /// ':' or '-' that splits into six parts is read as a MAC address; for example,
        /// "00-1A-2B-3C-4D-5E" gives the bytes 0x00, 0x1A, 0x2B, 0x3C, 0x4D, 0x5E. Everything else,
        /// including such strings with another part count, is treated as a device name.
        /// </summary>
        private Command CreateCommandFromId(string id)
        {
            Command command;
            if (IPAddress.TryParse(id, out var ipAddress))
            {
                command = new Command { IpAddress = ipAddress };
            }
            else if (id.Trim().Length == 17 && (id.Contains('-') || id.Contains(':')))
            {
                var parts = id.Split(':', '-');
                if (parts.Length == 6)
                {
                    // A part that is not hex, or is above FF, makes byte.Parse throw instead of
                    // falling back to a name lookup.
                    var macAddress = parts.Select(s => byte.Parse(s, System.Globalization.NumberStyles.HexNumber));
                    command = new Command { MacAddress = macAddress.ToArray() };
                }
                else
                {
                    command = new Command { Name = id };
                }
            }
            else
            {
                command = new Command { Name = id };
            }
            return command;
        }

        /// <summary>
        /// Central device check. An unknown id gives ResourceNotFoundException, and a known device
        /// that is not allowed gives ForbiddenException. Several callers ignore the returned value
        /// and use this method only for these checks.
        /// </summary>
        private ConnectionInfo GetConnInfoOrThrow(Command command)
        {
            ConnectionInfo? connInfo = rrHubController.ConnectionManager.GetConnectionInfo(command);

            if (connInfo is null)
            {
                throw new ResourceNotFoundException("Unable to find ObvaRo device with id '" + command.ObvaRoId + "'.");
            }
            if (!connInfo.IsAllowed)
            {
                throw new ForbiddenException("ObvaRo with id '" + command.ObvaRoId + "' is on the blocked list.");
            }

            return connInfo;
        }
    }
}
