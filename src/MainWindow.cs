/*
 * Copies Telegram messages from chats the user picks into local files, behind an Avalonia window
 * that also handles login, chat listing and logging. ConnectAsync builds a WTelegram client for a
 * phone and hooks Client_OnUpdate; LoginAsync then runs one login step per submitted input until
 * Telegram reports the account logged in, after which LoadAndDisplayChannels turns the account's
 * dialogs into checkboxes whose ids persist in settings.json. Starting copying caches the
 * smart-processing choice, locks the chat list and, through SaveSelectedChannelNamesToFile, fills
 * _chats and _users, which GetMessageByIdAsync needs to fetch replied-to messages. Each new
 * message in a ticked chat is processed on a background task, cleaned, optionally rewritten by
 * SignalProcessor, and appended as one JSON line to a per-chat file, with log and message writes
 * sharing one lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.Loader;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using AvaloniaGif;
using Newtonsoft.Json;
using TL;
using WTelegram;
using Bitmap = Avalonia.Media.Imaging.Bitmap;
using Color = Avalonia.Media.Color;
using File = System.IO.File;

namespace BraleTro
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Each entry is written with its level name in brackets; LogMessage writes every level,
        /// Debug included, to both the panel and the daily file.
        /// </summary>
        private enum LogLevel
        {
            Debug,
            Info,
            Warning,
            Error
        }

        /// <summary>
        /// Null before the first connect and after logout; ConnectAsync disposes the previous
        /// client before building a new one, so only one client hooks Client_OnUpdate at a time.
        /// </summary>
        private Client _telegramClient;
        /// <summary>
        /// Set only when a login step finishes; handlers test it for null to tell whether an
        /// account is logged in, and UpdateReceivingButtonState and SetTelegramErrorState use it to
        /// pick their state.
        /// </summary>
        private User _telegramUser;
        /// <summary>
        /// Set by ConnectAsync for the phone in use, so the parameterless SafelyDeleteSessionFile
        /// removes that account's session on logout.
        /// </summary>
        private string _sessionFilePath;
        /// <summary>
        /// Numeric ids of ticked chats and users; loaded from the SelectedChannels setting at
        /// startup, rewritten there on every tick change, and matched against each message's peer
        /// id in ProcessAndSaveMessage.
        /// </summary>
        private readonly List<long> _selectedChatIds = new();
        /// <summary>
        /// Keyed by the chat or user id as a decimal string; rebuilt on every listing, so it only
        /// holds chats shown under the current type filters.
        /// </summary>
        private readonly Dictionary<string, string> _chatNames = new();
        /// <summary>
        /// Filled only by SaveSelectedChannelNamesToFile; GetMessageByIdAsync needs a chat here to
        /// know how to fetch a replied-to message from it.
        /// </summary>
        private readonly Dictionary<long, ChatBase> _chats = new();
        /// <summary>
        /// Filled together with _chats from the same dialog fetch; a private chat's peer id is
        /// looked up here when fetching a reply.
        /// </summary>
        private readonly Dictionary<long, User> _users = new();
        private readonly List<ChatBase> _availableChats = new();
        /// <summary>
        /// Toggled by bt_ToggleReceiving_Click; while false, Client_OnUpdate drops whole update
        /// batches rather than queuing them.
        /// </summary>
        private bool _isReceiving;
        /// <summary>
        /// Cached copy of the Smart Signal Processing checkbox, so ProcessMessageContent can read
        /// it on background tasks that must not touch Avalonia controls.
        /// </summary>
        private bool _isSmartProcessingEnabled;
        private readonly SignalProcessor _signalProcessor = new();
        private readonly string _dataFolder;
        private readonly string messagesBasePath;
        /// <summary>
        /// One lock guards both the daily log appends and the per-chat message appends, because
        /// messages are handled on parallel tasks that can write at the same moment.
        /// </summary>
        private readonly object _fileLock = new();

        private string LogsFolder => Path.Combine(_dataFolder, "Logs");
        private string ConfigFilePath => Path.Combine(_dataFolder, "settings.json");

        /// <summary>
        /// Settings, session files, Logs/ and Messages/ all live in one folder under the user's
        /// application data. With Stay Logged In on, the saved phone's session logs in once the
        /// window opens; with it off, that session file is deleted.
        /// </summary>
        public MainWindow()
        {
            // The layout must be built before any named control such as cb_StayLoggedIn is used
            // below.
            InitializeComponent();
            _dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BraleTro");
            messagesBasePath = Path.Combine(_dataFolder, "Messages");
            // CreateDirectory also makes the BraleTro data folder itself, since Messages sits
            // inside it, and does nothing when the folders already exist.
            Directory.CreateDirectory(messagesBasePath);
            Directory.CreateDirectory(LogsFolder);

            bt_panelTelegramConnection.Click += (_, _) => ShowPanel(borderTelegramConnection);
            bt_panelTelegramChannels.Click += (_, _) => ShowPanel(borderTelegramChannels);
            bt_panelLog.Click += (_, _) => ShowPanel(borderLog);
            bt_RefreshChannels.Click += bt_RefreshChannels_Click;
            bt_ToggleReceiving.Click += bt_ToggleReceiving_Click;
            bt_SubmitPhone.Click += bt_SubmitPhone_Click;
            // The code and the password go through the same path: the client's current login state
            // decides what the submitted text means.
            bt_SubmitCode.Click += (_, _) => SubmitLoginInput(tb_telegramCode, "Enter the code Telegram sent you.");
            bt_SubmitPassword.Click += (_, _) => SubmitLoginInput(tb_telegramPassword, "Enter your 2FA password.");
            bt_TelegramLogout.Click += bt_TelegramLogout_Click;
            // Logout stays off until SetTelegramConnectedState enables it after a successful
            // login.
            bt_TelegramLogout.IsEnabled = false;

            var cfg = LoadConfig();
            if (cfg.TryGetValue("SelectedChannels", out var selected))
            {
                // The setting holds a JSON array of longs, as written by
                // SaveSelectedChannelsConfig.
                _selectedChatIds.AddRange(JsonConvert.DeserializeObject<List<long>>(selected));
            }
            if (cfg.TryGetValue("StayLoggedIn", out var stayLoggedIn))
            {
                // The value is bool.ToString output, "True" or "False", which bool.Parse reads
                // back.
                cb_StayLoggedIn.IsChecked = bool.Parse(stayLoggedIn);
            }
            if (cfg.TryGetValue("Phone", out var phone))
            {
                // The session file name is derived from the phone's digits, the same way
                // ConnectAsync derives it, so this finds the session left by the last run.
                var sessionFile = SessionFilePath(phone);
                if (cb_StayLoggedIn.IsChecked != true)
                {
                    // With Stay Logged In off, the saved session is removed, so the next connect
                    // has to go through the code step again.
                    SafelyDeleteSessionFile(sessionFile);
                }
                else if (File.Exists(sessionFile))
                {
                    tb_telegramPhone.Text = phone;
                    // Connecting waits for Opened so the window is on screen before status updates
                    // and any dialog appear.
                    Opened += async (_, _) => await ConnectAsync(phone);
                }
            }
            ShowPanel(borderTelegramConnection);
        }

        /// <summary>
        /// Exactly one of the three panels is visible after each call.
        /// </summary>
        private void ShowPanel(Border panel)
        {
            borderTelegramConnection.IsVisible = panel == borderTelegramConnection;
            borderTelegramChannels.IsVisible = panel == borderTelegramChannels;
            borderLog.IsVisible = panel == borderLog;
        }

        /// <summary>The settings, as strings by key; no settings file yet gives an empty set.</summary>
        private Dictionary<string, string> LoadConfig() =>
            File.Exists(ConfigFilePath)
                ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(ConfigFilePath)) ?? new()
                : new();

        /// <summary>
        /// Rewrites the whole file; callers load the current settings, change one key and save, so
        /// other keys survive.
        /// </summary>
        private void SaveConfig(Dictionary<string, string> cfg) =>
            File.WriteAllText(ConfigFilePath, JsonConvert.SerializeObject(cfg, Formatting.Indented));

        /// <summary>Callable from any thread: the line reaches the log panel through the dispatcher.</summary>
        private void LogMessage(string text, LogLevel level = LogLevel.Info)
        {
            // Example line: "[2024-01-05 09:30:00] [Warning] Logout error: ..." with the level's
            // enum name.
            var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{level}] {text}";
            // Post queues the add and returns at once, so callers on background tasks never block
            // on the UI.
            Dispatcher.UIThread.Post(() => lb_AppLog.Items.Add(line));
            lock (_fileLock)
            {
                // One file per calendar day, e.g. log_20240105.txt; the lock keeps lines from
                // parallel message tasks from interleaving.
                File.AppendAllText(Path.Combine(LogsFolder, $"log_{DateTime.Now:yyyyMMdd}.txt"), line + Environment.NewLine);
            }
        }

        /// <summary>Shows the text in a small modal dialog with an OK button; callable from any thread.</summary>
        private void ShowMessageBox(string text) =>
            Dispatcher.UIThread.Post(() =>
            {
                // Built inside the posted action because Avalonia controls must be created and
                // shown on the UI thread.
                var ok = new Button { Content = "OK", Width = 80, HorizontalAlignment = HorizontalAlignment.Center };
                var dialog = new Window
                {
                    Title = Title,
                    SizeToContent = SizeToContent.WidthAndHeight,
                    CanResize = false,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Content = new StackPanel
                    {
                        Margin = new Thickness(20),
                        Spacing = 15,
                        MaxWidth = 420,
                        Children = { new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap }, ok }
                    }
                };
                ok.Click += (_, _) => dialog.Close();
                // ShowDialog is not awaited, so the posted action ends at once and the caller
                // never waits for OK.
                dialog.ShowDialog(this);
            });

        private void bt_log_Click(object? sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute lets the operating system open the folder in its file browser
                // instead of trying to run it.
                Process.Start(new ProcessStartInfo(LogsFolder) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                LogMessage($"Could not open the log folder {LogsFolder}: {ex.Message}", LogLevel.Warning);
            }
        }

        private void bt_help_Click(object? sender, RoutedEventArgs e) =>
            ShowMessageBox(
                "1. Connect: enter your phone number with its country code (starting with '+') and press Submit Phone, " +
                "then enter the code Telegram sends you and, if asked, your 2FA password.\n" +
                "2. Channels: tick the channels, groups and private chats to copy; the boxes above the list choose which types it shows.\n" +
                "3. Press Start Copying. Each new message of a ticked chat is saved, with the message it replies to, " +
                "as one line of the file named after its chat in:\n" + messagesBasePath + "\n" +
                "Smart Signal Processing saves trade signals as JSON. Open Log Folder shows the application logs.");

        /// <summary>The page's address is the ProductsUrl setting.</summary>
        private void bt_more_Click(object? sender, RoutedEventArgs e)
        {
            try
            {
                // A missing ProductsUrl key makes the indexer throw KeyNotFoundException, which
                // lands in the catch below and is logged.
                Process.Start(new ProcessStartInfo(LoadConfig()["ProductsUrl"]) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                LogMessage($"Could not open the products page: {ex.Message}", LogLevel.Warning);
            }
        }

        // --- Telegram UI State Helpers ---
        private async Task SetTelegramConnectingState(string status) =>
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Every login input and Logout stay disabled while a connect or login step is in
                // flight, so no second step can start over it.
                tb_telegramStatus.Text = "Telegram: Connecting...";
                tb_telegramStatus.Foreground = Brushes.Orange;
                tb_telegramLoginStatus.Text = status;
                tb_telegramLoginStatus.Foreground = Brushes.Yellow;
                tb_telegramPhone.IsEnabled = false;
                bt_SubmitPhone.IsEnabled = false;
                tb_telegramCode.IsEnabled = false;
                bt_SubmitCode.IsEnabled = false;
                tb_telegramPassword.IsEnabled = false;
                bt_SubmitPassword.IsEnabled = false;
                bt_TelegramLogout.IsEnabled = false;
            });

        /// <summary>
        /// Called only once a login step reports the account logged in.
        /// </summary>
        private async Task SetTelegramConnectedState(User user)
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                tb_telegramStatus.Text = "Telegram: Connected";
                tb_telegramStatus.Foreground = Brushes.Green;
                tb_telegramLoginStatus.Text = "Logged in: " + (
                    user.username ?? user.phone);
                tb_telegramLoginStatus.Foreground = Brushes.LightGreen;

                bt_TelegramLogout.IsEnabled = true; // Enable relevant controls
                bt_RefreshChannels.IsEnabled = true;
                bt_ToggleReceiving.IsEnabled = true;

                tb_telegramPhone.IsEnabled = false; // Disable login inputs
                bt_SubmitPhone.IsEnabled = false;
                tb_telegramCode.IsEnabled = false;
                bt_SubmitCode.IsEnabled = false;
                tb_telegramPassword.IsEnabled = false;
                bt_SubmitPassword.IsEnabled = false;
                
                // Stay Logged In is saved here, at each successful login, so the next start acts
                // on the choice in force at that moment.
                var cfg = LoadConfig();
                cfg["StayLoggedIn"] = cb_StayLoggedIn.IsChecked.GetValueOrDefault().ToString();
                SaveConfig(cfg);
            });
        }

        /// <summary>
        /// Called after logout; phone and code inputs reopen, while the password input stays off
        /// until Telegram asks for it.
        /// </summary>
        private async Task SetTelegramDisconnectedState(string status)
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                tb_telegramStatus.Text = "Telegram: Disconnected";
                tb_telegramStatus.Foreground = Brushes.Red;
                tb_telegramLoginStatus.Text = status;
                tb_telegramLoginStatus.Foreground = Brushes.Yellow; // Reset status text
                
                tb_telegramPhone.IsEnabled = true;              
                bt_SubmitPhone.IsEnabled = true;
                tb_telegramCode.IsEnabled = true;
                bt_SubmitCode.IsEnabled = true;
                tb_telegramPassword.IsEnabled = false;
                bt_SubmitPassword.IsEnabled = false;
                bt_TelegramLogout.IsEnabled = false;
                
                bt_RefreshChannels.IsEnabled = false; // Disable relevant controls
                bt_ToggleReceiving.IsEnabled = false;
                
                // The checkbox list is emptied along with the in-memory selection.
                sp_ChannelsList.Children.Clear(); // Clear channels but keep login opts
            });
            _availableChats.Clear(); // Clear cached data
            // Only the in-memory list is cleared; the next tick change saves this emptied list
            // plus that tick over SelectedChannels.
            _selectedChatIds.Clear();
        }

        /// <summary>
        /// Inputs reopen so the user can retry; Logout is offered only if an account was logged in
        /// before the error.
        /// </summary>
        private async Task SetTelegramErrorState(string error)
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                tb_telegramStatus.Text = "Telegram: Error";
                tb_telegramStatus.Foreground = Brushes.Red;
                tb_telegramLoginStatus.Text = error;
                tb_telegramLoginStatus.Foreground = Brushes.OrangeRed;
                // Assume error allows retry input
                tb_telegramPhone.IsEnabled = true;
                bt_SubmitPhone.IsEnabled = true;
                tb_telegramCode.IsEnabled = true;
                bt_SubmitCode.IsEnabled = true;
                // _telegramUser survives a failed step after login, so Logout stays available
                // then.
                bt_TelegramLogout.IsEnabled = _telegramUser != null;
            });
        }

        // --- Telegram Login ---
        private string SessionFilePath(string phone) =>
            Path.Combine(_dataFolder, $"DTTGCopierSession_{new string(phone.Where(char.IsDigit).ToArray())}.session");

        /// <summary>
        /// The only check is the leading '+'; everything else is left for Telegram to accept or
        /// refuse.
        /// </summary>
        private async void bt_SubmitPhone_Click(object? s, RoutedEventArgs e)
        {
            var phone = tb_telegramPhone.Text?.Trim() ?? "";
            if (!phone.StartsWith("+"))
            {
                ShowMessageBox("Please enter a valid phone number starting with '+'");
                return;
            }
            await ConnectAsync(phone);
        }

        /// <summary>
        /// The API id and hash are the ApiId and ApiHash settings. The phone is kept in the
        /// settings, so a later start can resume its session.
        /// </summary>
        private async Task ConnectAsync(string phone)
        {
            // Phone is saved before connecting, so even a failed attempt makes this phone the one
            // resumed at the next start.
            _sessionFilePath = SessionFilePath(phone);
            var cfg = LoadConfig();
            cfg["Phone"] = phone;
            SaveConfig(cfg);
            await SetTelegramConnectingState($"Connecting {phone}...");
            // The old client is disposed first so its update handler and session file are released
            // before a new client opens the same file.
            _telegramClient?.Dispose();
            _telegramClient = null;
            try
            {
                // A missing or non-numeric ApiId leaves apiId at 0; the client is still built and
                // any rejection shows up at login.
                int.TryParse(cfg.GetValueOrDefault("ApiId"), out var apiId);
                _telegramClient = new Client(apiId, cfg.GetValueOrDefault("ApiHash") ?? "", _sessionFilePath);
                // Attached before login so updates flow as soon as the session is live;
                // Client_OnUpdate ignores them until copying starts.
                _telegramClient.OnUpdates += Client_OnUpdate;
            }
            catch (Exception ex)
            {
                LogMessage($"Telegram client error: {ex.Message}", LogLevel.Error);
                await SetTelegramErrorState(ex.Message);
                return;
            }
            await LoginAsync(phone);
        }

        /// <summary>
        /// Shared by the code and password buttons; the prompt differs only in the message shown
        /// for empty input.
        /// </summary>
        private async void SubmitLoginInput(TextBox input, string emptyMessage)
        {
            if (_telegramClient == null)
            {
                ShowMessageBox("Submit your phone number first.");
                return;
            }
            if (string.IsNullOrWhiteSpace(input.Text))
            {
                ShowMessageBox(emptyMessage);
                return;
            }
            await LoginAsync(input.Text);
        }

        /// <summary>One login step: the answer says which input Telegram wants next, null when logged in.</summary>
        private async Task LoginAsync(string loginInfo)
        {
            try
            {
                // Client.Login returns the name of the next value it needs, or null once logged
                // in; an answer other than the three below matches no case and changes nothing on
                // screen.
                switch (await _telegramClient.Login(loginInfo))
                {
                    case "verification_code":
                        await AskForLoginInput("Enter the code Telegram sent you.", tb_telegramCode, bt_SubmitCode);
                        break;
                    case "password":
                        await AskForLoginInput("Enter your 2FA password.", tb_telegramPassword, bt_SubmitPassword);
                        break;
                    case null:
                        // The client exposes the logged-in account only after Login returns null.
                        _telegramUser = _telegramClient.User;
                        LogMessage($"Logged in as {_telegramUser}.");
                        await SetTelegramConnectedState(_telegramUser);
                        // Chats are listed right after login so the saved selection shows up as
                        // ticked boxes.
                        await LoadAndDisplayChannels();
                        break;
                }
            }
            catch (Exception ex)
            {
                LogMessage($"Telegram login error: {ex.Message}", LogLevel.Error);
                await SetTelegramErrorState(ex.Message);
            }
        }

        /// <summary>
        /// Opens only the input Telegram asked for; the rest stay as SetTelegramConnectingState
        /// left them.
        /// </summary>
        private async Task AskForLoginInput(string prompt, TextBox input, Button submit) =>
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                tb_telegramLoginStatus.Text = prompt;
                input.IsEnabled = true;
                submit.IsEnabled = true;
            });

        private async void bt_TelegramLogout_Click(object? s, RoutedEventArgs e)
        {
            // Copying is stopped through the toggle handler so the selection UI and button text
            // return to their idle state.
            if (_isReceiving)
            {
                bt_ToggleReceiving_Click(s, e);
            }
            try
            {
                // A failed server logout is only logged; the local client, session and state are
                // cleared below in any case.
                await _telegramClient.Auth_LogOut();
            }
            catch (Exception ex)
            {
                LogMessage($"Logout error: {ex.Message}", LogLevel.Warning);
            }
            _telegramClient.Dispose();
            _telegramClient = null;
            _telegramUser = null;
            // Removing the session file means the next connect for this phone starts a fresh
            // login.
            SafelyDeleteSessionFile();
            await SetTelegramDisconnectedState("Logged out.");
            LogMessage("Logged out of Telegram.");
        }

        // --- Safe Session File Deletion ---

        private void SafelyDeleteSessionFile() =>
            SafelyDeleteSessionFile(_sessionFilePath); // Call overload with default path
        /// <summary>
        /// A null or empty path returns at once; delete errors are logged as warnings, never thrown
        /// to the caller.
        /// </summary>
        private void SafelyDeleteSessionFile(string filePathToDelete)
        {
            if (string.IsNullOrEmpty(filePathToDelete))
            {
                return;
            }
            try
            {
                if (File.Exists(filePathToDelete))
                {
                    File.Delete(filePathToDelete);
                    LogMessage($"Deleted session file: {Path.GetFileName(filePathToDelete)}", LogLevel.Debug);
                }
            }
            catch (Exception ex)
            {
                LogMessage(
                    $"Session Del Err ({Path.GetFileName(filePathToDelete)}): {ex.Message}",
                    LogLevel.Warning);
            }
        }
        /// <summary>
        /// Re-reads all dialogs from Telegram each time, not a cached list.
        /// </summary>
        private async void bt_RefreshChannels_Click(object? s, RoutedEventArgs e) =>
            await LoadAndDisplayChannels();
        #nullable enable
        /// <summary>
        /// _chatNames keys are the plain numeric IDs written while listing chats, so any "Channel__"
        /// or "Chat__" prefix is stripped first. Returns null for chats not listed under the
        /// current type filters.
        /// </summary>
        public string? GetChatNameById(string chatId)
        {
            // Strips a "Channel__" or "Chat__" prefix so it matches the plain numeric keys of
            // _chatNames.
            var normalizedId = NormalizeChatId(chatId);
            return _chatNames.TryGetValue(normalizedId, out var name) ? name : null;
        }

        // --- Load and Display Channels ---
        private async Task LoadAndDisplayChannels()
        {
            
            // Both must be set, which happens only after a login step returned null.
            if (_telegramClient == null || _telegramUser == null)
            {
                ShowMessageBox("Login first.");
                return;
            }
            LogMessage("Refreshing channel list...");

            // Update UI elements
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // The list shows a loading line and both action buttons stay off until the finally
                // block below.
                gif_bar.IsVisible = true;
                bt_RefreshChannels.IsEnabled = false;
                bt_ToggleReceiving.IsEnabled = false;
                sp_ChannelsList.Children.Clear();
                sp_ChannelsList.Children.Add(new TextBlock { Text = "Loading channels...", HorizontalAlignment = HorizontalAlignment.Center });
            });

            // Cleared before the fetch, so a failed fetch leaves no names and GetChatNameById
            // returns null for every id.
            _chatNames.Clear(); // Clear the main storage

            try
            {
                // Get all dialogs from Telegram
                var dialogs = await _telegramClient.Messages_GetAllDialogs();

                // Get UI filter settings
                bool showChannels = false, showGroups = false, showPrivate = false;
                // The filter checkboxes are read on the UI thread, since this method continues on
                // other threads after awaits.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    showChannels = cb_ChannelTypeChannels.IsChecked ?? false;
                    showGroups = cb_ChannelTypeGroups.IsChecked ?? false;
                    showPrivate = cb_ChannelTypePrivate.IsChecked ?? false;
                });

                // Prepare lists of items to display
                var chatsToShow = new List<ChatBase>();
                var usersToShow = new List<User>();

                // Filter chats (channels, supergroups, groups) based on UI checkboxes
                if (dialogs.chats != null)
                {
                    foreach (var chat in dialogs.chats.Values)
                    {
                        bool shouldShow = false;
                        // A broadcast channel has IsChannel set; a supergroup is also a Channel
                        // but without it, so it follows the Groups box, as basic groups (Chat) do.
                        if (chat is Channel channel)
                        {
                            // Telegram API treats both regular channels and supergroups as Channel objects
                            // Differentiate based on IsChannel flag
                            shouldShow = channel.IsChannel ? showChannels : showGroups;
                        }
                        else if (chat is Chat)
                        {
                            shouldShow = showGroups;
                        }

                        if (shouldShow)
                        {
                            chatsToShow.Add(chat);
                        }
                    }
                }

                // Filter users (private chats) based on UI checkboxes
                if (dialogs.users != null && showPrivate)
                {
                    foreach (var user in dialogs.users.Values)
                    {
                        // Exclude self and bots
                        if (user.id != _telegramUser.id && !user.IsBot)
                        {
                            usersToShow.Add(user);
                        }
                    }
                }

                // Sort the items alphabetically by title (or concatenated name)
                chatsToShow = chatsToShow.OrderBy(c => c.ToString()).ToList();
                usersToShow = usersToShow.OrderBy(u => (u.first_name + " " + u.last_name).Trim()).ToList();


                // Update UI on the main thread
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    sp_ChannelsList.Children.Clear();
                    if (!chatsToShow.Any() && !usersToShow.Any())
                    {
                        sp_ChannelsList.Children.Add(new TextBlock { Text = "No chats or users found for selected types.", HorizontalAlignment = HorizontalAlignment.Center });
                        return;
                    }

                    // Display filtered chats
                    foreach (var chat in chatsToShow)
                    {
                        // Diacritics are stripped from titles, e.g. "Café" shows and is stored as
                        // "Cafe".
                        string chatNameToDisplay = TransliterateToAscii(chat.Title);
                        _chatNames[chat.ID.ToString()] = chatNameToDisplay; // Normalize key

                        var cb = new CheckBox
                        {
                            Content = chatNameToDisplay,
                            Tag = chat.ID, // Store ID
                            IsChecked = _selectedChatIds.Contains(chat.ID),
                            Margin = new Thickness(5),
                            IsEnabled = !_isReceiving // Disable during receiving
                        };
                        cb.Checked += Channel_CheckBox_Changed;
                        cb.Unchecked += Channel_CheckBox_Changed;
                        sp_ChannelsList.Children.Add(cb);
                    }

                    // Display filtered users
                    foreach (var user in usersToShow)
                    {
                        // User names pass only through NormalizeChatId, which strips id prefixes,
                        // so they keep their diacritics.
                        string chatNameToDisplay = NormalizeChatId((user.first_name + " " + user.last_name).Trim());
                        _chatNames[user.id.ToString()] = chatNameToDisplay; // Normalize key

                        var cb = new CheckBox
                        {
                            Content = chatNameToDisplay,
                            Tag = user.id, // Store ID
                            IsChecked = _selectedChatIds.Contains(user.id),
                            Margin = new Thickness(5),
                            IsEnabled = !_isReceiving // Disable during receiving
                        };
                        cb.Checked += Channel_CheckBox_Changed;
                        cb.Unchecked += Channel_CheckBox_Changed;
                        sp_ChannelsList.Children.Add(cb);
                    }
                });
                // Counts before and after filtering, e.g. 40 chats and 12 users fetched, 15 and 12
                // displayed.
                LogMessage($"Found {dialogs.chats?.Count ?? 0} chats & {dialogs.users?.Count ?? 0} users. Displayed {chatsToShow.Count} chats, {usersToShow.Count} users.");
            }
            catch (Exception ex)
            {
                LogMessage($"Channel Load Err: {ex.Message}", LogLevel.Error);
                ShowMessageBox($"Channel Load Err: {ex.Message}");
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    sp_ChannelsList.Children.Clear();
                    sp_ChannelsList.Children.Add(new TextBlock { Text = "Error loading.", Foreground = Brushes.Red, HorizontalAlignment = HorizontalAlignment.Center });
                });
            }
            finally
            { // Update UI elements on completion/failure
                // Runs after success or failure, so the buttons are never left disabled.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    gif_bar.IsVisible = false;
                    bt_RefreshChannels.IsEnabled = true;
                    bt_ToggleReceiving.IsEnabled = true;
                });
            }
        }
        /// <summary>
        /// A filter change re-lists only when logged in; before that the boxes just hold their new
        /// state for the first listing.
        /// </summary>
        private async void ChannelType_Changed(object? s, RoutedEventArgs e)
        {
            if (_telegramUser != null)
            {
                await LoadAndDisplayChannels();
            }
        }
        /// <summary>
        /// The id comes from the checkbox Tag set during listing; ticking an id already in the list
        /// adds no duplicate.
        /// </summary>
        private void Channel_CheckBox_Changed(object? s, RoutedEventArgs e)
        {
            if (s is CheckBox cb)
            {
                if (cb.Tag is long id)
                {
                    if (cb.IsChecked ?? false)
                    {
                        if (!_selectedChatIds.Contains(id))
                        {
                            _selectedChatIds.Add(id);
                        }
                    }
                    else
                    {
                        _selectedChatIds.Remove(id);
                    }
                    // Each change is saved right away, so the selection survives a restart.
                    SaveSelectedChannelsConfig();
                }
            }
        }
        /// <summary>
        /// The settings are reloaded first so other keys are written back unchanged.
        /// </summary>
        private void SaveSelectedChannelsConfig()
        {
            var cfg = LoadConfig();
            try
            {
                // Store List<long>
                cfg["SelectedChannels"] = JsonConvert.SerializeObject(_selectedChatIds);
                SaveConfig(cfg);
            }
            catch (Exception ex)
            {
                LogMessage(
                    $"Channel Save Err: {ex.Message}",
                    LogLevel.Warning);
            }
        }
        /// <summary>
        /// Writes the display names of the selected chats to a text file and refreshes _chats and
        /// _users; called without awaiting when copying starts, and catches its own errors since
        /// nothing awaits it.
        /// </summary>
        private async void SaveSelectedChannelNamesToFile()
        {
            try
            {
                // Get phone number using UI thread access
                string phoneNumber = "";
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // The phone box is read on the UI thread, since this method runs on after
                    // awaits.
                    phoneNumber = tb_telegramPhone?.Text?.Trim() ?? "";
                });

                // Validate phone number
                if (string.IsNullOrWhiteSpace(phoneNumber) || !phoneNumber.StartsWith("+"))
                {
                    ShowMessageBox("Please enter a valid phone number starting with '+'");
                    return;
                }

                // Create phone-specific filename
                string cleanedPhoneNumber = new string(phoneNumber.Where(char.IsDigit).ToArray());
                string fileName = $"DTTGCopierSession_{cleanedPhoneNumber}.session";
                // Replaces characters that Windows forbids in file names with underscores; the
                // result becomes part of the .txt name below.
                fileName = Regex.Replace(fileName, @"[\\/*?:""<>|]", "_");

                string txtFilePath = Path.Combine(messagesBasePath, $"SelectedChannelNames_{fileName}.txt");

                // These two dictionaries are filled only here, so GetMessageByIdAsync can resolve
                // replies only after copying has been started once.
                _chats.Clear();
                _users.Clear();
                // A second fetch of all dialogs, independent of the type filters, so every
                // selected chat can be named.
                var dialogs = await _telegramClient.Messages_GetAllDialogs();
                foreach (var (id, chat) in dialogs.chats)
                {
                    _chats[id] = chat;
                }
                foreach (var (id, user) in dialogs.users)
                {
                    _users[id] = user;
                }
                
                // Get selected channels
                List<string> selectedIds = GetSelectedChatIds();
                // The ids come from longs, so this step drops nothing in practice; a blank id
                // would otherwise fail long.Parse below.
                selectedIds = selectedIds.Where(id => !string.IsNullOrWhiteSpace(id)).ToList(); // Filter invalid IDs before naming them

                if (selectedIds.Count == 0)
                {
                    LogMessage("No channels selected to save", LogLevel.Warning);
                    return;
                }

                // Transliterate and normalize names
                var cleanedNames = new List<string>();

                foreach (string? rawId in selectedIds)
                {
                    try
                    {
                        if (string.IsNullOrWhiteSpace(rawId)) continue;

                        // 1. Get base name; a chat hidden by the type filters is named from the dialogs fetched above
                        long id = long.Parse(rawId);
                        // Fallback order: name from the current listing, then the chat title, then
                        // the user's trimmed full name, then the raw id itself.
                        var rawChatName = GetChatNameById(rawId) ?? (_chats.TryGetValue(id, out var chat) ? chat.Title
                            : _users.TryGetValue(id, out var user) ? (user.first_name + " " + user.last_name).Trim() : rawId);

                        // 2. Normalize it (remove chat id prefixes)
                        string normalized = NormalizeChatId(rawChatName);

                        // Diacritics go first, e.g. "Café: News?" becomes "Cafe: News?".
                        normalized = TransliterateToAscii(normalized);



                        // 3. Sanitize special characters
                        var sanitized = Regex.Replace(normalized, @"[\\/*?:""<>|]", "_");

                        // 4. Final ASCII conversion

                        sanitized = NormalizeToAscii(sanitized);

                        // 5. Store only valid names

                        if (!string.IsNullOrEmpty(sanitized))
                        {
                            cleanedNames.Add(sanitized);
                        }
                    }
                    catch (Exception ex)
                    {
                        // One failing id is logged and skipped; the rest of the names are still
                        // written.
                        LogMessage($"Error processing channel {rawId}: {ex.Message}", LogLevel.Error);
                    }
                }
                
                

                // Safe write with UTF-8 encoding
                if (cleanedNames.Count > 0)
                {
                    Directory.CreateDirectory(messagesBasePath);
                    // Overwrites the file each time copying starts, one name per line, UTF-8
                    // without a byte order mark.
                    File.WriteAllLines(txtFilePath, cleanedNames, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
                    LogMessage($"Saved {cleanedNames.Count} channel names to {txtFilePath}");
                }
                else
                {
                    LogMessage("No valid channel names to save", LogLevel.Warning);
                }

            }
            catch (Exception ex)
            {
                LogMessage("Critical error saving channels: " + ex.Message, LogLevel.Error);
            }
           

            
        }
        /// <summary>
        /// The ids come from longs, so NormalizeChatId leaves them unchanged; the result matches
        /// the string keys of _chatNames.
        /// </summary>
        private List<string> GetSelectedChatIds()
        {
            return _selectedChatIds
                .Select(id => id.ToString())
                .Select(NormalizeChatId)
                .ToList();
        }
        /// <summary>
        /// FormD splits a letter from its combining marks, the marks (NonSpacingMark) are dropped
        /// and FormC recombines the rest, e.g. "Émile" gives "Emile". Letters with no
        /// decomposition, such as Cyrillic or "ß", pass through unchanged. Null or empty input is
        /// returned as is.
        /// </summary>
        public static string TransliterateToAscii(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            // Decompose and remove diacritic marks
            var normalizedString = text.Normalize(NormalizationForm.FormD);
            var stringBuilder = new StringBuilder();

            foreach (var c in normalizedString)
            {
                var unicodeCategory = CharUnicodeInfo.GetUnicodeCategory(c);
                if (unicodeCategory != UnicodeCategory.NonSpacingMark)
                    stringBuilder.Append(c);
            }

            // Return recomposed string
            return stringBuilder.ToString().Normalize(NormalizationForm.FormC);
        }

        /// <summary>
        /// Encoding.ASCII turns every non-ASCII character into '?'. Combining marks are not removed
        /// here, so "é" becomes "e?" on its own; after TransliterateToAscii only letters with no
        /// ASCII form are left to become '?'.
        /// </summary>
        public static string NormalizeToAscii(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            // First remove diacritics using Unicode normalization
            var normalizedText = text.Normalize(NormalizationForm.FormD);

            // Then remove any remaining non-ASCII characters
            return Encoding.ASCII.GetString(
                Encoding.ASCII.GetBytes(normalizedText));
        }

        /// <summary>
        /// Normalizes a chat ID by removing prefixes like "Channel__" or "Chat__".
        /// Returns the original ID if no prefix is found.
        /// </summary>
        public static string NormalizeChatId(string chatId)
        {
            // Substring(9) drops exactly "Channel__" and Substring(6) exactly "Chat__"; a null
            // argument throws on StartsWith.
            if (chatId.StartsWith("Channel__"))
            {
                return chatId.Substring(9);
            }
            else if (chatId.StartsWith("Chat__"))
            {
                return chatId.Substring(6);
            }
            
            return chatId;
        }
        #nullable disable

        /// <summary>
        /// Not awaited; the button and status change once the UI thread runs the queued action.
        /// </summary>
        private void UpdateReceivingButtonState()
        {
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (_isReceiving)
                {
                    bt_ToggleReceiving.Content = "Stop Copying";
                    bt_ToggleReceiving.Background = Brushes.DarkRed;
                    // While copying, the status line reports copying instead of the connection
                    // state.
                    tb_telegramStatus.Text = "Telegram: Copying "; // Use TG status
                    tb_telegramStatus.Foreground = Brushes.LimeGreen;
                }
                else
                {
                    bt_ToggleReceiving.Content = "Start Copying";
                    bt_ToggleReceiving.Background = Brushes.Green;
                    bool loggedIn = _telegramUser != null;
                    // After stopping, the status falls back to the connection state inferred from
                    // _telegramUser.
                    tb_telegramStatus.Text = loggedIn ? "Telegram: Connected" : "Telegram: Disconnected";
                    tb_telegramStatus.Foreground = loggedIn ? Brushes.Green : Brushes.Red;
                }
            });
        }
        /// <summary>
        /// While copying, the chat selection is fixed: refresh, the type filters and every child of
        /// the list, placeholder text blocks included, are turned off.
        /// </summary>
        private void DisableChannelSelectionUI(bool disable)
        {
            Dispatcher.UIThread.InvokeAsync(() =>
            { // Ensure on UI thread
                bt_RefreshChannels.IsEnabled = !disable;
                cb_ChannelTypeChannels.IsEnabled = !disable;
                cb_ChannelTypeGroups.IsEnabled = !disable;
                cb_ChannelTypePrivate.IsEnabled = !disable;
                foreach (var control in sp_ChannelsList.Children)
                {
                    if (control is Control c)
                    {
                        c.IsEnabled = !disable;
                    }
                }
            });
        }

        // --- OnMessage ---
        private async Task Client_OnUpdate(UpdatesBase updates)
        {
            // Hooked in ConnectAsync; updates that arrive while copying is off are dropped for
            // good, not replayed later.
            if (!_isReceiving)
            {
                return;
            }

            // A single batch can hold several updates, so several messages can start tasks from
            // one call.
            foreach (var update in updates.UpdateList)
            {
                MessageBase? messageBase = null;
                // Only set when the message is a reply; Client_OnUpdate fetches that message
                // before saving.
                int? replyToMsgId = null;
                long chatId = 0;
                switch (update)
                {
                    // New messages in private chats and basic groups arrive as UpdateNewMessage;
                    // channels and supergroups use UpdateNewChannelMessage.
                    case UpdateNewMessage unm:
                        messageBase = unm.message;
                        // Peer.ID is the chat's numeric id, the same kind of id the checkboxes
                        // store.
                        chatId = unm.message.Peer.ID;
                        if (unm.message.ReplyTo is MessageReplyHeader replyHeader)
                        {
                            replyToMsgId = replyHeader.reply_to_msg_id;
                        }
                        break;
                    case UpdateNewChannelMessage unmc:
                        messageBase = unmc.message;
                        chatId = unmc.message.Peer.ID;
                        if (unmc.message.ReplyTo is MessageReplyHeader replyHeaderChannel)
                        {
                            replyToMsgId = replyHeaderChannel.reply_to_msg_id;
                        }

                        break;
                }

                // Service messages and other MessageBase kinds are skipped; only Message carries
                // text to save.
                if (messageBase is Message msg)
                { 
                    // Not awaited, so the update handler returns at once; messages are then
                    // handled in parallel and may reach their files in a different order than they
                    // arrived.
                    Task.Run(async () =>
                    {
                        try
                        {
                            MessageBase? repliedMessageBase = null;
                            if (replyToMsgId != null)
                            {
                                // The fetch needs the chat in _chats or _users; otherwise it logs
                                // and returns null.
                                repliedMessageBase = await GetMessageByIdAsync(chatId, replyToMsgId.Value);
                            }
                            if (repliedMessageBase is Message repliedMsg)
                            {
                                // The batch's own Chats and Users supply the names used for the
                                // file and the poster.
                                await ProcessAndSaveMessage(msg, updates.Chats, updates.Users, repliedMsg);
                                return;
                            }

                            // If replied message couldn't be fetched, process without it
                            await ProcessAndSaveMessage(msg, updates.Chats, updates.Users, null);
                        }
                        catch (Exception ex)
                        {
                            // Errors are caught inside the task, since nothing observes its
                            // result.
                            LogMessage($"Error processing message: {ex.Message}");
                        }
                    });
                }
            }
        }
        /// <summary>
        /// Returns the message, or null when the chat is unknown, the fetch fails or nothing comes
        /// back; errors are logged, never thrown.
        /// </summary>
        private async Task<MessageBase?> GetMessageByIdAsync(long chatId, int messageId)
        {
            try
            {

                if (_chats.TryGetValue(chatId, out var chat))
                {
                    var inputMessages = new[] { new InputMessageID { id = messageId } };

                    // Channel message ids are numbered per channel, so the request names the
                    // channel with its access hash.
                    if (chat is Channel channel)
                    {
                        LogMessage($"Fetching from channel {channel.ID}");
                        var batch = await _telegramClient.Channels_GetMessages(
                            new InputChannel(channel.id, channel.access_hash),
                            inputMessages
                        );
                        return batch?.Messages?.FirstOrDefault();
                    }
                    else
                    {
                        LogMessage($"Fetching from group chat {chat.ID}");
                        // Messages outside channels are fetched by id alone, since their ids are
                        // not numbered per chat.
                        var batch = await _telegramClient.Messages_GetMessages(inputMessages);
                        return batch?.Messages?.FirstOrDefault();
                    }
                }
                else if (_users.TryGetValue(chatId, out var user))
                {
                    LogMessage($"Fetching private chat with user {user.ID}");
                    var inputMessages = new[] { new InputMessageID { id = messageId } };
                    var batch = await _telegramClient.Messages_GetMessages(inputMessages);
                    return batch?.Messages?.FirstOrDefault();
                }
                else
                {
                    // Lists every known id, which helps spot a chat that was missing from the last
                    // dialog fetch.
                    LogMessage($"Chat/User {chatId} not found. Known chats: {string.Join(",", _chats.Keys)} | Known users: {string.Join(",", _users.Keys)}");
                }


                return null;
            }
            catch (Exception ex)
            {
                LogMessage($"Error fetching {messageId} from {chatId}: {ex.Message}");
                return null;
            }
        }



        /// <summary>
        /// Builds the chat and poster details and hands the cleaned text to
        /// SaveProcessedMessageToFile; a null repliedMessage is saved as "NONE".
        /// </summary>
        private async Task ProcessAndSaveMessage(
    Message message,
    IReadOnlyDictionary<long, ChatBase> chats,
    IReadOnlyDictionary<long, User> users,
    Message repliedMessage)
        {
            var currentChatId = message.Peer.ID;
            // The selection check happens here, after any reply fetch started in Client_OnUpdate.
            if (!_selectedChatIds.Contains(currentChatId)) return;

            // Get Chat name
            string chatName = chats.TryGetValue(currentChatId, out var chat)
                ? chat.ToString()
                : $"Chat_{currentChatId}";

            // Get Poster details
            long posterId = 0;
            // Messages with no user sender keep id 0; channel posts are labelled "Channel",
            // anything else "N/A".
            string posterName = "N/A";
            if (message.From is PeerUser fromUser)
            {
                posterId = fromUser.user_id;
                if (users.TryGetValue(posterId, out var user))
                {
                    posterName = user.ToString();
                }
            }
            else if (message.Peer is PeerChannel)
            {
                posterName = "Channel";
            }
            // Messages without text, such as media-only posts, come back as "[media message]".
            var messageContent = ProcessMessageContent(message.message);
            var repliedMessageContent = repliedMessage != null
      ?ProcessMessageContent(repliedMessage.message)
      : "NONE";
            // The log line holds at most the first 2000 characters of the processed text.
            LogMessage($"'{chatName}': {messageContent?.Substring(0, Math.Min(messageContent?.Length ?? 0, 2000))}");
            await SaveProcessedMessageToFile(messageContent, repliedMessageContent, message, chatName, posterId, posterName);


        }

        /// <summary>
        /// Appends one JSON line to the chat's file in messagesBasePath, named the way
        /// SaveSelectedChannelNamesToFile makes chat names safe; UTF-8 without a BOM.
        /// </summary>
        private Task SaveProcessedMessageToFile(string content, string repliedContent, Message message, string chatName, long posterId, string posterName)
        {
            // Same chat name clean-up as SaveSelectedChannelNamesToFile, e.g. "Café: News?" gives
            // the file "Cafe_ News_.txt".
            var fileName = NormalizeToAscii(Regex.Replace(TransliterateToAscii(chatName), @"[\\/*?:""<>|]", "_")) + ".txt";
            // SerializeObject without Formatting.Indented writes the object on one line, so each
            // message is one line of its file.
            var line = JsonConvert.SerializeObject(new
            {
                MessageId = message.id,
                Date = message.date,
                ChatName = chatName,
                PosterId = posterId,
                PosterName = posterName,
                Content = content,
                RepliedContent = repliedContent
            });
            // Appends from parallel message tasks and log writes take turns under this lock.
            lock (_fileLock)
            {
                File.AppendAllText(Path.Combine(messagesBasePath, fileName), line + Environment.NewLine, new UTF8Encoding(false));
            }
            // All work above is synchronous; the Task return only lets callers await it.
            return Task.CompletedTask;
        }


        /// <summary>
        /// Empty or whitespace text gives "[media message]"; otherwise the text is cleaned and,
        /// with smart processing on, replaced by SignalProcessor's output.
        /// </summary>
        private string ProcessMessageContent(string rawMessage)
        {
            if (string.IsNullOrWhiteSpace(rawMessage))
            {
                return "[media message]";
            }

            var cleanedRaw = CleanText(rawMessage);
            // Assume UpdateSmartProcessingStateAsync was called before processing
            if (_isSmartProcessingEnabled)
            {
                try
                {
                    LogMessage($"Smart Processing Enabled (using cached state). Processing message...", LogLevel.Debug);
                    var processed = _signalProcessor.UpdateMessageInJson(cleanedRaw);
                    // An empty result from the processor falls back to the cleaned text, and so
                    // does an exception below.
                    return string.IsNullOrEmpty(processed) ? cleanedRaw : processed;
                }
                catch (Exception ex)
                {
                    LogMessage($"Content processing error during Smart Processing: {ex.Message}", LogLevel.Error);
                    return cleanedRaw; // Fallback
                }
            }
            else
            {
                LogMessage($"Smart Processing Disabled (using cached state). Returning raw message.", LogLevel.Debug);
                return cleanedRaw;
            }
        }

        /// <summary>
        /// FormKD also folds compatibility forms, e.g. the "ﬁ" ligature becomes "fi" and full-width
        /// letters become plain ones, before combining marks are dropped.
        /// </summary>
        private string CleanText(string input)
        {
            if (string.IsNullOrEmpty(input))
                return input;

            // Normalize and filter
            var filtered = input.Normalize(NormalizationForm.FormKD);
            var cleaned = new StringBuilder();

            foreach (var c in filtered)
            {
                var category = CharUnicodeInfo.GetUnicodeCategory(c);
                if (category != UnicodeCategory.NonSpacingMark)
                {
                    cleaned.Append(c);
                }
            }

            // Regex auxiliary cleanup
            return Regex.Replace(cleaned.ToString(),
                @"[\p{So}\p{Cn}\p{Cs}\p{Co}]+", // Extra layer for symbols
                string.Empty)
                .Trim();
        }
        /// <summary>
        /// Starting needs a logged-in account and at least one ticked chat; each press flips
        /// between copying and idle.
        /// </summary>
        private async void bt_ToggleReceiving_Click(object? s, RoutedEventArgs e)
        {
            if (_telegramUser == null)
            {
                ShowMessageBox("Login first.");
                return;
            }

            if (!_selectedChatIds.Any())
            {
                ShowMessageBox("Select channels.");
                return;
            }

            // Flipped before the awaits, so updates arriving during the setup below are already
            // processed.
            _isReceiving = !_isReceiving;
            if (_isReceiving)
            {
                // Update processing state just before starting
                await UpdateSmartProcessingStateAsync();

                LogMessage(
                    $"Started receiving ({_selectedChatIds.Count} chats). Smart Processing: {_isSmartProcessingEnabled}" // Log the state read
                );
                DisableChannelSelectionUI(true);
                // Not awaited; it refetches dialogs and fills _chats and _users in the background
                // while copying runs.
                SaveSelectedChannelNamesToFile();
            }
            else
            {
                LogMessage($"Stopped receiving.");
                DisableChannelSelectionUI(false);
            }
            UpdateReceivingButtonState();
        }

        /// <summary>
        /// Keeps the cached flag in step with the checkbox while copying runs.
        /// </summary>
        private async void SmartProcessing_StateChanged(object? sender, RoutedEventArgs e) =>
            await UpdateSmartProcessingStateAsync();

        private async Task UpdateSmartProcessingStateAsync()
        {
            try
            {
                // The value is read on the UI thread; a missing checkbox or an unset state counts
                // as enabled.
                _isSmartProcessingEnabled = await Dispatcher.UIThread.InvokeAsync(() => cb_SmartSignalProcessing?.IsChecked ?? true);
                LogMessage($"Smart Signal Processing state updated to: {_isSmartProcessingEnabled}", LogLevel.Debug);
            }
            catch (Exception ex)
            {
                // If UI read fails, keep the previous state
                LogMessage(
                    $"Error updating Smart Processing state: {ex.Message}. Using default/previous state: {_isSmartProcessingEnabled}.",
                    LogLevel.Warning
                );
            }
        }
    }
}
