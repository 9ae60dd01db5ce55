/*
 * Lets the user pick one of four plans and then a payment method. A plan button stores a plan id
 * in _selectedPlanId and swaps the plan list for the payment-method panel. Each payment path sends
 * that id to ApiClient with the session token. The browser path turns the returned reference into
 * a payment URL, opens it and closes the window. The QR path opens PromptPayWindow modally and
 * passes its success on through DialogResult. Every label follows the isRussian flag.
 */
using System.Diagnostics;
using System.Windows;
using ElbeZo.Windows.Api;
using ElbeZo.Windows.Models;

namespace ElbeZo.Windows;

public partial class BillingWindow : Window
{
    private readonly ApiClient _apiClient;
    private readonly string _token;
    private readonly Account _account;
    private readonly bool _isRussian;
    /// <summary>
    /// Stays null until a plan button is clicked. Both payment paths return without doing anything
    /// while it is null or blank.
    /// </summary>
    private string? _selectedPlanId;

    public BillingWindow(ApiClient apiClient, string token, Account account, bool isRussian)
    {
        _apiClient = apiClient;
        _token = token;
        _account = account;
        _isRussian = isRussian;
        InitializeComponent();
        Title = isRussian ? "Тарифы и оплата" : "Plans & payment";
        TitleText.Text = Title;
        CurrentText.Text = isRussian
            ? $"Сейчас: {Services.UiText.PlanName(account, true)} · {Services.UiText.AccessStatus(account.AccessStatus, true)}"
            : $"Current: {Services.UiText.PlanName(account, false)} · {Services.UiText.AccessStatus(account.AccessStatus, false)}";
        HintText.Text = isRussian ? "Выберите тариф, затем способ оплаты." : "Choose a plan, then a payment method.";
        PersonalMonthButton.Content = isRussian ? "1 устройство · 1 месяц · $1 / ฿35" : "1 device · 1 month · $1 / ฿35";
        PersonalYearButton.Content = isRussian ? "1 устройство · 12 месяцев · $10 / ฿350" : "1 device · 12 months · $10 / ฿350";
        FamilyMonthButton.Content = isRussian ? "5 устройств · 1 месяц · $2 / ฿70" : "5 devices · 1 month · $2 / ฿70";
        FamilyYearButton.Content = isRussian ? "5 устройств · 12 месяцев · $20 / ฿700" : "5 devices · 12 months · $20 / ฿700";
        PromptPayButton.Content = isRussian ? "Оплатить из Таиланда · PromptPay" : "Pay from Thailand · PromptPay";
        PayAnyWayButton.Content = isRussian ? "Оплатить из России · PayAnyWay" : "Pay from Russia · PayAnyWay";
        PaymentMethodHintText.Text = isRussian
            ? "PromptPay покажет QR и проверит банковский e-slip. PayAnyWay откроется в браузере."
            : "PromptPay shows a QR and verifies the bank e-slip. PayAnyWay opens in your browser.";
        BackToTariffsButton.Content = isRussian ? "Назад к тарифам" : "Back to plans";
        CloseButton.Content = isRussian ? "Закрыть" : "Close";
    }

    /// <summary>
    /// storePlanId is the id sent to the server, and title is only the label shown above the
    /// payment buttons.
    /// </summary>
    private void SelectPlan(string storePlanId, string title)
    {
        _selectedPlanId = storePlanId;
        SelectedPlanText.Text = (_isRussian ? "Выбран тариф: " : "Selected plan: ") + title;
        TariffPanel.Visibility = Visibility.Collapsed;
        PaymentMethodPanel.Visibility = Visibility.Visible;
    }

