namespace ElbeZo.Windows.Models;

public sealed class Account
{
    private AccountFeatures _features = new();

    public string Email { get; set; } = string.Empty;
    public string AccessStatus { get; set; } = string.Empty;
    public string AccessType { get; set; } = string.Empty;
    public string Plan { get; set; } = string.Empty;
    public string BillingPeriod { get; set; } = string.Empty;
    public bool IsLifetime { get; set; }

    /// <summary>
    /// Unix seconds; zero or less when no end is set.
    /// </summary>
    public long AccessEndsAt { get; set; }

    public int DeviceCount { get; set; }

    public AccountFeatures Features
    {
        get => _features;
        set => _features = value ?? new AccountFeatures();
    }
}

public sealed class AccountFeatures
{
    public bool Vpn { get; set; }
    public int MaxDevices { get; set; }
}

public sealed class AuthResponse
{
    public string Token { get; set; } = string.Empty;
    public Account Account { get; set; } = new();
}
