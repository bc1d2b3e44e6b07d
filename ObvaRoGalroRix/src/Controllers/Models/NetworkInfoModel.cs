/*
 * Turns a NetworkInfo into an anonymous object of strings and returns null when the input is null.
 */
using ObvaRo.ObvaRo4.StreamIO.IP;

namespace ObvaRo.GalroRix.Controllers.Models
{
    public class NetworkInfoModel
    {
        public static object NetworkInfoToObj(NetworkInfo networkInfo)
        {
            if (networkInfo == null)
            {
                return null;
            }
            // Null addresses stay null instead of throwing, the IP assignment becomes its enum
            // name, and the MAC passes through unchanged.
            return new
            {
                ipAssignment = networkInfo.IpAssignment.ToString(),
                ipAddress = networkInfo.IpAddress?.ToString(),
                subnetMask = networkInfo.SubnetMask?.ToString(),
                gateway = networkInfo.GatewayAddress?.ToString(),
                macAddress = networkInfo.MacAddress
            };
        }
    }    
}
