/*
 * Runs ControlPlaneClient against an in-process ControlPlaneServer that each test starts on port
 * 0, so the system picks a free port, which is read back through server.Port; await using disposes
 * the server when the test ends. Orders made with the "mock" provider are paid through the
 * client's mock-complete call. Orders made with "cloudpayments" are paid by calling Settle on the
 * server object, as a payment notification would. The last test only checks that a warning reaches
 * the current debug log file.
 */
using System.Net.Http;
using ControlPlane;
using VPN.Services;

namespace VPN.Tests;

/// <summary>
/// ControlPlaneClient called as PaymentWindow calls it, against the control-plane stand-in.
/// </summary>
public sealed class PaymentTests
{
    private const string Host = "127.0.0.1";
    private readonly ControlPlaneClient client = new();

    [Fact]
    public async Task PlansComeAsServed()
    {
        await using var server = await ControlPlaneServer.StartAsync("http://127.0.0.1:0", "cloudpayments");

        var plans = await client.GetPaymentPlansAsync(Host, server.Port, CancellationToken.None);

        Assert.Equal(["day", "week", "month", "3months"], plans.Select(plan => plan.Id));
        // Record equality compares all six values, in the order id, label, days, price, role,
        // device limit.
        Assert.Equal(new ControlPlaneClient.PaymentPlan("month", "1 месяц VIP", 30, 299, "vip", 7), plans[2]);
    }

    [Fact]
    public async Task MockOrderIsPaidAtOnceAndASecondOneExtends()
    {
        await using var server = await ControlPlaneServer.StartAsync("http://127.0.0.1:0", "mock");

        // The month plan gives 30 days, role "vip" and 7 devices, which the asserts below expect.
        var order = await client.CreatePaymentAsync(Host, server.Port, "month", "buyer@example.test", true, false, "one-time", CancellationToken.None);
        Assert.Equal("mock", order.Provider);
        var first = await client.CompleteMockPaymentAsync(Host, server.Port, order.OrderId, CancellationToken.None);

        Assert.True(first.Paid);
        Assert.False(first.Extended);
        Assert.False(string.IsNullOrEmpty(first.Login));
        Assert.False(string.IsNullOrEmpty(first.Key));
        Assert.Equal("vip", first.Role);
        Assert.Equal(7, first.DeviceLimit);
        // The server counts the 30 days from its own clock at payment, which is a little before
        // this line's UtcNow, so the window runs from one minute earlier up to now plus 30 days.
        Assert.InRange(first.Expires!.Value, DateTimeOffset.UtcNow.AddDays(30).AddMinutes(-1), DateTimeOffset.UtcNow.AddDays(30));

        // The e-mail is the same, so the server finds the existing subscription; its expiry is
        // still about 30 days ahead, so this order counts as extended.
        var renewal = await client.CreatePaymentAsync(Host, server.Port, "week", "buyer@example.test", true, false, "one-time", CancellationToken.None);
        var second = await client.CompleteMockPaymentAsync(Host, server.Port, renewal.OrderId, CancellationToken.None);

        Assert.True(second.Extended);
        Assert.Equal(first.Login, second.Login);
        // Every payment issues a new key, even when the login is kept.
        Assert.NotEqual(first.Key, second.Key);
        // An extension adds the week's 7 days to the old expiry rather than to now, so the result
        // is exactly the first expiry plus 7 days.
        Assert.Equal(first.Expires.Value.AddDays(7), second.Expires);
    }

    [Fact]
    public async Task CloudPaymentsOrderCarriesItsWidgetPayloadAndPollsUntilPaid()
    {
        await using var server = await ControlPlaneServer.StartAsync("http://127.0.0.1:0", "cloudpayments");

        // Recurrent mode with recurrent payments accepted makes the server add
        // data.CloudPayments.recurrent to the widget payload.
        var order = await client.CreatePaymentAsync(Host, server.Port, "week", "widget@example.test", true, true, "recurrent", CancellationToken.None);

        Assert.Equal("cloudpayments", order.Provider);
        var payload = order.WidgetPayload!.Value;
        // 149 is the week plan's price in roubles, and invoiceId carries the order id.
        Assert.Equal(149, payload.GetProperty("amount").GetInt32());
        Assert.Equal(order.OrderId, payload.GetProperty("invoiceId").GetString());
        Assert.True(payload.GetProperty("data").GetProperty("CloudPayments").TryGetProperty("recurrent", out _));

        // Nothing has settled the order yet, so it is still pending.
        var pending = await client.GetPaymentStatusAsync(Host, server.Port, order.OrderId, CancellationToken.None);
        Assert.Equal("pending", pending.Status);
        Assert.False(pending.Paid);

        server.Settle(order.OrderId, paid: true);
        var paid = await client.GetPaymentStatusAsync(Host, server.Port, order.OrderId, CancellationToken.None);

        Assert.True(paid.Paid);
        // The week plan carries role "user", not "vip".
        Assert.Equal("user", paid.Role);
        Assert.False(string.IsNullOrEmpty(paid.Key));
    }

    [Fact]
    public async Task RefusedOrderThrowsWithTheServersText()
    {
        await using var server = await ControlPlaneServer.StartAsync("http://127.0.0.1:0", "cloudpayments");

        // Plan, e-mail and mode are all valid, so the first check to fail is the unaccepted offer;
        // the server answers 400 with that text, and the client must surface it as the exception
        // message.
        var error = await Assert.ThrowsAsync<HttpRequestException>(() =>
            client.CreatePaymentAsync(Host, server.Port, "month", "buyer@example.test", false, false, "one-time", CancellationToken.None));

        Assert.Equal("The offer must be accepted.", error.Message);
    }

    [Fact]
    public void WarnWritesToTheCurrentLog()
    {
        // The Guid keeps the marker unique, so a line left by an earlier run cannot satisfy
        // Contains.
        var marker = "payment plans load failed " + Guid.NewGuid();

        DebugLogService.Warn(marker);

        Assert.Contains(marker, File.ReadAllText(DebugLogService.CurrentLogPath));
    }
}
