/*
 * Input gathered to finish an OTP or password step. RemedyProperties supplies the claim suffix and
 * provider id that match the ClaimSuffix and ProviderId fields of OtpContract and
 * EnterPasswordContract, and it is never null unless replaced.
 */
namespace Shared.Client.Logic.Components.UserAction.Types
{
    public class OtpRequestInformation
    {
        public string? Otp { get; set; }
        public string? State { get; set; }
        /// <summary>
        /// Seconds added to the fetcher's timeout.
        /// </summary>
        public int Timeout { get; set; }
        public RemedyProperties RemedyProperties { get; set; } = new();
    }

    public class EnterPasswordInfo
    {
        public RemedyProperties RemedyProperties { get; set; } = new();
        public string? SamlToken { get; set; }
        public string? IdToken { get; set; }
        public string? SignedData { get; set; }
        public string? Password { get; set; }
    }
}
