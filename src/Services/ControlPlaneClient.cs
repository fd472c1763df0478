/*
 * Fetches the plan list, creates a payment for a plan and e-mail, then either completes a mock
 * payment or reads its status by the order id that creation returned. All four calls go through
 * SendAsync, which shares one static HttpClient and one set of web JSON options, so the class
 * keeps no state of its own. Property names are written in camelCase and matched without regard to
 * case when answers are read.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace VPN.Services;

/// <summary>
/// Calls the payment part of the service's control-plane API. The base address is
/// https://host on port 443 and http://host:port on any other port. A non-success answer throws
/// with the server's "error" text, or the HTTP status when the body has none.
/// </summary>
public sealed class ControlPlaneClient
{
    /// <summary>
    /// Web defaults give camelCase names on write and case-insensitive names on read. The same
    /// options serialize request bodies and deserialize answers.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// One client serves every call and every instance. A request that runs past the 20 s timeout
    /// ends in a cancellation exception rather than an answer.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// One entry of the "plans" array; PriceRub is taken as a whole number.
    /// </summary>
    public sealed record PaymentPlan(string Id, string Label, int Days, int PriceRub, string Role, int DeviceLimit);

    /// <summary>
    /// WidgetPayload is kept as raw JSON for whoever renders the payment widget, and is null when
    /// the answer has none.
    /// </summary>
    public sealed record PaymentIntent(string OrderId, string Provider, JsonElement? WidgetPayload);

    /// <summary>
    /// Paid tells that the order is settled. Login, Key, Expires, Role, DeviceLimit and Extended
    /// are the same fields that PaymentResult carries onward.
    /// </summary>
    public sealed record PaymentStatusResult(
        string Status,
        bool Paid,
        string? Message,
        string? Login,
        string? Key,
        DateTimeOffset? Expires,
        string? Role,
        int DeviceLimit,
        bool Extended);

    /// <summary>
    /// Matches an answer shaped as {"plans": [...]}.
    /// </summary>
    private sealed record PlansResponse(List<PaymentPlan> Plans);

    public async Task<IReadOnlyList<PaymentPlan>> GetPaymentPlansAsync(string host, int port, CancellationToken cancellationToken)
    {
        var response = await SendAsync<PlansResponse>(HttpMethod.Get, host, port, "api/payments/plans", null, cancellationToken);
        // An answer without a "plans" field leaves the list null, so the caller gets an empty list
        // instead.
        return response.Plans ?? [];
    }

    public Task<PaymentIntent> CreatePaymentAsync(
        string host,
        int port,
        string planId,
        string email,
        bool offerAccepted,
        bool recurrentAccepted,
        string paymentMode,
        CancellationToken cancellationToken)
    {
        // The anonymous object is serialized with camelCase names: planId, email, offerAccepted,
        // recurrentAccepted, paymentMode.
        var body = new { planId, email, offerAccepted, recurrentAccepted, paymentMode };
        return SendAsync<PaymentIntent>(HttpMethod.Post, host, port, "api/payments", body, cancellationToken);
    }

    public Task<PaymentStatusResult> CompleteMockPaymentAsync(string host, int port, string orderId, CancellationToken cancellationToken)
    {
        // The order id is escaped so that a slash or a space in it stays inside one path segment.
        return SendAsync<PaymentStatusResult>(HttpMethod.Post, host, port, $"api/payments/{Uri.EscapeDataString(orderId)}/mock-complete", null, cancellationToken);
    }

    public Task<PaymentStatusResult> GetPaymentStatusAsync(string host, int port, string orderId, CancellationToken cancellationToken)
    {
        return SendAsync<PaymentStatusResult>(HttpMethod.Get, host, port, $"api/payments/{Uri.EscapeDataString(orderId)}", null, cancellationToken);
    }

    private static async Task<T> SendAsync<T>(HttpMethod method, string host, int port, string path, object? body, CancellationToken cancellationToken)
    {
        var baseUrl = port == 443 ? $"https://{host}" : $"http://{host}:{port}";
        using var request = new HttpRequestMessage(method, $"{baseUrl}/{path}");
        if (body != null)
        {
            request.Content = JsonContent.Create(body, options: JsonOptions);
        }

        using var response = await Http.SendAsync(request, cancellationToken);
        // The body is read before the status check so that a failed answer can still give its
        // error text.
        var text = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException(ReadError(text) ?? $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}", null, response.StatusCode);
        }

        // A literal "null" body deserializes to null and is turned into an exception here, so
        // callers never receive null.
        return JsonSerializer.Deserialize<T>(text, JsonOptions)
               ?? throw new InvalidOperationException("Empty answer from the control plane.");
    }

    /// <summary>
    /// Returns text only when the root is an object whose "error" field is a string. Any other
    /// shape, or a body that is not JSON (such as an HTML error page), gives null, and SendAsync
    /// then falls back to the status line.
    /// </summary>
    private static string? ReadError(string text)
    {
        try
        {
            using var document = JsonDocument.Parse(text);
            return document.RootElement.ValueKind == JsonValueKind.Object
                   && document.RootElement.TryGetProperty("error", out var error)
                   && error.ValueKind == JsonValueKind.String
                ? error.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
