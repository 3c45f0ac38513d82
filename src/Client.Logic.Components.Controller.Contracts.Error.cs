using System.Text.Json;

namespace Shared.Client.Logic.Components.Controller.Contracts.Error
{
    public class NotAcceptableRestErrorContract
    {
        public string? Message { get; set; }

        /// <summary>
        /// The parsed error body, or null where the body is not JSON.
        /// </summary>
        public static NotAcceptableRestErrorContract? FromBody(string? body)
        {
            try
            {
                return JsonSerializer.Deserialize<NotAcceptableRestErrorContract>(body ?? "", JsonSerializerOptions.Web);
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }
}
