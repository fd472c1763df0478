/*
 * Builds a payment dialog in code inside FormRoot, loads tariff plans from the control-plane
 * client (falling back to a fixed local list), and lets the user pick a plan, an e-mail and a
 * recurrent or one-time mode. Paying creates a server order; a "mock" provider is completed at
 * once, while "cloudpayments" opens an HTML widget in a reused WebView2 overlay that reports back
 * through web messages. After a reported success the order status is polled. A paid result fills
 * PaymentOutcome and closes the dialog; failing to start payment opens the payment page in the
 * browser.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using VPN.Services;

namespace VPN;

public partial class PaymentWindow : Window
{
    /// <summary>
    /// Server endpoint for every client call and for the browser fallback URL, normalised once in
    /// the constructor.
    /// </summary>
    private readonly string host;
    private readonly int port;
    /// <summary>
    /// Fixed at construction; it switches the titles and button text, makes one-time the default
    /// mode, and adds intent=renew to the browser fallback query.
    /// </summary>
    private readonly bool renewMode;
    private readonly ControlPlaneClient client = new();
    private readonly List<ControlPlaneClient.PaymentPlan> plans = new();
    /// <summary>
    /// Cards keyed by plan id, ignoring case to match the comparisons in UpdatePlanCards and
    /// UpdateRecurrentLabel, and rebuilt by RenderPlans. A duplicate id keeps only its last card
    /// here, though every card is still shown.
    /// </summary>
    private readonly Dictionary<string, Border> planCards = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Created in BuildForm; the null-forgiving defaults hold only until the constructor has run
    /// it.
    /// </summary>
    private TextBlock statusText = null!;
    private TextBox emailBox = null!;
    private CheckBox offerCheck = null!;
    private CheckBox recurrentCheck = null!;
    private RadioButton recurrentModeRadio = null!;
    private RadioButton oneTimeModeRadio = null!;
    private Button payButton = null!;
    /// <summary>
    /// Set once NavigationCompleted has queued the payment for the current widget opening, so later
    /// navigations in that opening do not queue it again; OpenWidgetAsync resets it.
    /// </summary>
    private bool widgetReady;
    private Microsoft.Web.WebView2.Wpf.WebView2? paymentWebView;
    /// <summary>
    /// Kept so the handler from a previous opening, which captured the previous payload, can be
    /// detached before a new one is attached.
    /// </summary>
    private EventHandler<Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs>? navigationCompletedHandler;
    /// <summary>
    /// Starts on the local "month" plan; RenderPlans replaces it with the first plan if the loaded
    /// list has no such id.
    /// </summary>
    private string selectedPlanId = "month";
    /// <summary>
    /// Order id from the last CreatePaymentAsync call, read by PollPaymentStatusAsync after the
    /// widget reports success.
    /// </summary>
    private string pendingOrderId = string.Empty;

    /// <summary>
    /// Stays empty until FinishPaid fills it; callers read it after the dialog returns true.
    /// </summary>
    public PaymentResult PaymentOutcome { get; private set; } = new(string.Empty);

    /// <summary>
    /// A blank host falls back to the default service host and a non-positive port to 443, so (" ",
    /// 0) targets the default host on 443. Plans load on Loaded, after BuildForm, so payButton
    /// already exists when SetBusy runs.
    /// </summary>
    public PaymentWindow(string host, int port, string email, bool renewMode)
    {
        this.host = string.IsNullOrWhiteSpace(host) ? "vpn-service.example" : host.Trim();
        this.port = port <= 0 ? 443 : port;
        this.renewMode = renewMode;
        InitializeComponent();
        BuildForm(email ?? string.Empty);
        Loaded += async (_, _) => await LoadPlansAsync();
    }

    /// <summary>
    /// Rebuilds the form from scratch; the order in which children are added to FormRoot is the
    /// visual order. The empty PlanListHost panel is a placeholder that RenderPlans later finds by
    /// its Name.
    /// </summary>
    private void BuildForm(string email)
    {
        FormRoot.Children.Clear();
        AddTitle(renewMode ? "Продлить подписку" : "Оплата подписки");
        AddSubtitle(renewMode
            ? "Выберите тариф и способ оплаты — как на сайте vpn-service.example"
            : "Тарифы и CloudPayments через API vpn-service.example");

        statusText = AddStatus("Загружаю тарифы…");

        var planHost = new StackPanel { Name = "PlanListHost", Margin = new Thickness(0, 0, 0, 12) };
        FormRoot.Children.Add(planHost);

        emailBox = AddInput("E-mail для чека и подписки", email);

        AddSectionTitle("Способ оплаты");
        var modePanel = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
        // Both radios share one group; in renew mode the one-time option is forced on and the
        // recurrent one off, which also hides the recurrent-consent box.
        recurrentModeRadio = AddRadio(modePanel, "Ежемесячный автоплатёж", true, (_, _) => UpdatePaymentModeUi());
        oneTimeModeRadio = AddRadio(modePanel, "Разовый платёж без автопродления", renewMode, (_, _) => UpdatePaymentModeUi());
        if (renewMode)
        {
            oneTimeModeRadio.IsChecked = true;
            recurrentModeRadio.IsChecked = false;
        }

        FormRoot.Children.Add(modePanel);

        offerCheck = AddCheckBox("Согласен с офертой и обработкой данных", false);
        recurrentCheck = AddCheckBox("Согласен на рекуррентные списания по выбранному тарифу", false);
        // Must run after recurrentCheck exists, since the mode and label updates write to it.
        // Plans are still empty here, so the label shows the generic price wording until
        // RenderPlans updates it.
        UpdatePaymentModeUi();

        payButton = AddPrimaryButton(
            renewMode ? "Продлить через CloudPayments" : "Оплатить через CloudPayments",
            StartPayment_Click);
        // The secondary-button helper does not add its button to the form, so it is added here.
        FormRoot.Children.Add(AddSecondaryButton("Закрыть", (_, _) => Close()));
    }

    /// <summary>
    /// A server error or an empty list both lead to the four local plans, so the form always has
    /// something to pick; the exception is only logged. The pay button is disabled while loading
    /// and re-enabled in finally on every path.
    /// </summary>
    private async Task LoadPlansAsync()
    {
        try
        {
            SetBusy(true);
            var loaded = await client.GetPaymentPlansAsync(host, port, CancellationToken.None);
            plans.Clear();
            plans.AddRange(loaded);
            if (plans.Count == 0)
            {
                plans.AddRange(DefaultPlans());
            }

            RenderPlans();
            SetStatus("Выберите тариф и подтвердите соглашения.");
        }
        catch (Exception ex)
        {
            plans.Clear();
            plans.AddRange(DefaultPlans());
            RenderPlans();
            SetStatus("Тарифы с сервера недоступны, показан локальный список.");
            DebugLogService.Warn("Payment plans load failed: " + ex.Message);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Finds the placeholder panel by Name and returns quietly if it is absent. Each card's click
    /// handler captures its own plan, selects it, then refreshes the highlighting and the consent
    /// price.
    /// </summary>
    private void RenderPlans()
    {
        var planHost = FormRoot.Children.OfType<StackPanel>().FirstOrDefault(p => p.Name == "PlanListHost");
        if (planHost == null)
        {
            return;
        }

        planHost.Children.Clear();
        planCards.Clear();

        foreach (var plan in plans)
        {
            var card = new Border
            {
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(14, 12, 14, 12),
                Margin = new Thickness(0, 0, 0, 8),
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(7, 16, 19)),
                BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(20, 54, 61)),
                BorderThickness = new Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand
            };

            var body = new StackPanel();
            body.Children.Add(new TextBlock
            {
                Text = $"{plan.Label} · {plan.PriceRub} ₽",
                Foreground = System.Windows.Media.Brushes.White,
                FontSize = 16,
                FontWeight = FontWeights.Bold
            });
            body.Children.Add(new TextBlock
            {
                Text = $"{plan.Days} дн. · до {plan.DeviceLimit} устр.",
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(139, 163, 168)),
                FontSize = 12,
                Margin = new Thickness(0, 4, 0, 0)
            });
            card.Child = body;
            card.MouseLeftButtonUp += (_, _) =>
            {
                selectedPlanId = plan.Id;
                UpdatePlanCards();
                UpdateRecurrentLabel();
            };

            planCards[plan.Id] = card;
            planHost.Children.Add(card);
        }

        // If the previous selection is not among the loaded plans, the first plan becomes
        // selected; with no plans the id is left unchanged.
        if (!planCards.ContainsKey(selectedPlanId) && plans.Count > 0)
        {
            selectedPlanId = plans[0].Id;
        }

        UpdatePlanCards();
        UpdateRecurrentLabel();
    }

    /// <summary>
    /// Highlights only the card whose key matches selectedPlanId ignoring case and resets all
    /// others to the default colours, creating new brushes on each call.
    /// </summary>
    private void UpdatePlanCards()
    {
        foreach (var pair in planCards)
        {
            var selected = pair.Key.Equals(selectedPlanId, StringComparison.OrdinalIgnoreCase);
            pair.Value.Background = new System.Windows.Media.SolidColorBrush(
                selected
                    ? System.Windows.Media.Color.FromRgb(18, 51, 58)
                    : System.Windows.Media.Color.FromRgb(7, 16, 19));
            pair.Value.BorderBrush = new System.Windows.Media.SolidColorBrush(
                selected
                    ? System.Windows.Media.Color.FromRgb(45, 212, 191)
                    : System.Windows.Media.Color.FromRgb(20, 54, 61));
        }
    }

    /// <summary>
    /// Runs from the radios' Checked events and once from BuildForm. The recurrent consent box is
    /// shown only in recurrent mode, and its ticked state is kept while it is collapsed.
    /// </summary>
    private void UpdatePaymentModeUi()
    {
        var recurrent = recurrentModeRadio.IsChecked == true;
        recurrentCheck.Visibility = recurrent ? Visibility.Visible : Visibility.Collapsed;
        UpdateRecurrentLabel();
    }

    /// <summary>
    /// Looks the selected plan up ignoring case; a plan priced 299 puts "299 ₽" into the consent
    /// text, while an unknown id falls back to the generic wording.
    /// </summary>
    private void UpdateRecurrentLabel()
    {
        var selected = plans.FirstOrDefault(p => p.Id.Equals(selectedPlanId, StringComparison.OrdinalIgnoreCase));
        var price = selected == null ? "по тарифу" : $"{selected.PriceRub} ₽";
        recurrentCheck.Content = $"Согласен на списания {price} до отмены";
    }

    private async void StartPayment_Click(object sender, RoutedEventArgs e)
    {
        var email = emailBox.Text.Trim();
        if (!email.Contains('@') || email.Length < 5)
        {
            MessageBox.Show(this, "Укажите корректный e-mail.", "Оплата", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var recurrent = recurrentModeRadio.IsChecked == true;
        if (offerCheck.IsChecked != true || (recurrent && recurrentCheck.IsChecked != true))
        {
            MessageBox.Show(
                this,
                recurrent
                    ? "Подтвердите оферту и рекуррентные списания."
                    : "Подтвердите оферту.",
                "Оплата",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        try
        {
            SetBusy(true);
            SetStatus("Создаю заказ на сервере…");

            // The recurrent consent is sent as true only in recurrent mode, even if its box was
            // ticked before switching to one-time.
            var paymentMode = recurrent ? "recurrent" : "one-time";
            var intent = await client.CreatePaymentAsync(
                host,
                port,
                selectedPlanId,
                email,
                offerCheck.IsChecked == true,
                recurrent && recurrentCheck.IsChecked == true,
                paymentMode,
                CancellationToken.None);

            // Stored before branching so that polling after a widget success asks about this
            // order.
            pendingOrderId = intent.OrderId;

            // A "mock" order is completed by a second server call and closes the dialog at once,
            // without any widget.
            if (intent.Provider.Equals("mock", StringComparison.OrdinalIgnoreCase))
            {
                var mock = await client.CompleteMockPaymentAsync(host, port, intent.OrderId, CancellationToken.None);
                FinishPaid(mock, email);
                return;
            }

            // Only a "cloudpayments" intent carrying a widget payload opens the widget; its raw
            // JSON is passed on unchanged to be embedded in a script call. Any other provider
            // reaches the throw below.
            if (intent.Provider.Equals("cloudpayments", StringComparison.OrdinalIgnoreCase)
                && intent.WidgetPayload.HasValue)
            {
                await OpenWidgetAsync(intent.WidgetPayload.Value.GetRawText());
                return;
            }

            throw new InvalidOperationException("Провайдер оплаты не поддерживается: " + intent.Provider);
        }
        catch (Exception ex)
        {
            SetBusy(false);
            SetStatus("Ошибка: " + ex.Message);
            if (TryOpenBrowserPaymentFallback(emailBox.Text.Trim()))
            {
                return;
            }

            MessageBox.Show(this, ex.Message, "Оплата", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private bool TryOpenBrowserPaymentFallback(string email)
    {
        try
        {
            var baseUrl = host.Contains("vpn-service.example", StringComparison.OrdinalIgnoreCase)
                ? "https://vpn-service.example"
                : "https://" + host.Trim();
            var query = renewMode ? "intent=renew&" : string.Empty;
            if (!string.IsNullOrWhiteSpace(email))
            {
                query += "email=" + Uri.EscapeDataString(email.Trim());
            }

            var url = string.IsNullOrWhiteSpace(query)
                ? baseUrl + "/payment"
                : baseUrl + "/payment?" + query.TrimEnd('&');
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            SetStatus("Не удалось открыть встроенную оплату. Страница оплаты открыта в браузере.");
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The single WebView2 is created on first use and moved into WidgetHost, detaching it from any
    /// old panel first because a WPF element can have only one parent. The pay button is re-enabled
    /// here, while the overlay stays open.
    /// </summary>
    private async Task OpenWidgetAsync(string widgetPayloadJson)
    {
        SetBusy(false);
        SetStatus("Загружаю виджет CloudPayments…");
        WidgetOverlay.Visibility = Visibility.Visible;

        if (paymentWebView == null)
        {
            paymentWebView = new Microsoft.Web.WebView2.Wpf.WebView2();
        }

        if (paymentWebView.Parent is Panel oldParent)
        {
            oldParent.Children.Remove(paymentWebView);
        }

        WidgetHost.Children.Clear();
        WidgetHost.Children.Add(paymentWebView);

        // CoreWebView2 is available only after this await, so all event wiring follows it.
        await paymentWebView.EnsureCoreWebView2Async();
        widgetReady = false;
        // Removing before adding keeps exactly one subscription, whether or not HideWidget already
        // removed it.
        paymentWebView.CoreWebView2.WebMessageReceived -= OnWebMessageReceived;
        paymentWebView.CoreWebView2.WebMessageReceived += OnWebMessageReceived;
        if (navigationCompletedHandler != null)
        {
            paymentWebView.CoreWebView2.NavigationCompleted -= navigationCompletedHandler;
        }

        // Runs after the page has loaded and queues the payment once per opening by calling the
        // page's queuePay function with the payload JSON as its argument.
        navigationCompletedHandler = async (_, _) =>
        {
            if (widgetReady)
            {
                return;
            }

            widgetReady = true;
            await paymentWebView.CoreWebView2.ExecuteScriptAsync($"queuePay({widgetPayloadJson});");
        };
        paymentWebView.CoreWebView2.NavigationCompleted += navigationCompletedHandler;

        // The page must ship in an Assets folder next to the executable; if it is missing, this
        // throws before navigation and the click handler's catch takes over.
        var assetsFolder = Path.Combine(AppContext.BaseDirectory, "Assets");
        var widgetFile = Path.Combine(assetsFolder, "cloudpayments_widget.html");
        if (!File.Exists(widgetFile))
        {
            throw new FileNotFoundException("Не найден cloudpayments_widget.html", widgetFile);
        }

        // Maps the virtual host name onto the Assets folder, so the navigation below serves the
        // local HTML file from an https origin.
        paymentWebView.CoreWebView2.SetVirtualHostNameToFolderMapping(
            "payment.vpn-service.example",
            assetsFolder,
            Microsoft.Web.WebView2.Core.CoreWebView2HostResourceAccessKind.Allow);

        // Navigate loads the page again even when the reused WebView already shows it, so
        // NavigationCompleted fires on every opening.
        paymentWebView.CoreWebView2.Navigate("https://payment.vpn-service.example/cloudpayments_widget.html");
    }

    /// <summary>
    /// Expects a JSON object with a type field. "success" starts status polling with the current
    /// e-mail; "fail" hides the overlay and shows the page's message or a default one; any other
    /// type is ignored. Parse errors are shown in the status line.
    /// </summary>
    private void OnWebMessageReceived(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            using var doc = JsonDocument.Parse(e.WebMessageAsJson);
            var type = doc.RootElement.TryGetProperty("type", out var typeEl)
                ? typeEl.GetString() ?? string.Empty
                : string.Empty;

            if (type.Equals("success", StringComparison.OrdinalIgnoreCase))
            {
                Dispatcher.Invoke(async () => await PollPaymentStatusAsync(emailBox.Text.Trim()));
                return;
            }

            if (type.Equals("fail", StringComparison.OrdinalIgnoreCase))
            {
                var message = doc.RootElement.TryGetProperty("message", out var msgEl)
                    ? msgEl.GetString() ?? "Оплата отменена."
                    : "Оплата отменена.";
                Dispatcher.Invoke(() =>
                {
                    HideWidget();
                    SetBusy(false);
                    SetStatus(message);
                });
            }
        }
        catch (Exception ex)
        {
            Dispatcher.Invoke(() => SetStatus("Ошибка виджета: " + ex.Message));
        }
    }

    /// <summary>
    /// Lets the user abandon the widget; no status check is made, so an order already paid is not
    /// picked up here.
    /// </summary>
    private void CloseWidget_Click(object sender, RoutedEventArgs e)
    {
        HideWidget();
        SetBusy(false);
        SetStatus("Оплата закрыта.");
    }

    /// <summary>
    /// Hiding also unsubscribes from web messages, so the page cannot start polling once the
    /// overlay is gone; OpenWidgetAsync subscribes again on the next opening.
    /// </summary>
    private void HideWidget()
    {
        WidgetOverlay.Visibility = Visibility.Collapsed;
        if (paymentWebView?.CoreWebView2 != null)
        {
            paymentWebView.CoreWebView2.WebMessageReceived -= OnWebMessageReceived;
        }
    }

    /// <summary>
    /// Checks the order up to 20 times, waiting 400 ms before the first check and 1500 ms before
    /// each later one, about 400 + 19 × 1500 = 28,900 ms in all. Paid finishes the dialog, "failed"
    /// stops with the server message or a default, and an error in one check is ignored so the next
    /// attempt still runs. Running out leaves the dialog open with a note that the payment was
    /// sent.
    /// </summary>
    private async Task PollPaymentStatusAsync(string email)
    {
        SetBusy(true);
        SetStatus("Ждём подтверждение оплаты…");
        for (var attempt = 0; attempt < 20; attempt++)
        {
            await Task.Delay(attempt == 0 ? 400 : 1500);
            try
            {
                var status = await client.GetPaymentStatusAsync(host, port, pendingOrderId, CancellationToken.None);
                if (status.Paid)
                {
                    FinishPaid(status, email);
                    return;
                }

                if (status.Status.Equals("failed", StringComparison.OrdinalIgnoreCase))
                {
                    HideWidget();
                    SetBusy(false);
                    SetStatus(string.IsNullOrWhiteSpace(status.Message) ? "Оплата не прошла." : status.Message);
                    return;
                }
            }
            catch
            {
            }
        }

        HideWidget();
        SetBusy(false);
        SetStatus("Оплата отправлена. Если подписка не обновилась — перезапустите приложение через минуту.");
    }

    /// <summary>
    /// Shared by the mock path and polling; copies the server's account data with the entered
    /// e-mail into PaymentOutcome before setting DialogResult, so the result is in place when the
    /// dialog returns true.
    /// </summary>
    private void FinishPaid(ControlPlaneClient.PaymentStatusResult status, string email)
    {
        HideWidget();
        SetBusy(false);
        PaymentOutcome = new PaymentResult(
            email,
            status.Login,
            status.Key,
            status.Expires,
            status.Role,
            status.DeviceLimit,
            status.Extended);
        DialogResult = true;
        Close();
    }

    private void SetStatus(string value) => statusText.Text = value;

    /// <summary>
    /// Only the pay button shows the busy state: disabled and dimmed to 0.55 opacity while busy.
    /// </summary>
    private void SetBusy(bool busy)
    {
        payButton.IsEnabled = !busy;
        payButton.Opacity = busy ? 0.55 : 1;
    }

    /// <summary>
    /// Local plans used when the server returns none or fails; they include the "month" id that
    /// selectedPlanId starts with.
    /// </summary>
    private static IEnumerable<ControlPlaneClient.PaymentPlan> DefaultPlans()
    {
        yield return new ControlPlaneClient.PaymentPlan("day", "1 день", 1, 49, "user", 3);
        yield return new ControlPlaneClient.PaymentPlan("week", "Неделя", 7, 149, "user", 3);
        yield return new ControlPlaneClient.PaymentPlan("month", "1 месяц VIP", 30, 299, "vip", 7);
        yield return new ControlPlaneClient.PaymentPlan("3months", "3 месяца VIP", 90, 749, "vip", 7);
    }

    private TextBlock AddTitle(string text)
    {
        var title = new TextBlock
        {
            Text = text,
            Foreground = System.Windows.Media.Brushes.White,
            FontSize = 22,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 0, 0, 6)
        };
        FormRoot.Children.Add(title);
        return title;
    }

    private void AddSubtitle(string text)
    {
        FormRoot.Children.Add(new TextBlock
        {
            Text = text,
            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(139, 163, 168)),
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 14)
        });
    }

    private TextBlock AddStatus(string text)
    {
        var label = new TextBlock
        {
            Text = text,
            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(158, 245, 234)),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12),
            Padding = new Thickness(12, 10, 12, 10),
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(7, 16, 19))
        };
        FormRoot.Children.Add(label);
        return label;
    }

    private void AddSectionTitle(string text)
    {
        FormRoot.Children.Add(new TextBlock
        {
            Text = text,
            Foreground = System.Windows.Media.Brushes.White,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 4, 0, 8)
        });
    }

    /// <summary>
    /// The hint becomes a tooltip rather than placeholder text.
    /// </summary>
    private TextBox AddInput(string hint, string value)
    {
        var box = new TextBox
        {
            Text = value,
            Height = 42,
            Margin = new Thickness(0, 0, 0, 10),
            Padding = new Thickness(12, 8, 12, 8),
            Foreground = System.Windows.Media.Brushes.White,
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(6, 16, 20)),
            BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(14, 42, 48)),
            CaretBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(45, 212, 191))
        };
        ToolTipService.SetToolTip(box, hint);
        FormRoot.Children.Add(box);
        return box;
    }

    private CheckBox AddCheckBox(string label, bool isChecked)
    {
        var box = new CheckBox
        {
            Content = label,
            IsChecked = isChecked,
            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(200, 213, 216)),
            Margin = new Thickness(0, 0, 0, 6)
        };
        FormRoot.Children.Add(box);
        return box;
    }

    /// <summary>
    /// A shared group name makes the radios exclusive; only Checked is wired, so the handler runs
    /// for the newly chosen radio.
    /// </summary>
    private RadioButton AddRadio(StackPanel parent, string label, bool isChecked, RoutedEventHandler onChanged)
    {
        var radio = new RadioButton
        {
            Content = label,
            IsChecked = isChecked,
            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(200, 213, 216)),
            Margin = new Thickness(0, 0, 0, 6),
            GroupName = "payment-mode"
        };
        radio.Checked += onChanged;
        parent.Children.Add(radio);
        return radio;
    }

    private Button AddPrimaryButton(string label, RoutedEventHandler onClick)
    {
        var button = new Button
        {
            Content = label,
            Height = 48,
            Margin = new Thickness(0, 8, 0, 8),
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(45, 212, 191)),
            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(4, 18, 20)),
            FontWeight = FontWeights.Bold,
            BorderThickness = new Thickness(0)
        };
        button.Click += onClick;
        FormRoot.Children.Add(button);
        return button;
    }

    /// <summary>
    /// Unlike the other helpers, it returns the button without adding it to FormRoot.
    /// </summary>
    private Button AddSecondaryButton(string label, RoutedEventHandler onClick)
    {
        var button = new Button
        {
            Content = label,
            Height = 44,
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 39, 45)),
            Foreground = System.Windows.Media.Brushes.White,
            BorderThickness = new Thickness(0)
        };
        button.Click += onClick;
        return button;
    }
}
