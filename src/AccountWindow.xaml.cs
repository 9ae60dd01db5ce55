/*
 * Shows a read-only summary of an account. The constructor fills the fixed labels in Russian or
 * English according to isRussian, then fills the values from the Account, with status, plan,
 * billing period and access date formatted by UiText for the same language. The only action closes
 * the window.
 */
using System.Windows;
using ElbeZo.Windows.Models;

namespace ElbeZo.Windows;

public partial class AccountWindow : Window
{
    public AccountWindow(Account account, bool isRussian)
    {
        InitializeComponent();
        Title = isRussian ? "Личный кабинет" : "Account";
        // The heading reuses the title chosen on the line above, so both always show the same
        // language.
        TitleText.Text = Title;
        SubtitleText.Text = isRussian ? "Данные аккаунта DorleNo" : "DorleNo account details";
        EmailLabel.Text = "Email";
        StatusLabel.Text = isRussian ? "Статус" : "Status";
        PlanLabel.Text = isRussian ? "Тариф" : "Plan";
        BillingLabel.Text = isRussian ? "Период" : "Billing period";
        AccessUntilLabel.Text = isRussian ? "Доступ до" : "Access until";
        CloseButton.Content = isRussian ? "Закрыть" : "Close";
        EmailValue.Text = account.Email;
        StatusValue.Text = Services.UiText.AccessStatus(account.AccessStatus, isRussian);
        PlanValue.Text = Services.UiText.PlanName(account, isRussian);
        BillingValue.Text = Services.UiText.BillingPeriod(account, isRussian);
        AccessUntilValue.Text = Services.UiText.AccessUntil(account, isRussian);
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
}
