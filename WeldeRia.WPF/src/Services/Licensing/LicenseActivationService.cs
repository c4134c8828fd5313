using System.Net.Http.Json;
using System.Text.Json;
using Serilog;
using WeldeRia.Domain;
using WeldeRia.Domain.Licensing;

namespace WeldeRia.WPF.Services.Licensing;

/// <summary>
/// Trades a purchased activation key for a signed licence with the WeldeRia activation service.
/// </summary>
/// <remarks>
/// A failure of the network, a timeout or an unreadable answer comes back as one of the outcomes named in
/// <see cref="ActivationOutcome"/>, so the screen that asked for the key reads an outcome instead of catching an
/// exception. Neither the key nor the token the service signs is ever written to the log.
/// </remarks>
public class LicenseActivationService
{
    /// <summary>The name the service's HTTP client is registered under.</summary>
    public const string HttpClientName = "licence-activation";

    /// <summary>How long a request may take before it is treated as a network problem, so a dead connection can never leave the button spinning.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

    private readonly IHttpClientFactory _httpClientFactory;

    public LicenseActivationService(IHttpClientFactory httpClientFactory)
    {
        _httpClientFactory = httpClientFactory;
    }

    /// <summary>Asks the service to sign a licence for this machine in exchange for <paramref name="activationKey"/>.</summary>
    public async Task<ActivationResponse> RedeemAsync(string activationKey, string machineFingerprint, string appVersion, CancellationToken cancellationToken = default)
    {
        // The linked source ends the request either when the caller cancels or when Timeout
        // passes, whichever comes first.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        timeout.CancelAfter(Timeout);

        try
        {
            var client = _httpClientFactory.CreateClient(HttpClientName);

            using var response = await client.PostAsJsonAsync(
                AppIdentity.ActivationApiUrl,
                new { activationKey, machineFingerprint, appVersion },
                timeout.Token).ConfigureAwait(false);

            // The body is read with the same token, so a stalled response counts against the same
            // 15 seconds.
            var body = await response.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false);

            // Every HTTP status, success or not, is turned into an outcome by
            // ActivationResponse.Read instead of throwing here.
            return ActivationResponse.Read((int)response.StatusCode, body);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return new ActivationResponse(ActivationOutcome.NoConnection);
        }
        catch (OperationCanceledException)
        {
            Log.Warning("Licence activation timed out after {Seconds}s", Timeout.TotalSeconds);

            return new ActivationResponse(ActivationOutcome.NoConnection);
        }
        catch (HttpRequestException ex)
        {
            // Only the exception is logged. The key, fingerprint and body never reach the log.
            Log.Warning(ex, "Could not reach the activation service");

            return new ActivationResponse(ActivationOutcome.NoConnection);
        }
        catch (JsonException ex)
        {
            Log.Warning(ex, "The activation service answered something unreadable");

            return new ActivationResponse(ActivationOutcome.UnexpectedResponse);
        }
    }
}
