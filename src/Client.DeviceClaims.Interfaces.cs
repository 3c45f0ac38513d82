/*
 * Device claims that TokenParser.CreateDeviceClaimsToken serializes as the payload of an unsigned
 * JWT.
 */
using System.Collections.Generic;

namespace Shared.Client.DeviceClaims.Interfaces
{
    public struct DeviceClaimsToken
    {
        public Dictionary<string, string> Claims { get; set; }
    }
}
