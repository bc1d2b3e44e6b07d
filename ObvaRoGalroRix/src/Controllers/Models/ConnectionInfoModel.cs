/*
 * Flattens a ConnectionInfo into an anonymous object with lowercase or camel-case field names. A
 * MAC string is added only when the location is IP based.
 */
using ObvaRo.ObvaRo4;
using ObvaRo.ObvaRo4.StreamIO.IP;
using ObvaRo.GalroRix.Core;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObvaRo.GalroRix.Controllers.Models
{
    public class ConnectionInfoModel
    {
        public static object ConnInfoToObj(ConnectionInfo connInfo)
        {
            // Locations that are not IP based keep this empty string as their mac field.
            string macAddress = "";
            if (connInfo.LocationInfo is ObvaRo4IpLocationInfo ipLocationInfo)
            {
                macAddress = IpUtils.MacAddrBytesToStr(ipLocationInfo.MACAddress);
            }
            // A null IpAddress is reported as "USB", and timer carries the remaining time of the
            // connection timer.
            return new
            {
                name = connInfo.LocationInfo.Name,
                productName = connInfo.LocationInfo.ProductName,
                ipaddress = connInfo.IpAddress?.ToString() ?? "USB",
                isallowed = connInfo.IsAllowed,
                status = connInfo.ConnectionStatus.ToString(),
                timer = connInfo.ConnectionTimer.RemainingTime,
                mac = macAddress,
                hasNetInterface = connInfo.HasNetworkInterface
            };
        }
    }    
}
