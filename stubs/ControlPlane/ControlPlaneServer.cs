// Stand-in for the service's control-plane server (payments part): ASP.NET Core minimal API, all
// state in memory. Orders are created with the provider the server was started with; only a
// caller holding this object (a test) may choose "mock" or settle an order, standing in for the
// payment system's notification.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace ControlPlane;

public sealed class ControlPlaneServer : IAsyncDisposable
{
    private sealed record Plan(string Id, string Label, int Days, int PriceRub, string Role, int DeviceLimit);

    private sealed class Order
    {
        public required string OrderId { get; init; }
        public required Plan Plan { get; init; }
        public required string Email { get; init; }
        public required string Provider { get; init; }
        public string Status { get; set; } = "pending";
        public string? Message { get; set; }
        public bool Extended { get; set; }
    }

    private sealed class Subscription
    {
        public required string Login { get; init; }
        public string Key { get; set; } = string.Empty;
        public DateTimeOffset Expires { get; set; }
        public string Role { get; set; } = "user";
        public int DeviceLimit { get; set; }
    }

    private sealed record CreatePaymentRequest(string? PlanId, string? Email, bool OfferAccepted, bool RecurrentAccepted, string? PaymentMode);

    private static readonly Plan[] Plans =
    [
        new("day", "1 день", 1, 49, "user", 3),
        new("week", "Неделя", 7, 149, "user", 3),
        new("month", "1 месяц VIP", 30, 299, "vip", 7),
        new("3months", "3 месяца VIP", 90, 749, "vip", 7)
    ];

    private readonly WebApplication app;
    private readonly string provider;
    private readonly ConcurrentDictionary<string, Order> orders = new();
    private readonly Dictionary<string, Subscription> subscriptions = new(StringComparer.OrdinalIgnoreCase);

    private ControlPlaneServer(WebApplication app, string provider)
    {
        this.app = app;
        this.provider = provider;
    }

    public IReadOnlyList<string> Urls => app.Urls.ToList();

    /// <summary>
    /// Port the server listens on; with "http://127.0.0.1:0" the system picks a free one.
    /// </summary>
    public int Port => new Uri(app.Urls.First()).Port;

    /// <param name="provider">"cloudpayments" or "mock".</param>
    public static async Task<ControlPlaneServer> StartAsync(string urls, string provider)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(urls);
        var server = new ControlPlaneServer(builder.Build(), provider);
        server.MapRoutes();
        await server.app.StartAsync();
        return server;
    }

    public Task WaitForShutdownAsync() => app.WaitForShutdownAsync();

    /// <summary>
    /// Marks an order paid or failed, as the payment system's notification would.
    /// </summary>
    public void Settle(string orderId, bool paid, string? message = null)
    {
        var order = orders[orderId];
        lock (order)
        {
            if (paid)
            {
                Pay(order);
            }
            else if (order.Status == "pending")
            {
                order.Status = "failed";
                order.Message = message ?? "Платёж отклонён.";
            }
        }
    }

    public ValueTask DisposeAsync() => app.DisposeAsync();

    private void MapRoutes()
    {
        app.MapGet("/api/payments/plans", () => Results.Json(new { plans = Plans }));

        app.MapPost("/api/payments", (CreatePaymentRequest request) =>
        {
            var plan = Plans.FirstOrDefault(item => item.Id.Equals(request.PlanId, StringComparison.OrdinalIgnoreCase));
            var email = request.Email?.Trim() ?? string.Empty;
            var error = plan == null ? "Unknown plan."
                : !email.Contains('@') ? "Invalid e-mail."
                : !request.OfferAccepted ? "The offer must be accepted."
                : request.PaymentMode == "recurrent" && !request.RecurrentAccepted ? "Recurrent payments must be accepted."
                : request.PaymentMode is not ("recurrent" or "one-time") ? "Unknown payment mode."
                : null;
            if (error != null)
            {
                return Results.BadRequest(new { error });
            }

            var order = new Order { OrderId = Guid.NewGuid().ToString("N"), Plan = plan!, Email = email, Provider = provider };
            orders[order.OrderId] = order;
            return Results.Json(new
            {
                orderId = order.OrderId,
                provider,
                widgetPayload = provider == "cloudpayments" ? BuildWidgetPayload(order, request.PaymentMode == "recurrent") : null
            });
        });

        app.MapPost("/api/payments/{orderId}/mock-complete", (string orderId) =>
        {
            if (!orders.TryGetValue(orderId, out var order))
            {
                return Results.NotFound(new { error = "Unknown order." });
            }

            if (order.Provider != "mock")
            {
                return Results.Conflict(new { error = "The order is not a mock payment." });
            }

            lock (order)
            {
                Pay(order);
                return Results.Json(StatusOf(order));
            }
        });

        app.MapGet("/api/payments/{orderId}", (string orderId) =>
        {
            if (!orders.TryGetValue(orderId, out var order))
            {
                return Results.NotFound(new { error = "Unknown order." });
            }

            lock (order)
            {
                return Results.Json(StatusOf(order));
            }
        });
    }

    private static JsonObject BuildWidgetPayload(Order order, bool recurrent)
    {
        var payload = new JsonObject
        {
            ["publicId"] = "pk_control_plane_stand_in",
            ["description"] = $"Подписка: {order.Plan.Label}",
            ["amount"] = order.Plan.PriceRub,
            ["currency"] = "RUB",
            ["invoiceId"] = order.OrderId,
            ["accountId"] = order.Email,
            ["email"] = order.Email,
            ["skin"] = "mini"
        };
        if (recurrent)
        {
            payload["data"] = new JsonObject
            {
                ["CloudPayments"] = new JsonObject
                {
                    ["recurrent"] = new JsonObject { ["interval"] = "Day", ["period"] = order.Plan.Days }
                }
            };
        }

        return payload;
    }

    /// <summary>
    /// Gives the e-mail's subscription the plan's days from now, or from its current expiry when
    /// that has not passed (extended), with a fresh key. Paying an order twice changes nothing.
    /// </summary>
    private void Pay(Order order)
    {
        if (order.Status == "paid")
        {
            return;
        }

        lock (subscriptions)
        {
            var now = DateTimeOffset.UtcNow;
            if (!subscriptions.TryGetValue(order.Email, out var subscription))
            {
                subscription = new Subscription { Login = "u" + Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant() };
                subscriptions[order.Email] = subscription;
            }

            order.Extended = subscription.Expires > now;
            subscription.Expires = (order.Extended ? subscription.Expires : now).AddDays(order.Plan.Days);
            subscription.Key = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            subscription.Role = order.Plan.Role;
            subscription.DeviceLimit = order.Plan.DeviceLimit;
        }

        order.Status = "paid";
        order.Message = "Оплата получена.";
    }

    private object StatusOf(Order order)
    {
        Subscription? subscription = null;
        if (order.Status == "paid")
        {
            lock (subscriptions)
            {
                subscription = subscriptions[order.Email];
            }
        }

        return new
        {
            orderId = order.OrderId,
            status = order.Status,
            paid = order.Status == "paid",
            message = order.Message,
            login = subscription?.Login,
            key = subscription?.Key,
            expires = subscription?.Expires,
            role = subscription?.Role,
            deviceLimit = subscription?.DeviceLimit ?? 0,
            extended = order.Extended
        };
    }
}
