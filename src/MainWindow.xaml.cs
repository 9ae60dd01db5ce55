/*
 * Runs the app's single main window, which switches between a sign-in panel and a home panel and
 * drives the secure connection from the home panel. On load it restores a saved session token,
 * checks the account with the API, then fetches server lists and a home banner in parallel;
 * without a valid token it shows sign-in instead. Account state (_token, _account) and the
 * engine's IsConnected/IsRunning flags feed shared UI helpers, so most handlers end by calling
 * those helpers instead of setting controls directly. Several suppress flags are raised around
 * programmatic control changes so the matching change handlers ignore them.
 */
using System.Windows;
using ElbeZo.Windows.Api;
using ElbeZo.Windows.Models;
using ElbeZo.Windows.Services;

namespace ElbeZo.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shown in the window's version text and sent both to the home-message request and to the
    /// update check.
    /// </summary>
    private const string CurrentVersion = "1.4.7";
    /// <summary>
    /// Preferred client size; FitWindowToWorkingArea only shrinks from these, never grows past
    /// them.
    /// </summary>
    private const double DefaultWindowWidth = 840;
    private const double DefaultWindowHeight = 650;
    /// <summary>
    /// Chooses between sign-up and sign-in wording and between RegisterAsync and LoginAsync on
    /// submit.
    /// </summary>
    private bool _isRegistration;
    /// <summary>
    /// True while a connect or disconnect is in progress; it keeps the connect button, server list
    /// and direct-sites check box disabled and blocks automatic reconnects on server change.
    /// </summary>
    private bool _vpnBusy;
    /// <summary>
    /// The three suppress flags are set while code itself fills or sets a control, so the control's
    /// change handler returns early and does not save a value the user did not pick.
    /// </summary>
    private bool _suppressLanguageEvents;
    private bool _suppressServerEvents;
    private bool _suppressRussianDirectEvents;
    /// <summary>
    /// Reentrancy guard: the timer, window activation and a language change can all ask for the
    /// banner at once, and only one request runs at a time.
    /// </summary>
    private bool _homeMessageLoading;
    /// <summary>
    /// Null or blank means signed out; most API-backed handlers return early in that case.
    /// </summary>
    private string? _token;
    /// <summary>
    /// Last account status received; kept across a null status so re-applying the language does not
    /// blank the account texts.
    /// </summary>
    private Account? _account;
    private readonly ApiClient _apiClient = new();
    private readonly SessionStore _sessionStore = new();
    private readonly DeviceIdentityService _deviceIdentity = new();
    private readonly VpnEngine _vpnEngine = new();
    private readonly BypassStore _bypassStore = new();
    private readonly UiSettingsStore _uiSettingsStore = new();
    private readonly UpdateService _updateService = new();
    /// <summary>
    /// Refreshes the home banner every 30 seconds, but only while the home panel is shown: ShowHome
    /// starts it and ShowAuth stops it.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _homeMessageTimer = new()
    {
        Interval = TimeSpan.FromSeconds(30)
    };
    /// <summary>
    /// Starts as Russian; InitializeLanguageSelector replaces it with the saved language before any
    /// text is applied.
    /// </summary>
    private string _language = "ru";
    private bool IsRussian => _language == "ru";

    public MainWindow()
    {
        // The order matters: settings-backed controls and the language are set up before
        // ApplyLanguage fills the texts, and the initial disconnected state is drawn before any
        // session is restored in Loaded.
        InitializeComponent();
        FitWindowToWorkingArea();
        Loaded += MainWindow_Loaded;
        Activated += MainWindow_Activated;
        Closing += MainWindow_Closing;
        _homeMessageTimer.Tick += HomeMessageTimer_Tick;
        _vpnEngine.UnexpectedExit += VpnEngine_UnexpectedExit;
        InitializeLanguageSelector();
        InitializeRussianDirectSetting();
        UpdateBypassButton();
        ApplyLanguage();
        ApplyDisconnectedUi(Localize("Соединение отключено", "Connection is off"));
        RenderHomeMessage(null);
    }

    /// <summary>
    /// Scales the default size down to fit the work area, with 24 px to spare on each axis. For a
    /// 1024×600 work area the ratios are 1000/840 ≈ 1.19 and 576/650 ≈ 0.886, so scale is 0.886 and
    /// the window becomes about 744×576. A larger screen gives a ratio above 1, which is capped at
    /// 1. The final size never goes below MinWidth/MinHeight.
    /// </summary>
    private void FitWindowToWorkingArea()
    {
        var work = SystemParameters.WorkArea;
        var scale = Math.Min(1, Math.Min(
            Math.Max(0, work.Width - 24) / DefaultWindowWidth,
            Math.Max(0, work.Height - 24) / DefaultWindowHeight));
        Width = Math.Max(MinWidth, DefaultWindowWidth * scale);
        Height = Math.Max(MinHeight, DefaultWindowHeight * scale);
    }

    private string Localize(string ru, string en) => IsRussian ? ru : en;

    /// <summary>
    /// Opens a modal notice owned by this window. A blank message becomes a generic error. A
    /// message over 1200 characters is cut to its first 1200 plus an ellipsis, so a 1500-character
    /// exception text shows 1200 characters and "…".
    /// </summary>
    private void ShowNotice(string title, string message, string? logPath = null, Uri? actionUri = null, string? actionText = null)
    {
        var displayMessage = string.IsNullOrWhiteSpace(message)
            ? Localize("Неизвестная ошибка.", "Unknown error.")
            : message.Length > 1200 ? message[..1200] + "…" : message;
        new NoticeWindow(title, displayMessage, IsRussian, logPath, actionUri, actionText)
        {
            Owner = this
        }.ShowDialog();
    }

    /// <summary>
    /// Fills the selector and selects the saved language with events suppressed. Any saved value
    /// other than "en" selects index 0 (RU).
    /// </summary>
    private void InitializeLanguageSelector()
    {
        _suppressLanguageEvents = true;
        LanguageComboBox.Items.Clear();
        LanguageComboBox.Items.Add(new LanguageOption("ru", "RU"));
        LanguageComboBox.Items.Add(new LanguageOption("en", "EN"));
        _language = _uiSettingsStore.LoadLanguage();
        LanguageComboBox.SelectedIndex = _language == "en" ? 1 : 0;
        _suppressLanguageEvents = false;
    }

    private void InitializeRussianDirectSetting()
    {
        _suppressRussianDirectEvents = true;
        RussianDirectCheckBox.IsChecked = _uiSettingsStore.LoadRussianSitesDirect();
        _suppressRussianDirectEvents = false;
    }

    /// <summary>
    /// Startup path. Crash recovery runs first and its failure is ignored. Without a stored token
    /// the auth panel opens. Otherwise the account status is fetched, then servers and the banner
    /// load concurrently.
    /// </summary>
    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        try { await _vpnEngine.RecoverFromPreviousCrashAsync(); } catch { }
        var token = _sessionStore.LoadToken();
        if (string.IsNullOrWhiteSpace(token))
        {
            ShowAuth();
            return;
        }

        _token = token;
        try
        {
            ShowHome(await _apiClient.GetAccountStatusAsync(_token!));
            await Task.WhenAll(
                LoadServersAsync(),
                RefreshHomeMessageAsync());
        }
        catch
        {
            _sessionStore.Clear();
            _token = null;
            ShowAuth(Localize("Сессия истекла. Войдите снова.", "Session expired. Please sign in again."));
        }
    }

    /// <summary>
    /// Each time the window is activated on the home panel, account status is refreshed silently.
    /// The banner refresh runs even if that status call failed.
    /// </summary>
    private async void MainWindow_Activated(object? sender, EventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_token) || HomePanel.Visibility != Visibility.Visible) return;
        try
        {
            UpdateAccountUi(await _apiClient.GetAccountStatusAsync(_token!));
        }
        catch { }
        await RefreshHomeMessageAsync();
    }

    private async void HomeMessageTimer_Tick(object? sender, EventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_token) || HomePanel.Visibility != Visibility.Visible) return;
        await RefreshHomeMessageAsync();
    }

    /// <summary>
    /// Saves the new language, redraws all texts, and refetches servers and the banner in the
    /// background, because server display names and the banner both depend on the language.
    /// Anything but "en" is treated as "ru".
    /// </summary>
    private void LanguageComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_suppressLanguageEvents) return;
        _language = (LanguageComboBox.SelectedItem as LanguageOption)?.Code == "en" ? "en" : "ru";
        _uiSettingsStore.SaveLanguage(_language);
        ApplyLanguage();
        _ = LoadServersAsync();
        _ = RefreshHomeMessageAsync();
    }

    /// <summary>
    /// Sets every static label for the current language and mode, then redraws the dynamic parts.
    /// It is called on start, on language change, on auth-mode toggle and from ShowAuth.
    /// </summary>
    private void ApplyLanguage()
    {
        Title = "DorleNo";
        VersionText.Text = $"Windows {CurrentVersion}";
        AuthTitle.Text = _isRegistration
            ? Localize("Регистрация", "Sign up")
            : Localize("Вход", "Sign in");
        EmailLabel.Text = "Email";
        PasswordLabel.Text = Localize("Пароль", "Password");
        SubmitAuthButton.Content = _isRegistration
            ? Localize("Создать аккаунт", "Create account")
            : Localize("Войти", "Sign in");
        ToggleAuthButton.Content = _isRegistration
            ? Localize("У меня уже есть аккаунт", "I already have an account")
            : Localize("Создать аккаунт", "Create account");
        ForgotPasswordButton.Content = Localize("Забыли пароль?", "Forgot password?");
        AuthFootnoteText.Text = Localize(
            "Один аккаунт DorleNo на всех устройствах.",
            "One DorleNo account on all devices.");
        HomeTitleText.Text = "DorleNo";
        LanguageLabel.Text = Localize("Язык", "Language");
        AccessLabelText.Text = Localize("Доступ", "Access");
        ServerLabelText.Text = Localize("Страна подключения", "Connection country");
        AccountButton.Content = Localize("Личный кабинет", "Account");
        DevicesButton.Content = Localize("Устройства", "Devices");
        BillingButton.Content = Localize("Тарифы и оплата", "Plans & payment");
        SupportButton.Content = Localize("Поддержка", "Support");
        CheckForUpdatesButton.Content = Localize("Проверить обновления", "Check for updates");
        RussianDirectCheckBox.Content = Localize("Российские сайты напрямую", "Russian sites directly");
        LogoutButton.Content = Localize("Выйти", "Log out");
        UpdateBypassButton();
        UpdateRussianDirectUi();
        UpdateAccountUi(_account, preserveNull: true);
        UpdateSelectedServerUi();
        // While the engine is running but not yet connected, the status text is left alone so that
        // connection progress messages are not overwritten.
        if (_vpnEngine.IsConnected)
            ApplyConnectedUi(_vpnEngine.ActiveServerId ?? "—", _vpnEngine.VerifiedPublicIp);
        else if (!_vpnEngine.IsRunning)
            ApplyDisconnectedUi(Localize("Соединение отключено", "Connection is off"));
    }

    private void ToggleAuthButton_Click(object sender, RoutedEventArgs e)
    {
        _isRegistration = !_isRegistration;
        ApplyLanguage();
        SetAuthError(null);
    }

    /// <summary>
    /// Sign-in/sign-up flow: validate the input, authenticate, persist the token, optionally
    /// register this device, then show home and load its data. The email is trimmed and lowercased;
    /// the password is sent exactly as typed.
    /// </summary>
    private async void SubmitAuthButton_Click(object sender, RoutedEventArgs e)
    {
        var email = EmailBox.Text.Trim().ToLowerInvariant();
        var password = PasswordBox.Password;
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
        {
            SetAuthError(Localize("Введите email и пароль.", "Enter email and password."));
            return;
        }

        SetAuthBusy(true);
        SetAuthError(null);
        try
        {
            var response = _isRegistration
                ? await _apiClient.RegisterAsync(email, password)
                : await _apiClient.LoginAsync(email, password);
            _token = response.Token;
            // The token is persisted as soon as authentication succeeds, before device
            // registration and the status fetch.
            _sessionStore.SaveToken(_token);
            // Device registration is attempted only when the plan allows devices. Its two expected
            // refusals are swallowed so the user still reaches home. Any other error falls through
            // to the outer handlers and is shown as an auth error.
            if (response.Account.Features.MaxDevices > 0) try
            {
                await _apiClient.RegisterDeviceAsync(_token, _deviceIdentity.GetOrCreateDeviceId(), Environment.MachineName, "windows");
            }
            catch (ApiException ex) when (ex.ErrorCode is "subscription_required" or "device_limit_reached")
            {
            }
            ShowHome(await _apiClient.GetAccountStatusAsync(_token));
            await Task.WhenAll(
                LoadServersAsync(),
                RefreshHomeMessageAsync());
        }
        catch (ApiException ex)
        {
            // Known error codes map to friendly messages. Any other code is shown raw together
            // with its HTTP status, so a code of "x" with status 500 reads "Server error: x (HTTP
            // 500)."
            var message = ex.ErrorCode switch
            {
                "invalid_credentials" => Localize("Неверный email или пароль.", "Wrong email or password."),
                "email_already_exists" => Localize("Аккаунт с таким email уже существует.", "An account with this email already exists."),
                "invalid_email" => Localize("Введите корректный email.", "Enter a valid email."),
                "password_too_short" => Localize("Пароль слишком короткий.", "Password is too short."),
                "device_limit_reached" => Localize("Достигнут лимит устройств.", "Device limit reached."),
                _ => Localize($"Ошибка сервера: {ex.ErrorCode} (HTTP {ex.StatusCode}).", $"Server error: {ex.ErrorCode} (HTTP {ex.StatusCode}).")
            };
            SetAuthError(message);
        }
        catch
        {
            SetAuthError(Localize(
                "Не удалось подключиться к серверу. Проверьте интернет и повторите.",
                "Could not connect to the server. Check your internet and try again."));
        }
        finally
        {
            SetAuthBusy(false);
        }
    }

    /// <summary>
    /// Rebuilds the country list from two endpoints fetched concurrently. Each fetch records its
    /// own failure and leaves its list empty, so one failing list does not hide the other. Standard
    /// servers are listed first, then Russian-access ones.
    /// </summary>
    private async Task LoadServersAsync()
    {
        if (string.IsNullOrWhiteSpace(_token)) return;
        ServerHintText.Text = Localize("Загрузка стран…", "Loading countries…");
        ServerComboBox.IsEnabled = false;
        IReadOnlyList<VpnServer> standardServers = Array.Empty<VpnServer>();
        IReadOnlyList<VpnServer> russianServers = Array.Empty<VpnServer>();
        var standardFailed = false;
        var russianFailed = false;
        async Task FetchStandardServersAsync()
        {
            try { standardServers = await _apiClient.GetServersAsync(_token!); }
            catch { standardFailed = true; }
        }
        async Task FetchRussianServersAsync()
        {
            try { russianServers = await _apiClient.GetRussianServersAsync(_token!); }
            catch { russianFailed = true; }
        }
        await Task.WhenAll(FetchStandardServersAsync(), FetchRussianServersAsync());
        var (savedServerId, savedRussian) = _uiSettingsStore.LoadServerSelection();
        var current = ServerComboBox.SelectedItem as ServerChoice;
        // The item selected now wins over the saved selection, so a reload after a language change
        // keeps the user's choice.
        var targetId = current?.ServerId ?? savedServerId;
        var targetRussian = current?.IsRussianAccess ?? savedRussian;
        // Suppressed so that clearing and refilling the list does not save a null selection or
        // trigger a reconnect.
        _suppressServerEvents = true;
        ServerComboBox.Items.Clear();
        foreach (var server in standardServers)
            ServerComboBox.Items.Add(new ServerChoice
            {
                ServerId = server.Id,
                IsRussianAccess = false,
                DisplayName = BuildServerDisplayName(server)
            });
        foreach (var server in russianServers)
            ServerComboBox.Items.Add(new ServerChoice
            {
                ServerId = server.Id,
                IsRussianAccess = true,
                DisplayName = BuildServerDisplayName(server)
            });
        // The match needs both the id and the access flag, because the same id may appear in both
        // lists. If nothing matches, the selection becomes null.
        ServerComboBox.SelectedItem = ServerComboBox.Items.Cast<ServerChoice>()
            .FirstOrDefault(item => item.ServerId == targetId && item.IsRussianAccess == targetRussian);
        _suppressServerEvents = false;
        ServerComboBox.IsEnabled = !_vpnBusy && ServerComboBox.Items.Count > 0;
        // Updated first: a selection clears the hint, and a failure below must still show.
        UpdateSelectedServerUi();
        // Hint priority: empty list, then Russian failure, then standard failure, then missing
        // selection. A saved Russian choice with the Russian list failing therefore shows the
        // Russia-unavailable hint, not "select manually".
        if (ServerComboBox.Items.Count == 0)
            ServerHintText.Text = Localize("Список стран временно недоступен.", "The country list is temporarily unavailable.");
        else if (russianFailed)
            ServerHintText.Text = Localize("Россия временно недоступна; остальные страны загружены.", "Russia is temporarily unavailable; other countries are loaded.");
        else if (standardFailed)
            ServerHintText.Text = Localize("Остальные страны временно недоступны.", "Other countries are temporarily unavailable.");
        else if (ServerComboBox.SelectedItem is null) ServerHintText.Text = Localize("Выберите страну вручную.", "Select a country manually.");
        UpdateRussianDirectUi();
    }

    /// <summary>
    /// Appends the provider after a middle dot unless it is blank or the "—" placeholder, so
    /// country N with provider P shows as "N · P".
    /// </summary>
    private string BuildServerDisplayName(VpnServer server)
    {
        var country = server.CountryDisplayName(IsRussian);
        return string.IsNullOrWhiteSpace(server.Provider) || server.Provider == "—"
            ? country
            : $"{country} · {server.Provider}";
    }

    /// <summary>
    /// Any failure hides the banner rather than leaving stale text. A call made while another is in
    /// flight returns at once without fetching.
    /// </summary>
    private async Task RefreshHomeMessageAsync()
    {
        if (_homeMessageLoading) return;
        _homeMessageLoading = true;
        try
        {
            RenderHomeMessage(await _apiClient.GetHomeMessageAsync(_language, CurrentVersion));
        }
        catch
        {
            RenderHomeMessage(null);
        }
        finally
        {
            _homeMessageLoading = false;
        }
    }

    /// <summary>
    /// The banner shows only for an enabled message with non-blank text. The title line is hidden
    /// separately when blank. The null-forgiving uses are reached only when enabled is true, which
    /// implies message is not null.
    /// </summary>
    private void RenderHomeMessage(HomeMessage? message)
    {
        var enabled = message is not null && message.Enabled && !string.IsNullOrWhiteSpace(message.Text);
        HomeMessageBorder.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
        HomeMessageTitleText.Text = enabled ? message!.Title.Trim() : string.Empty;
        HomeMessageTitleText.Visibility = enabled && !string.IsNullOrWhiteSpace(message!.Title)
            ? Visibility.Visible
            : Visibility.Collapsed;
        HomeMessageBodyText.Text = enabled ? message!.Text.Trim() : string.Empty;
    }

    /// <summary>
    /// The exclusion count is re-read after the modal closes, because the dialog edits the shared
    /// store.
    /// </summary>
    private void BypassButton_Click(object sender, RoutedEventArgs e)
    {
        new BypassWindow(_bypassStore) { Owner = this }.ShowDialog();
        UpdateBypassButton();
    }

    /// <summary>
    /// Reads the store each time so the count matches what BypassWindow saved. It returns quietly
    /// if the button does not exist yet.
    /// </summary>
    private void UpdateBypassButton()
    {
        int count = _bypassStore.Load().Count;
        if (BypassButton is not null)
            BypassButton.Content = IsRussian ? $"Исключения приложений · {count}" : $"App exclusions · {count}";
    }

    /// <summary>
    /// For a Russian-access server the user's click is not saved, and the UI snaps back to
    /// unchecked/disabled. Otherwise the new value is stored and used on the next connect.
    /// </summary>
    private void RussianDirectCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppressRussianDirectEvents) return;
        if ((ServerComboBox.SelectedItem as ServerChoice)?.IsRussianAccess == true)
        {
            UpdateRussianDirectUi();
            return;
        }
        _uiSettingsStore.SaveRussianSitesDirect(RussianDirectCheckBox.IsChecked.GetValueOrDefault());
        UpdateRussianDirectUi();
    }

    /// <summary>
    /// Shows the saved preference for ordinary servers and forces unchecked for a Russian-access
    /// server without overwriting the saved value. The preference reappears when another country is
    /// selected. The box is also disabled while a connection change is in progress.
    /// </summary>
    private void UpdateRussianDirectUi()
    {
        if (RussianDirectCheckBox is null) return;
        var isRussianServer = (ServerComboBox?.SelectedItem as ServerChoice)?.IsRussianAccess == true;
        var savedPreference = _uiSettingsStore.LoadRussianSitesDirect();
        _suppressRussianDirectEvents = true;
        RussianDirectCheckBox.IsChecked = isRussianServer ? false : savedPreference;
        RussianDirectCheckBox.IsEnabled = !isRussianServer && !_vpnBusy;
        _suppressRussianDirectEvents = false;
        RussianDirectHintText.Text = isRussianServer
            ? Localize(
                "Отключено для российского сервера; настройка вернётся при выборе другой страны.",
                "Disabled for a Russian server; the preference returns after selecting another country.")
            : Localize(
                "Если включено, российские сайты идут напрямую.",
                "When enabled, Russian sites connect directly.");
    }

    /// <summary>
    /// One button toggles: it disconnects if the engine is connected or still starting, and
    /// connects otherwise. Clicks while busy or signed out are ignored. Without access it shows a
    /// notice; without a selection it opens the dropdown instead.
    /// </summary>
    private async void VpnButton_Click(object sender, RoutedEventArgs e)
    {
        if (_vpnBusy || string.IsNullOrWhiteSpace(_token)) return;
        if (_vpnEngine.IsConnected || _vpnEngine.IsRunning)
        {
            await DisconnectVpnAsync();
            return;
        }
        if (!HasActiveAccess())
        {
            ShowNotice(
                Localize("Доступ недоступен", "Access unavailable"),
                Localize("Для этого аккаунта подключение сейчас недоступно.", "Connection is currently unavailable for this account."));
            return;
        }
        if (ServerComboBox.SelectedItem is not ServerChoice)
        {
            ServerComboBox.IsDropDownOpen = true;
            ServerHintText.Text = Localize("Сначала выберите страну.", "Select a country first.");
            return;
        }
        await ConnectSelectedAsync();
    }

    /// <summary>
    /// Connects to the selected server. It fetches a profile for the server and access type,
    /// resolves route excludes from the direct-sites preference and the access flag, then starts
    /// the engine with the excluded app paths. Progress&lt;string&gt; is created here on the UI
    /// thread, so engine progress text is posted back to it.
    /// </summary>
    private async Task ConnectSelectedAsync()
    {
        if (string.IsNullOrWhiteSpace(_token) || ServerComboBox.SelectedItem is not ServerChoice choice) return;
        SetVpnBusy(true, Localize("Получение профиля…", "Getting profile…"));
        try
        {
            var profile = await _apiClient.GetVpnProfileAsync(_token!, choice.ServerId, choice.IsRussianAccess);
            var progress = new Progress<string>(text => VpnStatusText.Text = text);
            var excludes = RoutingPolicy.ResolveRussianRouteExcludes(
                _uiSettingsStore.LoadRussianSitesDirect(),
                choice.IsRussianAccess);
            await _vpnEngine.ConnectAsync(profile, _bypassStore.LoadProcessPaths(), excludes, progress);
            // Runs while still busy, so the server list stays disabled here; SetVpnBusy(false) in
            // finally re-enables it.
            ApplyConnectedUi(profile.ServerId, _vpnEngine.VerifiedPublicIp);
        }
        catch (ApiException ex)
        {
            ApplyDisconnectedUi(Localize("Соединение не установлено", "Connection failed"));
            ShowNotice(
                Localize("Не удалось подключиться", "Could not connect"),
                Localize("Backend отклонил подключение: " + ex.ErrorCode + ".", "The backend rejected the connection: " + ex.ErrorCode + "."),
                AppPaths.VpnRuntimeLogPath);
        }
        catch (Exception ex)
        {
            ApplyDisconnectedUi(Localize("Соединение не установлено", "Connection failed"));
            ShowNotice(Localize("Ошибка подключения", "Connection error"), ex.Message, AppPaths.VpnRuntimeLogPath);
        }
        finally
        {
            SetVpnBusy(false);
        }
    }

    /// <summary>
    /// Marks busy, waits for the engine to stop, redraws the disconnected state, then clears busy.
    /// It is used by the toggle button, by logout and by server switching.
    /// </summary>
    private async Task DisconnectVpnAsync()
    {
        SetVpnBusy(true, Localize("Отключение…", "Disconnecting…"));
        await _vpnEngine.DisconnectAsync();
        ApplyDisconnectedUi(Localize("Соединение отключено", "Connection is off"));
        SetVpnBusy(false);
    }

    /// <summary>
    /// Update flow: check, ask the user, download with percentage progress, verify the SHA-256,
    /// start the installer, then shut the app down. Declining the prompt or an up-to-date result
    /// returns early, and finally restores the button.
    /// </summary>
    private async void CheckForUpdatesButton_Click(object sender, RoutedEventArgs e)
    {
        CheckForUpdatesButton.IsEnabled = false;
        CheckForUpdatesButton.Content = Localize("Проверка…", "Checking…");
        try
        {
            var result = await _updateService.CheckAsync(CurrentVersion, _language);
            if (!result.IsUpdateAvailable)
            {
                ShowNotice(Localize("Обновления", "Updates"), Localize($"Установлена актуальная версия {CurrentVersion}.", $"Version {CurrentVersion} is up to date."));
                return;
            }

            // A mandatory update changes only the title; the user can still decline.
            string title = result.IsMandatory ? Localize("Требуется обновление", "Update required") : Localize("Доступно обновление", "Update available");
            string body = Localize("Доступна версия " + result.LatestVersion + ".", "Version " + result.LatestVersion + " is available.");
            if (!string.IsNullOrWhiteSpace(result.ReleaseNotes))
                body += Environment.NewLine + Environment.NewLine + result.ReleaseNotes;
            body += Environment.NewLine + Environment.NewLine + Localize(
                "Скачать и установить обновление? Настройки и вход сохранятся. Windows может запросить подтверждение установки. Установщик пока не имеет подписи издателя.",
                "Download and install the update? Settings and sign-in will be preserved. Windows may request installation approval. The installer does not yet have a publisher signature.");
            if (MessageBox.Show(this, body, title, MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes)
                return;

            var downloadProgress = new Progress<int>(percent =>
            {
                CheckForUpdatesButton.Content = Localize($"Загрузка {percent}%", $"Downloading {percent}%");
            });
            string installer = await UpdateInstaller.DownloadAsync(result, downloadProgress);
            CheckForUpdatesButton.Content = Localize("Проверка установщика…", "Verifying installer…");
            await UpdateInstaller.VerifyAsync(installer, result.Sha256);
            await UpdateInstaller.StartInstallerAsync(installer, result.Sha256);
            System.Windows.Application.Current.Shutdown();
        }
        catch
        {
            ShowNotice(Localize("Обновление", "Update"), Localize("Не удалось получить или запустить обновление. Приложение и настройки сохранены. Повторите позже.", "Could not download or start the update. The app and settings are preserved. Please try again later."));
        }
        finally
        {
            CheckForUpdatesButton.IsEnabled = true;
            CheckForUpdatesButton.Content = Localize("Проверить обновления", "Check for updates");
        }
    }

    /// <summary>
    /// Disconnects first, then forgets the token, account, password and banner, and returns to
    /// sign-in.
    /// </summary>
    private async void LogoutButton_Click(object sender, RoutedEventArgs e)
    {
        if (_vpnEngine.IsRunning || _vpnEngine.IsConnected)
            await DisconnectVpnAsync();
        _sessionStore.Clear();
        _token = null;
        _account = null;
        PasswordBox.Password = string.Empty;
        RenderHomeMessage(null);
        ShowAuth();
    }

    private void AccountButton_Click(object sender, RoutedEventArgs e)
    {
        if (_account is null) return;
        new AccountWindow(_account, IsRussian) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// The button stays disabled until the fetch finishes, which prevents parallel requests and
    /// stacked dialogs. The device limit falls back to 0 when no account is known.
    /// </summary>
    private async void DevicesButton_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_token)) return;
        DevicesButton.IsEnabled = false;
        try
        {
            new DevicesWindow(await _apiClient.GetDevicesAsync(_token!), _deviceIdentity.GetOrCreateDeviceId(), _account?.Features.MaxDevices ?? 0, IsRussian) { Owner = this }.ShowDialog();
        }
        catch
        {
            ShowNotice(Localize("Устройства", "Devices"), Localize("Не удалось загрузить список устройств.", "Could not load the device list."));
        }
        finally
        {
            DevicesButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Account status is refreshed only when the billing dialog returns true. A failed refresh
    /// keeps the old status.
    /// </summary>
    private async void BillingButton_Click(object sender, RoutedEventArgs e)
    {
        if (_account is null || string.IsNullOrWhiteSpace(_token)) return;
        if (new BillingWindow(_apiClient, _token, _account, IsRussian) { Owner = this }.ShowDialog() == true)
        {
            try { UpdateAccountUi(await _apiClient.GetAccountStatusAsync(_token!)); } catch { }
        }
    }

    private void ForgotPasswordButton_Click(object sender, RoutedEventArgs e)
    {
        new PasswordResetWindow(_apiClient, IsRussian, EmailBox.Text.Trim()) { Owner = this }.ShowDialog();
    }

    private void SupportButton_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_token)) return;
        new SupportWindow(_apiClient, _token!, IsRussian) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Only a user-made selection is saved; suppressed rebuilds and null selections just redraw. If
    /// connected and idle, the app switches servers by disconnecting and reconnecting to the new
    /// choice.
    /// </summary>
    private async void ServerComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_suppressServerEvents || ServerComboBox.SelectedItem is not ServerChoice choice)
        {
            UpdateSelectedServerUi();
            return;
        }
        _uiSettingsStore.SaveServerSelection(choice.ServerId, choice.IsRussianAccess);
        UpdateSelectedServerUi();
        UpdateRussianDirectUi();
        if (_vpnEngine.IsConnected && !_vpnBusy)
        {
            await DisconnectVpnAsync();
            await ConnectSelectedAsync();
        }
    }

    /// <summary>
    /// A selection clears the hint and restores its muted colour. Either way the connect button
    /// label is recomputed.
    /// </summary>
    private void UpdateSelectedServerUi()
    {
        if (ServerComboBox?.SelectedItem is ServerChoice choice)
        {
            VpnServerText.Text = choice.DisplayName;
            ServerHintText.Foreground = (System.Windows.Media.Brush)FindResource("MutedBrush");
            ServerHintText.Text = string.Empty;
            UpdateConnectionButton();
            return;
        }
        VpnServerText.Text = string.Empty;
        UpdateConnectionButton();
    }

    /// <summary>
    /// Marshals onto the UI thread so it works whichever thread raises the event. It clears busy,
    /// shows the disconnected state, brings the window back if it is hidden or minimized, and
    /// reports the loss with the log path.
    /// </summary>
    private void VpnEngine_UnexpectedExit(object? sender, EventArgs e)
    {
        Dispatcher.Invoke(() =>
        {
            SetVpnBusy(false);
            ApplyDisconnectedUi(Localize("Соединение отключено", "Connection is off"));
            Show();
            WindowState = WindowState.Normal;
            Activate();
            ShowNotice(
                Localize("Соединение потеряно", "Connection lost"),
                Localize("Защищённое соединение было потеряно.", "The secure connection was lost."),
                AppPaths.VpnRuntimeLogPath);
        });
    }

    /// <summary>
    /// The server text falls back to the raw server id when nothing is selected in the list.
    /// </summary>
    private void ApplyConnectedUi(string serverId, string? publicIp)
    {
        VpnButton.Content = Localize("ОТКЛЮЧИТЬ", "DISCONNECT");
        VpnButton.Background = (System.Windows.Media.Brush)FindResource("AccentBrush");
        VpnStatusText.Text = string.IsNullOrWhiteSpace(publicIp)
            ? Localize("Подключено", "Connected")
            : Localize("Подключено · IP " + publicIp, "Connected · IP " + publicIp);
        VpnServerText.Text = (ServerComboBox.SelectedItem as ServerChoice)?.DisplayName ?? serverId;
        ServerComboBox.IsEnabled = !_vpnBusy && ServerComboBox.Items.Count > 0;
    }

    /// <summary>
    /// Clearing the local Background value restores the styled default that ApplyConnectedUi
    /// overrode with the accent brush.
    /// </summary>
    private void ApplyDisconnectedUi(string status)
    {
        VpnButton.ClearValue(System.Windows.Controls.Control.BackgroundProperty);
        VpnStatusText.Text = status;
        ServerComboBox.IsEnabled = !_vpnBusy && ServerComboBox.Items.Count > 0;
        UpdateConnectionButton();
        VpnServerText.Text = (ServerComboBox.SelectedItem as ServerChoice)?.DisplayName ?? string.Empty;
    }

    /// <summary>
    /// Label priority: DISCONNECT while connected or starting, then SELECT COUNTRY without a
    /// selection, else CONNECT.
    /// </summary>
    private void UpdateConnectionButton()
    {
        if (_vpnEngine.IsConnected || _vpnEngine.IsRunning)
            VpnButton.Content = Localize("ОТКЛЮЧИТЬ", "DISCONNECT");
        else if (ServerComboBox.SelectedItem is not ServerChoice)
            VpnButton.Content = Localize("ВЫБРАТЬ СТРАНУ", "SELECT COUNTRY");
        else
            VpnButton.Content = Localize("ПОДКЛЮЧИТЬ", "CONNECT");
    }

    /// <summary>
    /// Stops banner polling, switches panels, and reapplies texts so the auth labels match the
    /// current mode and language.
    /// </summary>
    private void ShowAuth(string? message = null)
    {
        _homeMessageTimer.Stop();
        HomePanel.Visibility = Visibility.Collapsed;
        AuthPanel.Visibility = Visibility.Visible;
        SetAuthError(message);
        ApplyLanguage();
    }

    /// <summary>
    /// The account is applied before polling starts so the panel shows current data right away.
    /// </summary>
    private void ShowHome(Account account)
    {
        AuthPanel.Visibility = Visibility.Collapsed;
        HomePanel.Visibility = Visibility.Visible;
        UpdateAccountUi(account);
        _homeMessageTimer.Start();
    }
    /// <summary>
    /// A null account blanks the account texts unless preserveNull is set; ApplyLanguage sets it to
    /// keep what is shown. A real account is stored, and its plan line shows devices as used/max,
    /// so 2 of 5 reads "devices: 2/5". The connect button is enabled only with access and when not
    /// busy.
    /// </summary>
    private void UpdateAccountUi(Account? account, bool preserveNull = false)
    {
        if (account is null)
        {
            if (!preserveNull)
            {
                AccountEmailText.Text = string.Empty;
                AccessStatusText.Text = "—";
                PlanText.Text = "—";
            }
            return;
        }
        _account = account;
        AccountEmailText.Text = account.Email;
        AccessStatusText.Text = UiText.AccessStatus(account.AccessStatus, IsRussian);
        var planName = UiText.PlanName(account, IsRussian);
        PlanText.Text = IsRussian
            ? $"Тариф: {planName} · устройств: {account.DeviceCount}/{account.Features.MaxDevices}"
            : $"Plan: {planName} · devices: {account.DeviceCount}/{account.Features.MaxDevices}";
        bool access = HasActiveAccess();
        AccessDot.Fill = (System.Windows.Media.Brush)FindResource(access ? "AccentBrush" : "DangerBrush");
        VpnButton.IsEnabled = access && !_vpnBusy;
    }

    /// <summary>
    /// Access requires the account's Vpn feature and a status of "active" or "trial". With no
    /// account the first test fails and short-circuits.
    /// </summary>
    private bool HasActiveAccess() => _account?.Features is { Vpn: true } && _account.AccessStatus is "active" or "trial";

    /// <summary>
    /// The status text changes only for a non-blank status, so SetVpnBusy(false) keeps the last
    /// message visible.
    /// </summary>
    private void SetVpnBusy(bool busy, string? status = null)
    {
        _vpnBusy = busy;
        VpnButton.IsEnabled = !busy && HasActiveAccess();
        ServerComboBox.IsEnabled = !busy && ServerComboBox.Items.Count > 0;
        if (!string.IsNullOrWhiteSpace(status)) VpnStatusText.Text = status;
        UpdateRussianDirectUi();
    }

    /// <summary>
    /// Locks the auth inputs while a request is in flight and restores the submit label for the
    /// current mode afterwards.
    /// </summary>
    private void SetAuthBusy(bool busy)
    {
        SubmitAuthButton.IsEnabled = !busy;
        ToggleAuthButton.IsEnabled = !busy;
        EmailBox.IsEnabled = !busy;
        PasswordBox.IsEnabled = !busy;
        SubmitAuthButton.Content = busy
            ? Localize("Подключение…", "Connecting…")
            : _isRegistration
                ? Localize("Создать аккаунт", "Create account")
                : Localize("Войти", "Sign in");
    }

    /// <summary>
    /// Null or blank hides the error line entirely.
    /// </summary>
    private void SetAuthError(string? message)
    {
        AuthError.Text = message ?? string.Empty;
        AuthError.Visibility = string.IsNullOrWhiteSpace(message) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Stops polling, detaches both handlers, then disposes the engine. Closing is never cancelled.
    /// </summary>
    private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        _homeMessageTimer.Stop();
        _homeMessageTimer.Tick -= HomeMessageTimer_Tick;
        _vpnEngine.UnexpectedExit -= VpnEngine_UnexpectedExit;
        _vpnEngine.Dispose();
    }

    /// <summary>
    /// Item type for the language selector; ToString returns the short name that the combo box
    /// shows for each item.
    /// </summary>
    private sealed class LanguageOption
    {
        public LanguageOption(string code, string name)
        {
            Code = code;
            Name = name;
        }

        public string Code { get; }
        public string Name { get; }

        public override string ToString() => Name;
    }
}
