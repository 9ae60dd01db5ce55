using System.Globalization;
using ElbeZo.Windows.Models;

namespace ElbeZo.Windows.Services;

public static class PaymentLinks
{
    private const string PayAnyWayPage = "https://www.payanyway.ru/assistant.htm";

    /// <summary>
    /// The PayAnyWay payment page for an order that the backend created and signed.
    /// </summary>
    public static Uri Build(PayAnyWayOrder order)
    {
        var query = string.Join("&", new[]
        {
            ("MNT_ID", order.MerchantId),
            ("MNT_TRANSACTION_ID", order.TransactionId),
            ("MNT_AMOUNT", order.Amount.ToString("0.00", CultureInfo.InvariantCulture)),
            ("MNT_CURRENCY_CODE", order.CurrencyCode),
            ("MNT_SIGNATURE", order.Signature)
        }.Select(field => field.Item1 + "=" + Uri.EscapeDataString(field.Item2)));
        return new Uri(PayAnyWayPage + "?" + query);
    }
}
