namespace VPN;

/// <summary>
/// What PaymentWindow hands back to its caller. Built with the e-mail alone until a payment is
/// confirmed; then the control plane's login, key, expiry, role and device limit follow, and
/// Extended tells that an unexpired subscription was prolonged.
/// </summary>
public sealed record PaymentResult(
    string Email,
    string? Login = null,
    string? Key = null,
    DateTimeOffset? Expires = null,
    string? Role = null,
    int DeviceLimit = 0,
    bool Extended = false);
