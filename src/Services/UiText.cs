/*
 * Maps account fields to Russian or English display strings. Each method trims and lowercases its
 * input, matches known values, and falls back to the raw value or a dash.
 */
using ElbeZo.Windows.Models;

namespace ElbeZo.Windows.Services;

public static class UiText
{
    public static string PlanName(Account account, bool isRussian)
    {
        // A non-blank AccessType takes precedence over Plan. For example, AccessType "" with Plan
        // " Premium_Yearly" normalizes to "premium_yearly" and shows "Pro". An unknown key shows
        // the raw Plan, and a dash when Plan is blank.
        var normalized = (string.IsNullOrWhiteSpace(account.AccessType)
                ? account.Plan
                : account.AccessType)
            .Trim()
            .ToLowerInvariant();
        return normalized switch
        {
            "friends" or "family_friends" or "family-friends" or "family/friends" or "family" =>
                isRussian ? "Семья и друзья" : "Family & friends",
            "basic" or "basic_monthly" or "basic_yearly" => "Basic",
            "premium" or "premium_yearly" or "pro" or "premium_monthly" => "Pro",
            "trial_full" => isRussian ? "Пробный полный доступ" : "Full trial",
            _ when !string.IsNullOrWhiteSpace(account.Plan) => account.Plan,
            _ => "—"
        };
    }

    public static string AccessStatus(string status, bool isRussian)
    {
        // An unknown status such as "paused" is shown unchanged; a blank one shows a dash.
        return status.Trim().ToLowerInvariant() switch
        {
            "active" => isRussian ? "Активен" : "Active",
            "trial" => isRussian ? "Пробный период" : "Trial",
            "expired" => isRussian ? "Истёк" : "Expired",
            "blocked" => isRussian ? "Заблокирован" : "Blocked",
            _ when !string.IsNullOrWhiteSpace(status) => status,
            _ => "—"
        };
    }

    public static string BillingPeriod(Account account, bool isRussian)
    {
        // Lifetime is recognised either by the flag or by the period text, case-insensitively.
        if (account.IsLifetime || string.Equals(account.BillingPeriod, "lifetime", StringComparison.OrdinalIgnoreCase))
        {
            return isRussian ? "Бессрочно" : "Lifetime";
        }

        // A whitespace-only period trims to "" and shows a dash. Unknown values are shown
        // untrimmed.
        return account.BillingPeriod.Trim().ToLowerInvariant() switch
        {
            "monthly" or "month" => isRussian ? "Ежемесячно" : "Monthly",
            "yearly" or "annual" or "year" => isRussian ? "Ежегодно" : "Yearly",
            "" => "—",
            _ => account.BillingPeriod
        };
    }

    public static string AccessUntil(Account account, bool isRussian)
    {
        if (account.IsLifetime || string.Equals(account.BillingPeriod, "lifetime", StringComparison.OrdinalIgnoreCase))
        {
            return isRussian ? "Бессрочно" : "Lifetime";
        }

        // Zero or a negative timestamp means no end date is set.
        if (account.AccessEndsAt <= 0)
        {
            return isRussian ? "Не задано" : "Not set";
        }

        // The value is Unix seconds converted to local time. Russian uses a fixed day.month.year
        // format, while English uses the current culture's short date and time.
        var local = DateTimeOffset.FromUnixTimeSeconds(account.AccessEndsAt).LocalDateTime;
        return isRussian
            ? local.ToString("dd.MM.yyyy HH:mm")
            : local.ToString("g");
    }
}