    private async Task OpenPayAnyWayAsync()
    {
        // The button is disabled before the request and re-enabled in finally, so a second click
        // cannot start a parallel order.
        if (string.IsNullOrWhiteSpace(_selectedPlanId)) return;
        try
        {
            PayAnyWayButton.IsEnabled = false;
            var reference = await _apiClient.CreatePayAnyWayOrderAsync(_token, _selectedPlanId, _account.Email);
            // UseShellExecute lets the operating system open the URL in the default browser
            // instead of starting it as an executable.
            Process.Start(new ProcessStartInfo(Services.PaymentLinks.Build(reference).AbsoluteUri) { UseShellExecute = true });
            Close();
        }
        catch
        {
            MessageBox.Show(this, _isRussian ? "Не удалось открыть страницу оплаты." : "Could not open the payment page.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            PayAnyWayButton.IsEnabled = true;
        }
    }

    private async void PromptPayButton_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_selectedPlanId)) return;
        PromptPayButton.IsEnabled = false;
        // The button text changes while the order is being created, which shows that the click was
        // accepted during the network wait.
        PromptPayButton.Content = _isRussian ? "Создаём QR…" : "Creating QR…";
        try
        {
            // The null-forgiving operator is backed by the blank check at the top of the method.
            var order = await _apiClient.CreatePromptPayOrderAsync(_token, _selectedPlanId!);
            var window = new PromptPayWindow(_apiClient, _token, order, _isRussian) { Owner = this };
            // The QR window is modal and owned by this one. Only an explicit true result, meaning
            // the payment went through there, is passed on by setting this window's DialogResult,
            // which also closes it. A cancel or close leaves the user on the payment-method panel.
            if (window.ShowDialog() == true)
            {
                DialogResult = true;
            }
        }
        catch (ApiException exception)
        {
            // A 404 status from the API is read as the Thailand payment option being switched off
            // and gets its own message. Any other status, for example 500, falls through to the
            // generic order-failure text.
            var message = exception.StatusCode == 404
                ? _isRussian
                    ? "Оплата из Таиланда временно недоступна. Попробуйте позже."
                    : "Payment from Thailand is temporarily unavailable. Try again later."
                : _isRussian
                    ? "Не удалось создать счёт PromptPay. Повторите позже."
                    : "Could not create the PromptPay order. Try again later.";
            MessageBox.Show(this, message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch
        {
            MessageBox.Show(
                this,
                _isRussian ? "Не удалось создать счёт PromptPay. Повторите позже." : "Could not create the PromptPay order. Try again later.",
                Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Restores both the enabled state and the original label after every outcome,
            // including success and both error branches.
            PromptPayButton.IsEnabled = true;
            PromptPayButton.Content = _isRussian ? "Оплатить из Таиланда · PromptPay" : "Pay from Thailand · PromptPay";
        }
    }

    private async void PayAnyWayButton_Click(object sender, RoutedEventArgs e)
    {
        await OpenPayAnyWayAsync();
    }

    private void BackToTariffsButton_Click(object sender, RoutedEventArgs e)
    {
        // Only the panels switch back, and _selectedPlanId keeps its old value until the next plan
        // button overwrites it.
        PaymentMethodPanel.Visibility = Visibility.Collapsed;
        TariffPanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// The prices on the buttons are fixed text set in the constructor, and only the plan id goes
    /// to the server. For example, FamilyYearButton sends "five-year" and shows "5 devices · 12
    /// months".
    /// </summary>
    private void PersonalMonthButton_Click(object sender, RoutedEventArgs e) => SelectPlan("one-month", _isRussian ? "1 устройство · 1 месяц" : "1 device · 1 month");
    private void PersonalYearButton_Click(object sender, RoutedEventArgs e) => SelectPlan("one-year", _isRussian ? "1 устройство · 12 месяцев" : "1 device · 12 months");
    private void FamilyMonthButton_Click(object sender, RoutedEventArgs e) => SelectPlan("five-month", _isRussian ? "5 устройств · 1 месяц" : "5 devices · 1 month");
    private void FamilyYearButton_Click(object sender, RoutedEventArgs e) => SelectPlan("five-year", _isRussian ? "5 устройств · 12 месяцев" : "5 devices · 12 months");
    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
}
