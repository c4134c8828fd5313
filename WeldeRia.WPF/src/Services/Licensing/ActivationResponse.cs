using System.Text.Json;
using WeldeRia.Domain.Licensing;

namespace WeldeRia.WPF.Services.Licensing;

/// <summary>How the activation service answered a key.</summary>
/// <param name="Outcome">How the exchange ended.</param>
/// <param name="Token">The licence token the service signed; only with <see cref="ActivationOutcome.Activated"/>.</param>
/// <param name="Detail">The short code the service gave with a refusal, when it gave one.</param>
public sealed record ActivationResponse(ActivationOutcome Outcome, string? Token = null, string? Detail = null)
{
    /// <summary>
    /// Turns an HTTP status and the body that came with it into an outcome. A success whose body
    /// is not JSON throws <see cref="JsonException"/>, which the caller reports as an unreadable answer.
    /// </summary>
    public static ActivationResponse Read(int statusCode, string body)
    {
        if (statusCode is >= 200 and < 300)
        {
            using var answer = JsonDocument.Parse(body);
            return new ActivationResponse(ActivationOutcome.Activated, Text(answer.RootElement, "token"),
                Text(answer.RootElement, "detail"));
        }

        var outcome = statusCode switch
        {
            400 => ActivationOutcome.InvalidRequest,
            404 => ActivationOutcome.KeyNotFound,
            409 => ActivationOutcome.KeyAlreadyActive,
            410 => ActivationOutcome.KeyRevoked,
            429 => ActivationOutcome.RateLimited,
            >= 500 and < 600 => ActivationOutcome.ServerError,
            _ => ActivationOutcome.UnexpectedResponse,
        };

        return new ActivationResponse(outcome, Detail: RefusalDetail(body));
    }

    /// <summary>The <c>detail</c> of a refusal, or null when its body is not JSON (a proxy's error page, say).</summary>
    private static string? RefusalDetail(string body)
    {
        try
        {
            using var answer = JsonDocument.Parse(body);
            return Text(answer.RootElement, "detail");
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>The named string member of a JSON object, or null.</summary>
    private static string? Text(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object
        && element.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
}
