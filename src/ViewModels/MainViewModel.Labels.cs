/*
 * Every getter builds its text fresh on each read from the settings, the tunnel state, the
 * selected server, the ping history and BuildRoutingOptions, all of which live in other parts of
 * the class. Nothing is cached here, so a bound view shows a new text only when a change is
 * announced for that property. Routing labels rebuild the routing options on each read, and the
 * ping summary counts the history on each read.
 */
using VPN.Models;

namespace VPN.ViewModels;

/// <summary>
/// The localized labels: each one text in English and Russian, picked by the settings' language.
/// NotifyLanguageProperties lists them all.
/// </summary>
public sealed partial class MainViewModel
{
    /// <summary>
    /// Only "en" in any case gives English. "ru", an empty string or any other value gives Russian.
    /// </summary>
    private bool IsEnglish => string.Equals(settings.Language, "en", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Both arguments are evaluated before the choice, so both interpolated texts are built on
    /// every call.
    /// </summary>
    private string Localize(string english, string russian) => IsEnglish ? english : russian;

    public string AppSubtitle => Localize("Secure tunnel over sing-box", "Защищённый туннель на sing-box");

    public string ServersLabel => Localize("Servers", "Серверы");

    public string TunnelLabel => Localize("Tunnel", "Туннель");

    public string RoutingLabel => Localize("Routing", "Маршрутизация");

    public string DiagnosticsLabel => Localize("Diagnostics", "Диагностика");

    public string CurrentLanguageLabel => Localize("Language: English", "Язык: русский");

    public string CurrentThemeLabel => Localize("Dark theme", "Тёмная тема");

    public string RoutingManagerTitle => Localize("Routing rules", "Правила маршрутизации");

    public string RoutingManagerHint => Localize("Applications match by process name, domains by suffix.", "Приложения сравниваются по имени процесса, домены — по суффиксу.");

    public string AddCustomRuleTitle => Localize("Add a custom rule", "Добавить своё правило");

    public string IconsHint => Localize("The icon shows where a rule sends traffic.", "Значок показывает, куда правило направляет трафик.");

    public string ThroughVpnTitle => Localize("Through VPN", "Через VPN");

    public string WithoutVpnTitle => Localize("Without VPN", "Без VPN");

    public string ViaVpnHeader => Localize("Via VPN", "Через VPN");

    public string DirectHeader => Localize("Direct", "Напрямую");

    public string QuickPresetsTitle => Localize("Quick presets", "Быстрые наборы");

    public string RoutePreviewTitleLabel => Localize("Route preview", "Предпросмотр маршрута");

    public string AddRuleButtonText => Localize("Add rule", "Добавить правило");

    public string ChooseApplicationsButtonText => Localize("Choose applications", "Выбрать приложения");

    public string TestRouteButtonText => Localize("Test route", "Проверить маршрут");

    public string SaveSettingsButtonText => Localize("Save settings", "Сохранить настройки");

    public string RemoveButtonText => Localize("Remove", "Удалить");

    /// <summary>
    /// The mode is read from the settings, not from the running tunnel, so it shows the mode the
    /// next connection will use.
    /// </summary>
    public string TunnelModeLabel => settings.RoutingMode == RoutingMode.Selective
        ? Localize("Selective", "Выборочный")
        : Localize("Full tunnel", "Весь трафик");

    /// <summary>
    /// Both the running tunnel and a selected server are required; otherwise the label says direct.
    /// </summary>
    public string CurrentRouteLabel => IsTunnelRunning && SelectedServer != null
        ? Localize($"Route: VPN via {SelectedServer.Name}", $"Маршрут: VPN через {SelectedServer.Name}")
        : Localize("Route: direct", "Маршрут: напрямую");

    public string SecureStateLabel => IsTunnelRunning
        ? Localize("Traffic is protected", "Трафик защищён")
        : Localize("Traffic is not protected", "Трафик не защищён");

    public string EndpointLabel => Localize("Endpoint", "Адрес сервера");

    public string CurrentPingTitle => Localize("Current ping", "Текущий пинг");

    public string CoreStateTitle => Localize("Core", "Ядро");

    public string ExternalIpTitle => Localize("External IP", "Внешний IP");

    public string ModeTitle => Localize("Mode", "Режим");

    public string QualityTitle => Localize("Quality", "Качество");

    public string PacketLossTitle => Localize("Packet loss", "Потери пакетов");

    public string SessionTitle => Localize("Session", "Сессия");

    public string ServerLocationTitle => Localize("Location", "Расположение");

    public string ModeDescription => settings.RoutingMode == RoutingMode.Selective
        ? Localize("Only the VPN rules go through the tunnel; everything else goes direct.", "Через туннель идут только правила VPN, остальное — напрямую.")
        : Localize("All traffic goes through the tunnel except the direct rules.", "Весь трафик идёт через туннель, кроме прямых правил.");

    /// <summary>
    /// Counts the lists returned by BuildRoutingOptions, which is rebuilt on each read.
    /// </summary>
    public string RoutingSummaryLabel
    {
        get
        {
            var options = BuildRoutingOptions();
            return Localize(
                $"VPN: {options.ProxyApplications.Count} apps, {options.ProxyDomains.Count} domains · direct: {options.DirectApplications.Count} apps, {options.DirectDomains.Count} domains",
                $"VPN: приложений {options.ProxyApplications.Count}, доменов {options.ProxyDomains.Count} · напрямую: приложений {options.DirectApplications.Count}, доменов {options.DirectDomains.Count}");
        }
    }

    public string RoutingExamplesLabel
    {
        get
        {
            var options = BuildRoutingOptions();
            var none = Localize("none", "нет");
            // Takes the first three items, applications before domains. Apps ["a.exe"] with
            // domains ["x.com", "y.com", "z.com"] give "a.exe, x.com, y.com".
            var viaVpn = options.ProxyApplications.Concat(options.ProxyDomains).Take(3).ToList();
            var direct = options.DirectApplications.Concat(options.DirectDomains).Take(3).ToList();
            var viaVpnText = viaVpn.Count == 0 ? none : string.Join(", ", viaVpn);
            var directText = direct.Count == 0 ? none : string.Join(", ", direct);
            return Localize($"e.g. VPN: {viaVpnText} · direct: {directText}", $"например, VPN: {viaVpnText} · напрямую: {directText}");
        }
    }

    public string RoutingRuleCountLabel
    {
        get
        {
            var options = BuildRoutingOptions();
            // Sums the four lists that BuildRoutingOptions returns.
            var count = options.ProxyApplications.Count + options.ProxyDomains.Count + options.DirectApplications.Count + options.DirectDomains.Count;
            return Localize($"{count} rules", $"Правил: {count}");
        }
    }

    public string PacketLossSummaryLabel
    {
        get
        {
            // A null entry in the history counts as a lost check, so 2 nulls in 20 entries read "2
            // of 20 checks lost".
            var lost = pingHistory.Count(value => !value.HasValue);
            return pingHistory.Count == 0
                ? Localize("No checks yet", "Проверок ещё не было")
                : Localize($"{lost} of {pingHistory.Count} checks lost", $"Потеряно {lost} из {pingHistory.Count} проверок");
        }
    }

    public string ConnectButtonText => IsTunnelRunning
        ? Localize("Disconnect", "Отключить")
        : Localize("Connect", "Подключить");

    /// <summary>
    /// While running, the name is read with ?. so a null server leaves the name blank. While
    /// stopped, a null server asks the user to choose one.
    /// </summary>
    public string ConnectButtonSubtext => IsTunnelRunning
        ? Localize($"Connected to {SelectedServer?.Name}", $"Подключено к {SelectedServer?.Name}")
        : SelectedServer == null
            ? Localize("Choose a server", "Выберите сервер")
            : Localize($"Connect to {SelectedServer.Name}", $"Подключиться к {SelectedServer.Name}");

    public string ConnectionBadgeLabel => IsTunnelRunning
        ? Localize("Connected", "Подключено")
        : Localize("Disconnected", "Отключено");

    /// <summary>
    /// Needs both a running tunnel and a selected server before it names the server and its
    /// location.
    /// </summary>
    public string SessionStateLine => IsTunnelRunning && SelectedServer != null
        ? Localize($"Tunnel is up: {SelectedServer.Name}, {SelectedServer.Location}", $"Туннель поднят: {SelectedServer.Name}, {SelectedServer.Location}")
        : Localize("Tunnel is down", "Туннель не запущен");

    /// <summary>
    /// Reuses TunnelModeLabel, so the mode name inside this line follows the same language.
    /// </summary>
    public string SessionModeLine => IsTunnelRunning
        ? Localize($"Mode: {TunnelModeLabel}, DNS through the tunnel", $"Режим: {TunnelModeLabel}, DNS через туннель")
        : Localize($"Mode on connect: {TunnelModeLabel}", $"Режим при подключении: {TunnelModeLabel}");
}
