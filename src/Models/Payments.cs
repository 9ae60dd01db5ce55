namespace ElbeZo.Windows.Models;

public sealed class PromptPayOrder
{
    public string OrderId { get; set; } = string.Empty;
    public PaymentPlan Plan { get; set; } = new();
    public decimal Amount { get; set; }

    /// <summary>
    /// A PNG, as plain base64 or as a data URI.
    /// </summary>
    public string ReceiverQrImageBase64 { get; set; } = string.Empty;

    /// <summary>
    /// Unix seconds.
    /// </summary>
    public long ExpiresAt { get; set; }
}

public sealed class PaymentPlan
{
    public string Title { get; set; } = string.Empty;
}

public sealed class PromptPayVerification
{
    public string Status { get; set; } = string.Empty;
}

public sealed class PayAnyWayOrder
{
    public string MerchantId { get; set; } = string.Empty;
    public string TransactionId { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public string CurrencyCode { get; set; } = string.Empty;
    public string Signature { get; set; } = string.Empty;
}

public sealed class ReleaseInfo
{
    public string Version { get; set; } = string.Empty;
    public bool Mandatory { get; set; }
    public string ReleaseNotes { get; set; } = string.Empty;
    public string Sha256 { get; set; } = string.Empty;
    public string DownloadUrl { get; set; } = string.Empty;
}
