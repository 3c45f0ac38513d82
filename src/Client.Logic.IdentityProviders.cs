/*
 * IdentityProvider holds sign-in credentials and combines them with a DeviceInfo into a
 * LoginContract. OnBoardingCookie and Otp are left null in that contract. Program fills DeviceInfo
 * with a fixed device id and the machine name.
 */
using System;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.IdentityProviders
{
    public class IdentityProvider
    {
        public Guid Id { get; set; }
        public string? UserName { get; set; }
        public string? Password { get; set; }

        public LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo) => new()
        {
            ProviderId = Id,
            UserName = UserName,
            Password = Password,
            Device = deviceInfo,
        };
    }

    public class DeviceInfo
    {
        public string? DeviceId { get; set; }
        public string? HostName { get; set; }
    }
}
