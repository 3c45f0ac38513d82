/*
 * Claim suffix and provider id shared by OtpRequestInformation and EnterPasswordInfo.
 */
using System;

namespace Shared.Client.Logic.Components.UserAction
{
    public class RemedyProperties
    {
        public string? ClaimSuffix { get; set; }
        public Guid ProviderId { get; set; }
    }
}
