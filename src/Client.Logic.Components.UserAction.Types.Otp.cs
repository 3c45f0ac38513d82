/*
 * Result types for OTP initialization. Each IOtpSeed class carries only the fields that one kind
 * of second factor needs, a subset of the flat fields in OtpInitializationResponseContract.
 * IOtpSeed declares no members, so callers choose their behaviour by runtime type, as Program does
 * when it prints the type name. All properties are read-only and are set once through the primary
 * constructors.
 */
namespace Shared.Client.Logic.Components.UserAction.Types.Otp
{
    public interface IOtpSeed
    {
    }

    public class SecretOtp(string? secret, string? barcode, string? otpAuthUrl, string? inputType) : IOtpSeed
    {
        public string? Secret { get; } = secret;
        public string? Barcode { get; } = barcode;
        public string? OtpAuthUrl { get; } = otpAuthUrl;
        public string? InputType { get; } = inputType;
    }

    public class RadiusChallenge(string? responseMessage, string? state, int timeout, string? inputType) : IOtpSeed
    {
        public string? ResponseMessage { get; } = responseMessage;
        public string? State { get; } = state;
        public int Timeout { get; } = timeout;
        public string? InputType { get; } = inputType;
    }

    public class PushOtp(bool sendPassword, int timeout) : IOtpSeed
    {
        public bool SendPassword { get; } = sendPassword;
        public int Timeout { get; } = timeout;
    }

    public class FIDO2Otp(string? challenge, bool isRegistrationFlow) : IOtpSeed
    {
        public string? Challenge { get; } = challenge;
        public bool IsRegistrationFlow { get; } = isRegistrationFlow;
    }

    public class NoSeed(string? inputType) : IOtpSeed
    {
        public string? InputType { get; } = inputType;
    }
}
