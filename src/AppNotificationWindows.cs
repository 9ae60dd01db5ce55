/*
 * Four WPF dialog windows are defined here, each taking a flag that picks Russian or English for
 * every visible string. NoticeWindow shows a message, and optionally a log folder and an https
 * link that the shell opens. PasswordResetWindow asks ApiClient for a reset code and then confirms
 * a new password. PromptPayWindow shows a QR image decoded from the order, saves it to disk, and
 * uploads a chosen bank slip for verification. SupportWindow loads support history as JSON,
 * formats it as text and sends new messages. Each async handler disables its button while awaiting
 * and re-enables it in finally, and most failures become localized text in the window.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ElbeZo.Windows;

public partial class NoticeWindow : Window
{
    /// <summary>
    /// Holds a path only if that file existed when the window was built; null hides the details
    /// text and the logs button.
    /// </summary>
    private readonly string? _logPath;
    private readonly bool _isRussian;
    /// <summary>
    /// Holds only an https URI; any other scheme, such as http or file, is dropped, so the action
    /// button stays hidden.
    /// </summary>
    private readonly Uri? _actionUri;

    public NoticeWindow(
        string title,
        string message,
        bool isRussian,
        string? logPath = null,
        Uri? actionUri = null,
        string? actionText = null)
    {
        // Runs first because the named controls used below are created by the generated
        // InitializeComponent.
        InitializeComponent();
        _isRussian = isRussian;
        _logPath = !string.IsNullOrWhiteSpace(logPath) && System.IO.File.Exists(logPath) ? logPath : null;
        _actionUri = actionUri is not null &&
            string.Equals(actionUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                ? actionUri
                : null;
        Title = title;
        TitleText.Text = title;
        MessageText.Text = message;
        CloseButton.Content = isRussian ? "Закрыть" : "Close";
        OpenLogsButton.Content = isRussian ? "Открыть папку логов" : "Open logs folder";
        // The action button is shown only when an https URI passed the filter; a blank actionText
        // falls back to a localized "Open".
        if (_actionUri is not null)
        {
            OpenActionButton.Content = string.IsNullOrWhiteSpace(actionText)
                ? isRussian ? "Открыть" : "Open"
                : actionText;
            OpenActionButton.Visibility = Visibility.Visible;
        }
        if (_logPath is not null)
        {
            DetailsText.Text = isRussian
                ? "Подробности сохранены в журнале:\n" + _logPath
                : "Details were saved to the log:\n" + _logPath;
            DetailsText.Visibility = Visibility.Visible;
            OpenLogsButton.Visibility = Visibility.Visible;
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    private void OpenLogsButton_Click(object sender, RoutedEventArgs e)
    {
        // Rechecked here because _logPath is null whenever no existing log file was given.
        if (string.IsNullOrWhiteSpace(_logPath)) return;
        // The file's parent folder is what gets opened; it is checked again because it may have
        // been removed since the window opened, and GetDirectoryName can return null for a root
        // path.
        var folder = System.IO.Path.GetDirectoryName(_logPath);
        if (string.IsNullOrWhiteSpace(folder) || !System.IO.Directory.Exists(folder)) return;
        try
        {
            // The folder is wrapped in quotes so a path with spaces reaches explorer.exe as one
            // argument.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = "\"" + folder + "\"",
                UseShellExecute = true
            });
        }
        catch
        {
            // A failure replaces the main message text rather than showing a second dialog.
            MessageText.Text = _isRussian ? "Не удалось открыть папку журналов." : "Could not open the logs folder.";
        }
    }

    private void OpenActionButton_Click(object sender, RoutedEventArgs e)
    {
        if (_actionUri is null) return;
        try
        {
            // With UseShellExecute the shell opens the escaped AbsoluteUri in the default handler
            // for https.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = _actionUri.AbsoluteUri,
                UseShellExecute = true
            });
        }
        catch
        {
            MessageText.Text = _isRussian
                ? "Не удалось открыть страницу загрузки."
                : "Could not open the download page.";
            // After a failed launch the button is hidden, so the user cannot retry the same link.
            OpenActionButton.Visibility = Visibility.Collapsed;
        }
    }
}

public partial class PasswordResetWindow : Window
{
    private readonly Api.ApiClient _api;
    private readonly bool _isRussian;

    /// <summary>
    /// The email argument only pre-fills the box; the user may edit it before either request.
    /// </summary>
    public PasswordResetWindow(Api.ApiClient api, bool isRussian, string email)
    {
        _api = api;
        _isRussian = isRussian;
        InitializeComponent();
        // The chained assignment sets the window caption and the header text to the same string.
        Title = TitleText.Text = isRussian ? "Восстановление пароля" : "Reset password";
        EmailBox.Text = email;
        EmailLabel.Text = "Email";
        CodeLabel.Text = isRussian ? "Код из письма" : "Email code";
        PasswordLabel.Text = isRussian ? "Новый пароль" : "New password";
        RequestButton.Content = isRussian ? "Получить код" : "Send code";
        ConfirmButton.Content = isRussian ? "Сохранить пароль" : "Save password";
        CloseButton.Content = isRussian ? "Закрыть" : "Close";
    }

    private async void RequestButton_Click(object sender, RoutedEventArgs e)
    {
        var email = EmailBox.Text.Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(email))
        {
            SetStatus(_isRussian ? "Введите email." : "Enter email.", true);
            return;
        }
        // Disabled while awaiting so repeated clicks cannot send overlapping code requests.
        RequestButton.IsEnabled = false;
        try
        {
            await _api.RequestPasswordResetAsync(email);
            // The success text does not say whether the account exists.
            SetStatus(_isRussian
                ? "Если аккаунт существует, код отправлен на почту."
                : "If the account exists, a code was sent.", false);
        }
        catch
        {
            SetStatus(_isRussian ? "Не удалось запросить код. Повторите позже." : "Could not request a code. Try again later.", true);
        }
        finally
        {
            RequestButton.IsEnabled = true;
        }
    }

    private async void ConfirmButton_Click(object sender, RoutedEventArgs e)
    {
        var email = EmailBox.Text.Trim().ToLowerInvariant();
        var code = CodeBox.Text.Trim();
        // The password is taken as typed, unlike the trimmed code, but a whitespace-only password
        // is rejected by the check below.
        var password = NewPasswordBox.Password;
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(password))
        {
            SetStatus(_isRussian ? "Заполните все поля." : "Complete all fields.", true);
            return;
        }
        ConfirmButton.IsEnabled = false;
        try
        {
            await _api.ConfirmPasswordResetAsync(email, code, password);
            MessageBox.Show(this, _isRussian ? "Пароль обновлён." : "Password updated.", Title,
                MessageBoxButton.OK, MessageBoxImage.Information);
            Close();
        }
        catch (Api.ApiException exception)
        {
            // Only ApiException is caught here; "invalid_code" and "too_many_attempts" get
            // specific text and any other error code gets the generic message.
            SetStatus(exception.ErrorCode switch
            {
                "invalid_code" => _isRussian ? "Неверный код." : "Invalid code.",
                "too_many_attempts" => _isRussian ? "Слишком много попыток." : "Too many attempts.",
                _ => _isRussian ? "Не удалось изменить пароль." : "Could not change the password."
            }, true);
        }
        finally
        {
            ConfirmButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// The error flag picks DangerBrush or AccentBrush, both looked up through FindResource.
    /// </summary>
    private void SetStatus(string text, bool error)
    {
        StatusText.Text = text;
        StatusText.Foreground = (Brush)FindResource(error ? "DangerBrush" : "AccentBrush");
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
}

public partial class PromptPayWindow : Window
{
    /// <summary>
    /// An upload limit in bytes, about 2.5 MB as the slip error text says; it is checked before the
    /// file is base64-encoded and sent.
    /// </summary>
    private const int MaxSlipBytes = 2_500_000;
    private readonly Api.ApiClient _apiClient;
    private readonly string _token;
    private readonly Models.PromptPayOrder _order;
    private readonly bool _isRussian;
    /// <summary>
    /// Decoded once and reused for both display and saving, so the saved file holds exactly the
    /// bytes the order supplied.
    /// </summary>
    private readonly byte[] _qrBytes;

    public PromptPayWindow(Api.ApiClient apiClient, string token, Models.PromptPayOrder order, bool isRussian)
    {
        _apiClient = apiClient;
        _token = token;
        _order = order;
        _isRussian = isRussian;
        // Decoding happens before InitializeComponent; text that is not valid base64 makes
        // Convert.FromBase64String throw, so the constructor fails.
        _qrBytes = DecodeBase64Image(order.ReceiverQrImageBase64);
        InitializeComponent();
        Title = "PromptPay";
        TitleText.Text = isRussian ? "Оплата из Таиланда" : "Pay from Thailand";
        PlanText.Text = order.Plan.Title;
        AmountText.Text = "฿" + order.Amount;
        QrImage.Source = CreateBitmap(_qrBytes);
        SaveQrButton.Content = isRussian ? "Сохранить QR для банка" : "Save QR for banking app";
        InstructionsText.Text = isRussian
            ? "1. Сохраните QR кнопкой выше.\n2. Откройте его в банковском приложении и оплатите точную сумму.\n3. Сохраните банковский e-slip и выберите его здесь для проверки."
            : "1. Save the QR using the button above.\n2. Open it in your banking app and pay the exact amount.\n3. Save the bank e-slip and choose it here for verification.";
        // ExpiresAt is Unix seconds; it is converted to local time and shown as hours and minutes
        // only, without a date.
        var expires = DateTimeOffset.FromUnixTimeSeconds(order.ExpiresAt).ToLocalTime();
        ExpiresText.Text = (isRussian ? "Счёт действует до " : "Order expires at ") + expires.ToString("HH:mm");
        VerifyButton.Content = isRussian ? "Выбрать e-slip и проверить" : "Choose e-slip and verify";
        CloseButton.Content = isRussian ? "Закрыть" : "Close";
    }

    private static byte[] DecodeBase64Image(string encoded)
    {
        // Strips a data-URI prefix: for "data:image/png;base64,<payload>" only the text after the
        // first comma is decoded; with no comma the whole string is decoded.
        var separator = encoded.IndexOf(',');
        return Convert.FromBase64String(separator >= 0 ? encoded[(separator + 1)..] : encoded);
    }

    /// <summary>
    /// CacheOption OnLoad makes EndInit read the whole stream, so disposing the MemoryStream when
    /// this method returns is fine; Freeze makes the bitmap read-only and usable from any thread.
    /// </summary>
    private static System.Windows.Media.Imaging.BitmapImage CreateBitmap(byte[] bytes)
    {
        using var stream = new System.IO.MemoryStream(bytes, writable: false);
        var image = new System.Windows.Media.Imaging.BitmapImage();
        image.BeginInit();
        image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }

    private void SaveQrButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = _isRussian ? "Сохранить PromptPay QR" : "Save PromptPay QR",
            FileName = "DorleNo-PromptPay-" + _order.OrderId + ".png",
            Filter = "PNG image (*.png)|*.png"
        };
        // ShowDialog returns a nullable bool, and anything but true (cancel or close) leaves
        // without writing.
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            System.IO.File.WriteAllBytes(dialog.FileName, _qrBytes);
        }
        catch
        {
            ShowError(_isRussian ? "Не удалось сохранить QR." : "Could not save the QR.");
        }
    }

    private async void VerifyButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = _isRussian ? "Выберите банковский e-slip" : "Choose the bank e-slip",
            Filter = "Images (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg|All files (*.*)|*.*",
            Multiselect = false
        };
        if (dialog.ShowDialog(this) != true) return;

        // The button is disabled and relabelled during verification, and ShowError(null) clears
        // any earlier error first.
        VerifyButton.IsEnabled = false;
        VerifyButton.Content = _isRussian ? "Проверяем…" : "Verifying…";
        ShowError(null);
        try
        {
            var bytes = await System.IO.File.ReadAllBytesAsync(dialog.FileName);
            // An empty file or one over 2,500,000 bytes is rejected locally with the code
            // "invalid_slip_image", which ErrorTextFor maps to the size hint.
            if (bytes.Length == 0 || bytes.Length > MaxSlipBytes) throw new System.IO.InvalidDataException("invalid_slip_image");
            var result = await _apiClient.VerifyPromptPayOrderAsync(_token, _order.OrderId, Convert.ToBase64String(bytes));
            // Any status other than "paid", compared case-insensitively, is treated as still
            // pending; it is raised as InvalidDataException so its message becomes the lookup key
            // below.
            if (!string.Equals(result.Status, "paid", StringComparison.OrdinalIgnoreCase))
                throw new System.IO.InvalidDataException("verification_delayed");
            MessageBox.Show(this, _isRussian ? "Оплата подтверждена. Подписка активирована." : "Payment confirmed. Your subscription is active.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
            // Setting DialogResult closes the window and returns true to the caller, which
            // requires the window to have been opened with ShowDialog.
            DialogResult = true;
        }
        catch (Api.ApiException exception)
        {
            ShowError(ErrorTextFor(exception.ErrorCode));
        }
        catch (System.IO.InvalidDataException exception)
        {
            // Local checks put their error code in Message, so the same mapping serves local and
            // server errors.
            ShowError(ErrorTextFor(exception.Message));
        }
        catch
        {
            ShowError(_isRussian ? "Не удалось проверить оплату. Повторите позже." : "Could not verify the payment. Try again later.");
        }
        finally
        {
            VerifyButton.IsEnabled = true;
            VerifyButton.Content = _isRussian ? "Выбрать e-slip и проверить" : "Choose e-slip and verify";
        }
    }

    /// <summary>
    /// Maps server and local error codes to localized text; an unknown code gets the same generic
    /// text as the catch-all handler.
    /// </summary>
    private string ErrorTextFor(string code) => code switch
    {
        "amount_mismatch" => _isRussian ? "Сумма в e-slip не совпадает со счётом." : "The e-slip amount does not match the order.",
        "receiver_mismatch" => _isRussian ? "Перевод отправлен другому получателю." : "The transfer was sent to another recipient.",
        "slip_already_used" => _isRussian ? "Этот e-slip уже использован." : "This e-slip has already been used.",
        "verification_delayed" => _isRussian ? "Банк ещё обрабатывает перевод. Повторите проверку через несколько минут." : "The bank is still processing the transfer. Try again in a few minutes.",
        "order_expired" => _isRussian ? "Срок действия счёта истёк. Создайте новый." : "This order expired. Create a new one.",
        "invalid_slip" or "invalid_slip_image" => _isRussian ? "Не удалось прочитать e-slip. Выберите оригинальный файл из банка размером до 2,5 МБ." : "Could not read the e-slip. Choose the original bank file up to 2.5 MB.",
        _ => _isRussian ? "Не удалось проверить оплату. Повторите позже." : "Could not verify the payment. Try again later."
    };

    /// <summary>
    /// A null or whitespace message clears the text and collapses the error area.
    /// </summary>
    private void ShowError(string? message)
    {
        ErrorText.Text = message ?? string.Empty;
        ErrorText.Visibility = string.IsNullOrWhiteSpace(message) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
}

public partial class SupportWindow : Window
{
    private readonly Api.ApiClient _api;
    private readonly string _token;
    private readonly bool _isRussian;

    public SupportWindow(Api.ApiClient api, string token, bool isRussian)
    {
        _api = api;
        _token = token;
        _isRussian = isRussian;
        InitializeComponent();
        Title = TitleText.Text = isRussian ? "Поддержка" : "Support";
        SubtitleText.Text = isRussian ? "История сохраняется в вашем аккаунте." : "History is saved in your account.";
        // This MessageBox is a control of the window, not the dialog class; its Tag holds the
        // localized "Message" label.
        MessageBox.Tag = isRussian ? "Сообщение" : "Message";
        SendButton.Content = isRussian ? "Отправить" : "Send";
        RefreshButton.Content = isRussian ? "Обновить" : "Refresh";
        CloseButton.Content = isRussian ? "Закрыть" : "Close";
        // History loads once the window has loaded, not in the constructor, and reloads after each
        // send or refresh.
        Loaded += async (_, _) => await LoadHistoryAsync();
    }

    private async Task LoadHistoryAsync()
    {
        // Refresh stays disabled while loading; any failure replaces the history with an
        // "unavailable" notice.
        RefreshButton.IsEnabled = false;
        try
        {
            HistoryText.Text = FormatHistory(await _api.GetSupportHistoryAsync(_token));
        }
        catch
        {
            HistoryText.Text = _isRussian ? "История временно недоступна." : "History is temporarily unavailable.";
        }
        finally
        {
            RefreshButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Accepts either a bare array or an object with the array under "messages", "items" or
    /// "history", checked in that order. Each entry becomes a header line of sender and time, then
    /// its text; for [{"sender":"user","message":"Hi","createdAt":"t"}] the result is "user · t", a
    /// newline, then "Hi".
    /// </summary>
    private string FormatHistory(System.Text.Json.JsonElement payload)
    {
        var items = payload;
        // The first key found wins even if its value is not an array, for example "messages":
        // null, and then the array check below reports no messages instead of trying "items".
        if (payload.ValueKind == System.Text.Json.JsonValueKind.Object &&
            !TryGet(payload, "messages", out items) &&
            !TryGet(payload, "items", out items) &&
            !TryGet(payload, "history", out items))
        {
            return _isRussian ? "Сообщений пока нет." : "No messages yet.";
        }
        if (items.ValueKind != System.Text.Json.JsonValueKind.Array || items.GetArrayLength() == 0)
        {
            return _isRussian ? "Сообщений пока нет." : "No messages yet.";
        }
        var builder = new System.Text.StringBuilder();
        foreach (var item in items.EnumerateArray())
        {
            var sender = GetString(item, "sender") ?? GetString(item, "role") ?? (_isRussian ? "Поддержка" : "Support");
            var text = GetString(item, "message") ?? GetString(item, "text") ?? string.Empty;
            var created = GetString(item, "createdAt") ?? GetString(item, "created_at") ?? string.Empty;
            // A blank line goes before every entry except the first.
            if (builder.Length > 0) builder.AppendLine().AppendLine();
            builder.Append(sender);
            if (!string.IsNullOrWhiteSpace(created)) builder.Append(" · ").Append(created);
            builder.AppendLine().Append(text);
        }
        return builder.ToString();
    }

    /// <summary>
    /// Only JSON strings count; a number or null gives null, so the next fallback name or default
    /// is used.
    /// </summary>
    private static string? GetString(System.Text.Json.JsonElement item, string name)
    {
        return TryGet(item, name, out var value) && value.ValueKind == System.Text.Json.JsonValueKind.String
            ? value.GetString()
            : null;
    }

    /// <summary>
    /// Scans properties in order and returns the first name that matches ignoring case; a
    /// non-object element gives false with a default value.
    /// </summary>
    private static bool TryGet(System.Text.Json.JsonElement item, string name, out System.Text.Json.JsonElement value)
    {
        if (item.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            foreach (var property in item.EnumerateObject())
            {
                if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    value = property.Value;
                    return true;
                }
            }
        }
        value = default;
        return false;
    }

    /// <summary>
    /// Whitespace-only input is ignored silently; the box is cleared only after a successful send,
    /// then the history reloads.
    /// </summary>
    private async void SendButton_Click(object sender, RoutedEventArgs e)
    {
        var text = MessageBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(text)) return;
        SendButton.IsEnabled = false;
        try
        {
            // The language tag "ru" or "en" follows the same flag as the window's text.
            await _api.SendSupportMessageAsync(_token, text, _isRussian ? "ru" : "en");
            MessageBox.Clear();
            await LoadHistoryAsync();
        }
        catch
        {
            // The full type name is required because MessageBox inside this class refers to the
            // message control.
            System.Windows.MessageBox.Show(this, _isRussian ? "Не удалось отправить сообщение." : "Could not send the message.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            SendButton.IsEnabled = true;
        }
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e) => await LoadHistoryAsync();

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
}
