/*
 * Builds the main window's whole visual tree in code. InitializeComponent pins the window at 800
 * by 500, installs type-wide styles, then stacks a main area above a 25-unit status bar. The main
 * area has a fixed-width menu column and a second column where three panels sit in the same cell,
 * all hidden at start. Each named control is stored in a field and registered in one NameScope,
 * which is attached to the window and completed only after every builder has run. Handlers for
 * Click, Checked and Unchecked are wired here, but nothing in these builders makes a panel
 * visible.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Styling;
using AvaloniaGif;

namespace BraleTro
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Each field below is assigned once, by a builder, through Register, so the field and the
        /// name scope entry of the same name point at the same control.
        /// </summary>
        private TextBlock tb_telegramStatus;
        private Button bt_log;
        private Button bt_more;
        private Button bt_help;
        private Button bt_panelTelegramConnection;
        private Button bt_panelTelegramChannels;
        private Button bt_panelLog;
        private GifImage gif_bar;
        private Border borderTelegramConnection;
        private TextBox tb_telegramPhone;
        private Button bt_SubmitPhone;
        private TextBox tb_telegramCode;
        private Button bt_SubmitCode;
        private TextBox tb_telegramPassword;
        private Button bt_SubmitPassword;
        private CheckBox cb_StayLoggedIn;
        private Button bt_TelegramLogout;
        private TextBlock tb_telegramLoginStatus;
        private Border borderTelegramChannels;
        private CheckBox cb_ChannelTypeChannels;
        private CheckBox cb_ChannelTypeGroups;
        private CheckBox cb_ChannelTypePrivate;
        private StackPanel sp_ChannelsList;
        private TextBlock tb_ChannelsPlaceholder;
        private Button bt_RefreshChannels;
        private Button bt_ToggleReceiving;
        private CheckBox cb_SmartSignalProcessing;
        private Border borderLog;
        private ScrollViewer sv_AppLog;
        private ListBox lb_AppLog;

        /// <summary>
        /// Every builder receives the one name scope created here. The scope is attached to the
        /// window and completed only after both top-level builders return, so every Register call
        /// happens before Complete.
        /// </summary>
        private void InitializeComponent()
        {
            var nameScope = new NameScope();

            RequestedThemeVariant = ThemeVariant.Dark;
            Title = "BrivaVan Telegram Receiver v2.55";
            Background = Brush(4279441698u);
            BorderThickness = new Thickness(0);
            Width = 800;
            Height = 500;
            MinWidth = 800;
            MinHeight = 500;
            MaxWidth = 800;
            MaxHeight = 500;
            using (var icon = AssetLoader.Open(new Uri("avares://BraleTro/Assets/BrivaVan_Logo.ico")))
                Icon = new WindowIcon(icon);

            AddStyles();

            var rootGrid = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };
            Content = rootGrid;

            rootGrid.Children.Add(CreateStatusBar(nameScope));
            rootGrid.Children.Add(CreateMainArea(nameScope));

            NameScope.SetNameScope(this, nameScope);
            nameScope.Complete();
        }

        /// <summary>
        /// Styles go into the window's own Styles collection, so they reach every matching
        /// descendant. A value set directly on a control in the builders outranks these setters.
        /// For example, the 35-unit Height on the logout button beats the Button style's 45, and
        /// each checkbox's own Margin beats the CheckBox style's margin.
        /// </summary>
        private void AddStyles()
        {
            // One FontFamily instance is shared by every style below.
            var inter = new FontFamily("Inter");

            // This is the default for all text. A TextBlock with its own FontSize or Foreground,
            // such as the 14-point white login header, keeps its local value.
            Styles.Add(CreateStyle(x => x.OfType<TextBlock>(),
                new Setter(TextBlock.ForegroundProperty, Brush(4290164922u)),
                new Setter(TextBlock.FontSizeProperty, 10d),
                new Setter(TextBlock.FontFamilyProperty, inter)));

            // The 30-unit Height matches the Height that CreateLoginRow gives each submit button,
            // so the field and its button line up in a login row. The right margin of 15, plus the
            // button's left margin of 10, separates them.
            Styles.Add(CreateStyle(x => x.OfType<TextBox>(),
                new Setter(TemplatedControl.BackgroundProperty, Brush(4280693312u)),
                new Setter(TemplatedControl.BorderBrushProperty, Brush(4281352016u)),
                new Setter(TemplatedControl.FontSizeProperty, 10d),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(7)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 0, 10, 0)),
                new Setter(Layoutable.HeightProperty, 30d),
                new Setter(TemplatedControl.ForegroundProperty, Brush(4290164922u)),
                new Setter(TextBox.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 7, 15, 7)),
                new Setter(TemplatedControl.FontFamilyProperty, inter)));

            Styles.Add(CreateStyle(x => x.OfType<ComboBox>(),
                new Setter(TemplatedControl.BackgroundProperty, Brush(4280693312u)),
                new Setter(TemplatedControl.BorderBrushProperty, Brush(4281352016u)),
                new Setter(TemplatedControl.FontSizeProperty, 10d),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(7)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 0, 10, 0)),
                new Setter(Layoutable.HeightProperty, 30d),
                new Setter(TemplatedControl.ForegroundProperty, Brush(4290164922u)),
                new Setter(ComboBox.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 7, 15, 7)),
                new Setter(TemplatedControl.FontFamilyProperty, inter)));

            Styles.Add(CreateStyle(x => x.OfType<NumericUpDown>(),
                new Setter(TemplatedControl.BackgroundProperty, Brush(4280693312u)),
                new Setter(TemplatedControl.BorderBrushProperty, Brush(4281352016u)),
                new Setter(TemplatedControl.FontSizeProperty, 10d),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(7)),
                new Setter(TemplatedControl.FontFamilyProperty, inter)));

            // Replacing the template with BuildButtonTemplate makes every button a single
            // ContentPresenter. The three presenter styles that follow depend on that. Buttons
            // that set no Height, such as the menu buttons from CreatePanelButton, come out 45
            // tall.
            Styles.Add(CreateStyle(x => x.OfType<Button>(),
                new Setter(TemplatedControl.BackgroundProperty, Brush(4282348207u)),
                new Setter(TemplatedControl.ForegroundProperty, Brushes.White),
                new Setter(TemplatedControl.BorderBrushProperty, Brush(4281352016u)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(0)),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(Layoutable.MarginProperty, new Thickness(0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 5, 10, 5)),
                new Setter(TemplatedControl.FontSizeProperty, 10d),
                new Setter(Layoutable.HeightProperty, 45d),
                new Setter(TemplatedControl.FontFamilyProperty, inter),
                new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<Button>(BuildButtonTemplate))));

            // The selector reaches into the template by type and name, so it only matches while
            // the template keeps a ContentPresenter named PART_ContentPresenter. The Foreground
            // setter on the presenter is inherited by text inside the button's content.
            Styles.Add(CreateStyle(x => x.OfType<Button>().Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"),
                new Setter(ContentPresenter.BackgroundProperty, Brush(4279315790u)),
                new Setter(TextBlock.ForegroundProperty, Brushes.WhiteSmoke)));

            // While a button is disabled, its presenter is drawn at 70% opacity on the default
            // button background. The password submit button starts out this way.
            Styles.Add(CreateStyle(x => x.OfType<Button>().Class(":disabled").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"),
                new Setter(Visual.OpacityProperty, 0.7),
                new Setter(ContentPresenter.BackgroundProperty, Brush(4282348207u)),
                new Setter(TextBlock.ForegroundProperty, Brushes.WhiteSmoke)));

            // This style is added after the plain pointer-over style, so on a hover over a button
            // carrying the custom-hover class, this later background wins. Only the status bar
            // buttons made by CreateStatusBarButton get that class.
            Styles.Add(CreateStyle(x => x.OfType<Button>().Class("custom-hover").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"),
                new Setter(ContentPresenter.BackgroundProperty, Brush(4281680983u)),
                new Setter(TextBlock.ForegroundProperty, Brushes.WhiteSmoke)));

            Styles.Add(CreateStyle(x => x.OfType<RadioButton>(),
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.ForegroundProperty, Brush(4290164922u)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(4, 0, 0, 0)),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left),
                new Setter(TemplatedControl.FontSizeProperty, 10d),
                new Setter(TemplatedControl.FontFamilyProperty, inter)));

            Styles.Add(CreateStyle(x => x.OfType<CheckBox>(),
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.ForegroundProperty, Brush(4290164922u)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(7, 5, 0, 4)),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left),
                new Setter(Layoutable.MarginProperty, new Thickness(20, 12, 0, 0)),
                new Setter(TemplatedControl.FontSizeProperty, 10d),
                new Setter(TemplatedControl.FontFamilyProperty, inter)));

            // The selector matches the Name that Register assigns, so renaming that registered
            // name silently drops this style. Child limits it to checkboxes placed directly in the
            // list, not the placeholder TextBlock. Because it is added after the general CheckBox
            // style, its margin of 5 replaces that style's margin.
            Styles.Add(CreateStyle(x => x.OfType<StackPanel>().Name("sp_ChannelsList").Child().OfType<CheckBox>(),
                new Setter(Layoutable.MarginProperty, new Thickness(5)),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left)));

            Styles.Add(CreateStyle(x => x.OfType<ListBoxItem>(),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(5, 2, 5, 2)),
                new Setter(Layoutable.MarginProperty, new Thickness(0))));

            // Centres any text inside a list item vertically, such as the entries shown in the log
            // list.
            Styles.Add(CreateStyle(x => x.OfType<ListBoxItem>().Descendant().OfType<TextBlock>(),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)));
        }

        /// <summary>
        /// The Canvas places children at absolute offsets and has a fixed Height of 25, which is
        /// what the root grid's Auto row sizes to.
        /// </summary>
        private Border CreateStatusBar(INameScope nameScope)
        {
            var canvas = new Canvas { Height = 25 };

            // The status text starts red and reads disconnected.
            tb_telegramStatus = Register(nameScope, "tb_telegramStatus", new TextBlock
            {
                Text = "Telegram Status: Disconnected",
                Foreground = Brushes.Red,
                FontSize = 9
            });
            // Offsets of 30 from the left and 8 from the top place the 9-point text inside the
            // 25-unit bar, at roughly the same vertical position as the 25-unit buttons.
            Canvas.SetLeft(tb_telegramStatus, 30);
            Canvas.SetTop(tb_telegramStatus, 8);
            canvas.Children.Add(tb_telegramStatus);

            // The status buttons sit at x = 250, 480 and 730 in an 800-wide window. Help, at 730,
            // has about 70 units before the window edge.
            bt_log = Register(nameScope, "bt_log", CreateStatusBarButton("Open Log Folder", 250, bt_log_Click));
            canvas.Children.Add(bt_log);

            bt_more = Register(nameScope, "bt_more", CreateStatusBarButton("More Products from BrivaVan", 480, bt_more_Click));
            canvas.Children.Add(bt_more);

            bt_help = Register(nameScope, "bt_help", CreateStatusBarButton("Help", 730, bt_help_Click));
            canvas.Children.Add(bt_help);

            var statusBorder = new Border
            {
                Background = Brush(4279968557u),
                BorderBrush = Brush(4279441698u),
                BorderThickness = new Thickness(0),
                Child = canvas
            };
            // Row 1 is the Auto row, so the bar sits below the main area.
            Grid.SetRow(statusBorder, 1);
            return statusBorder;
        }

        /// <summary>
        /// The side panel takes the Auto column. The connection, channels and log panels all go
        /// into column 1 and overlap in that one cell. Only their IsVisible values decide which one
        /// is seen. If more than one were visible, the later-added panel would draw on top.
        /// </summary>
        private Border CreateMainArea(INameScope nameScope)
        {
            var mainGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };

            mainGrid.Children.Add(CreateSidePanel(nameScope));
            mainGrid.Children.Add(CreateConnectionPanel(nameScope));
            mainGrid.Children.Add(CreateChannelsPanel(nameScope));
            mainGrid.Children.Add(CreateLogPanel(nameScope));

            var mainBorder = new Border
            {
                Background = Brush(4279441698u),
                BorderBrush = Brush(4279441698u),
                BorderThickness = new Thickness(0),
                Child = mainGrid
            };
            Grid.SetRow(mainBorder, 0);
            return mainBorder;
        }

        /// <summary>
        /// The border's fixed Width of 140 is what the main grid's Auto column sizes to. The logo
        /// is read from the assets at build time through LoadBitmap, so a failure to open it
        /// escapes from window construction.
        /// </summary>
        private Border CreateSidePanel(INameScope nameScope)
        {
            var menu = new StackPanel { Orientation = Orientation.Vertical, Spacing = 0 };

            menu.Children.Add(new Image
            {
                Source = LoadBitmap("avares://BraleTro/Assets/TLReceiverLogo.png"),
                Width = 120,
                Height = 40,
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0)
            });

            // No click handlers are attached to the three menu buttons in these builders.
            bt_panelTelegramConnection = Register(nameScope, "bt_panelTelegramConnection",
                CreatePanelButton("avares://BraleTro/Assets/connection.png", "Connect"));
            menu.Children.Add(bt_panelTelegramConnection);

            bt_panelTelegramChannels = Register(nameScope, "bt_panelTelegramChannels",
                CreatePanelButton("avares://BraleTro/Assets/General.png", "Channels"));
            menu.Children.Add(bt_panelTelegramChannels);

            bt_panelLog = Register(nameScope, "bt_panelLog",
                CreatePanelButton("avares://BraleTro/Assets/Logs.png", "Log"));
            menu.Children.Add(bt_panelLog);

            // The animated bar starts hidden even though AutoStart is set. Its top margin of 40
            // separates it from the menu buttons above.
            gif_bar = Register(nameScope, "gif_bar", new GifImage
            {
                AutoStart = true,
                Width = 80,
                Height = 40,
                StretchDirection = StretchDirection.Both,
                Stretch = Stretch.Fill,
                Margin = new Thickness(0, 40, 0, 0),
                IsVisible = false,
                SourceUri = new Uri("avares://BraleTro/Assets/Loading_bar.gif", UriKind.RelativeOrAbsolute)
            });
            // The bar is added last, so it sits below the three menu buttons in the vertical
            // stack.
            menu.Children.Add(gif_bar);

            var sideBorder = new Border
            {
                Background = Brush(4279968557u),
                Width = 140,
                Child = menu
            };
            Grid.SetColumn(sideBorder, 0);
            return sideBorder;
        }

        /// <summary>
        /// The seven Auto rows hold, in order: header, phone, code, password, the stay-logged-in
        /// checkbox, logout, and the status line. The grid is centred in the panel, so its width
        /// comes from the 120 + 220 + Auto columns of the login rows.
        /// </summary>
        private Border CreateConnectionPanel(INameScope nameScope)
        {
            var loginGrid = new Grid
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,Auto,Auto")
            };

            var header = new TextBlock
            {
                Text = "Telegram Login",
                FontSize = 14,
                FontWeight = FontWeight.Bold,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 25)
            };
            Grid.SetRow(header, 0);
            loginGrid.Children.Add(header);

            tb_telegramPhone = Register(nameScope, "tb_telegramPhone", new TextBox());
            bt_SubmitPhone = Register(nameScope, "bt_SubmitPhone", new Button { Content = "Submit Phone" });
            // CreateLoginRow sets the row index on the row grid it returns. The number passed must
            // match the row plan above.
            loginGrid.Children.Add(CreateLoginRow(1, "Phone Number (+)", tb_telegramPhone, bt_SubmitPhone));

            tb_telegramCode = Register(nameScope, "tb_telegramCode", new TextBox());
            bt_SubmitCode = Register(nameScope, "bt_SubmitCode", new Button { Content = "Submit Code" });
            loginGrid.Children.Add(CreateLoginRow(2, "Received Code", tb_telegramCode, bt_SubmitCode));

            // The password field masks its input and starts disabled, along with its submit
            // button.
            tb_telegramPassword = Register(nameScope, "tb_telegramPassword", new TextBox
            {
                PasswordChar = '*',
                IsEnabled = false
            });
            bt_SubmitPassword = Register(nameScope, "bt_SubmitPassword", new Button
            {
                Content = "Submit Password",
                IsEnabled = false
            });
            loginGrid.Children.Add(CreateLoginRow(3, "2FA Password", tb_telegramPassword, bt_SubmitPassword));

            // The local Margin replaces the CheckBox style's margin of (20, 12, 0, 0), which would
            // otherwise push the centred box off-centre.
            cb_StayLoggedIn = Register(nameScope, "cb_StayLoggedIn", new CheckBox
            {
                Margin = new Thickness(0, 5, 0, 10),
                HorizontalAlignment = HorizontalAlignment.Center,
                Content = "Stay Logged In",
                IsChecked = true
            });
            Grid.SetRow(cb_StayLoggedIn, 4);
            loginGrid.Children.Add(cb_StayLoggedIn);

            var logoutPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Spacing = 16,
                Margin = new Thickness(0, 10, 0, 10)
            };
            Grid.SetRow(logoutPanel, 5);
            // The DarkRed Background reaches the presenter through the template binding. The hover
            // and disabled presenter styles still replace it while those states apply.
            bt_TelegramLogout = Register(nameScope, "bt_TelegramLogout", new Button
            {
                Content = "Logout",
                Width = 140,
                Height = 35,
                Background = Brushes.DarkRed,
                CornerRadius = new CornerRadius(7)
            });
            logoutPanel.Children.Add(bt_TelegramLogout);
            loginGrid.Children.Add(logoutPanel);

            // The status text starts empty, so row 6 collapses to its top margin until text is
            // assigned.
            tb_telegramLoginStatus = Register(nameScope, "tb_telegramLoginStatus", new TextBlock
            {
                Text = "",
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 15, 0, 0),
                Foreground = Brushes.Yellow
            });
            Grid.SetRow(tb_telegramLoginStatus, 6);
            loginGrid.Children.Add(tb_telegramLoginStatus);

            // A Height of 475 fills the main area exactly: 500 minus the 25-unit status bar. The
            // same value is used for the other two panels.
            borderTelegramConnection = Register(nameScope, "borderTelegramConnection", new Border
            {
                IsVisible = false,
                Height = 475,
                Child = loginGrid
            });
            Grid.SetColumn(borderTelegramConnection, 1);
            return borderTelegramConnection;
        }

        /// <summary>
        /// Row 0 holds the three channel-type checkboxes, one per column. The star row holds the
        /// scrolling list. The last Auto row holds the action controls.
        /// </summary>
        private Border CreateChannelsPanel(INameScope nameScope)
        {
            var channelsGrid = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*,Auto"),
                ColumnDefinitions = new ColumnDefinitions("*,*,*")
            };

            // Each of the three type checkboxes starts checked and reports both directions of
            // change to ChannelType_Changed.
            cb_ChannelTypeChannels = Register(nameScope, "cb_ChannelTypeChannels", CreateChannelTypeCheckBox("Channels", 0));
            channelsGrid.Children.Add(cb_ChannelTypeChannels);

            cb_ChannelTypeGroups = Register(nameScope, "cb_ChannelTypeGroups", CreateChannelTypeCheckBox("Groups", 1));
            channelsGrid.Children.Add(cb_ChannelTypeGroups);

            cb_ChannelTypePrivate = Register(nameScope, "cb_ChannelTypePrivate", CreateChannelTypeCheckBox("Private Chats", 2));
            channelsGrid.Children.Add(cb_ChannelTypePrivate);

            // The placeholder is the list's first child and is visible at start.
            tb_ChannelsPlaceholder = Register(nameScope, "tb_ChannelsPlaceholder", new TextBlock
            {
                Text = "Login to Telegram to see channels...",
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10),
                IsVisible = true
            });

            sp_ChannelsList = Register(nameScope, "sp_ChannelsList", new StackPanel { Orientation = Orientation.Vertical });
            sp_ChannelsList.Children.Add(tb_ChannelsPlaceholder);

            // The scroller sits in the star row and spans all three columns, so it takes the
            // panel's height left over after rows 0 and 2. If the list is taller than that space,
            // a vertical scrollbar appears.
            var channelsScroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Margin = new Thickness(5),
                BorderBrush = Brush(4281352016u),
                BorderThickness = new Thickness(1),
                Background = Brush(4279968557u),
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(5),
                Content = sp_ChannelsList
            };
            Grid.SetRow(channelsScroll, 1);
            Grid.SetColumnSpan(channelsScroll, 3);
            channelsGrid.Children.Add(channelsScroll);

            bt_RefreshChannels = Register(nameScope, "bt_RefreshChannels", new Button
            {
                Content = "Refresh List",
                Height = 35,
                Width = 95,
                CornerRadius = new CornerRadius(7),
                Margin = new Thickness(-200, 10, 5, 15)
            });
            Grid.SetRow(bt_RefreshChannels, 2);
            Grid.SetColumn(bt_RefreshChannels, 1);
            channelsGrid.Children.Add(bt_RefreshChannels);

            // Green is the local Background for this button. It reaches the presenter through the
            // template binding, except while the hover or disabled styles apply.
            bt_ToggleReceiving = Register(nameScope, "bt_ToggleReceiving", new Button
            {
                Content = "Start Copying",
                Height = 35,
                Width = 95,
                Background = Brushes.Green,
                CornerRadius = new CornerRadius(7),
                Margin = new Thickness(-175, 10, 5, 15)
            });
            Grid.SetRow(bt_ToggleReceiving, 2);
            Grid.SetColumn(bt_ToggleReceiving, 2);
            Grid.SetColumnSpan(bt_ToggleReceiving, 2);
            channelsGrid.Children.Add(bt_ToggleReceiving);

            cb_SmartSignalProcessing = Register(nameScope, "cb_SmartSignalProcessing", new CheckBox
            {
                Content = "Smart Signal Processing",
                IsChecked = true,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(50, 0, 5, 0)
            });
            Grid.SetRow(cb_SmartSignalProcessing, 2);
            Grid.SetColumn(cb_SmartSignalProcessing, 3);
            // The handlers are attached after the initializer has set IsChecked to true, so that
            // initial value does not raise Checked. Both directions go to one handler.
            cb_SmartSignalProcessing.Checked += SmartProcessing_StateChanged;
            cb_SmartSignalProcessing.Unchecked += SmartProcessing_StateChanged;
            channelsGrid.Children.Add(cb_SmartSignalProcessing);

            borderTelegramChannels = Register(nameScope, "borderTelegramChannels", new Border
            {
                IsVisible = false,
                Height = 475,
                Child = channelsGrid
            });
            Grid.SetColumn(borderTelegramChannels, 1);
            return borderTelegramChannels;
        }

        /// <summary>
        /// The 420-unit scroller, the bold header and the 5-unit spacing are stacked inside the
        /// 475-unit panel height.
        /// </summary>
        private Border CreateLogPanel(INameScope nameScope)
        {
            var logPanel = new StackPanel { Spacing = 5 };

            logPanel.Children.Add(new TextBlock
            {
                Text = "Application Log",
                Foreground = Brush(4290164922u),
                HorizontalAlignment = HorizontalAlignment.Center,
                FontSize = 12,
                FontWeight = FontWeight.Bold,
                Margin = new Thickness(0, 0, 0, 5)
            });

            lb_AppLog = Register(nameScope, "lb_AppLog", new ListBox
            {
                Foreground = Brush(4290164922u),
                BorderBrush = Brush(4281352016u),
                Background = Brush(4279968557u),
                CornerRadius = new CornerRadius(7),
                FontSize = 10,
                FontFamily = new FontFamily("Inter")
            });

            // The log ListBox is wrapped in its own ScrollViewer of fixed height 420, and that
            // viewer is registered under a name too.
            sv_AppLog = Register(nameScope, "sv_AppLog", new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Height = 420,
                Content = lb_AppLog
            });
            logPanel.Children.Add(sv_AppLog);

            borderLog = Register(nameScope, "borderLog", new Border
            {
                IsVisible = false,
                Height = 475,
                Child = logPanel
            });
            Grid.SetColumn(borderLog, 1);
            return borderLog;
        }

        /// <summary>
        /// Height 25 equals the status bar canvas height, and the transparent background lets the
        /// bar's colour show through. The left value is an absolute Canvas offset, so callers must
        /// keep the buttons from overlapping within the 800-unit width.
        /// </summary>
        private static Button CreateStatusBarButton(string content, double left, EventHandler<RoutedEventArgs> click)
        {
            var button = new Button
            {
                Content = content,
                FontSize = 10,
                BorderThickness = new Thickness(0),
                Height = 25,
                Background = Brushes.Transparent
            };
            Canvas.SetLeft(button, left);
            Canvas.SetTop(button, 0);
            button.Click += click;
            // This class is what makes the later custom-hover style apply to these buttons rather
            // than the plain hover style.
            button.Classes.Add("custom-hover");
            return button;
        }

        /// <summary>
        /// The button is built as a 15-by-15 icon followed by 12-point text in a horizontal stack.
        /// It stretches across the 140-unit menu and keeps its content on the left. No Height is
        /// set, so the Button style's 45 applies.
        /// </summary>
        private static Button CreatePanelButton(string iconUri, string text)
        {
            var content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(10, 0, 10, 0)
            };
            content.Children.Add(new Image
            {
                Source = LoadBitmap(iconUri),
                Width = 15,
                Height = 15,
                Margin = new Thickness(0, 0, 10, 0)
            });
            content.Children.Add(new TextBlock
            {
                Text = text,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = Brushes.WhiteSmoke,
                FontSize = 12
            });

            return new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                BorderThickness = new Thickness(0),
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Content = content
            };
        }

        /// <summary>
        /// The method changes the controls it is given in place: their column, corner radius and,
        /// for the button, size and margin. The caller's fields therefore still reference the
        /// placed controls. Each control can have only one parent, so an input or button must go
        /// through this once.
        /// </summary>
        private static Grid CreateLoginRow(int row, string label, TextBox input, Button submit)
        {
            var rowGrid = new Grid
            {
                Margin = new Thickness(0, 0, 0, 10),
                ColumnDefinitions = new ColumnDefinitions("120,220,Auto")
            };
            Grid.SetRow(rowGrid, row);

            var labelBlock = new TextBlock
            {
                Text = label,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(labelBlock, 0);
            rowGrid.Children.Add(labelBlock);

            Grid.SetColumn(input, 1);
            input.CornerRadius = new CornerRadius(7);
            rowGrid.Children.Add(input);

            Grid.SetColumn(submit, 2);
            submit.Width = 110;
            submit.Height = 30;
            submit.CornerRadius = new CornerRadius(7);
            submit.Margin = new Thickness(10, 0, 0, 0);
            rowGrid.Children.Add(submit);

            return rowGrid;
        }

        /// <summary>
        /// This builder is not static, because it subscribes the instance handler
        /// ChannelType_Changed. IsChecked is set before the subscription, so building the box does
        /// not raise Checked.
        /// </summary>
        private CheckBox CreateChannelTypeCheckBox(string content, int column)
        {
            var checkBox = new CheckBox
            {
                Content = content,
                IsChecked = true,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(5)
            };
            Grid.SetRow(checkBox, 0);
            Grid.SetColumn(checkBox, column);
            checkBox.Checked += ChannelType_Changed;
            checkBox.Unchecked += ChannelType_Changed;
            return checkBox;
        }

        /// <summary>
        /// The setters are added in the order given to one new Style, whose selector is built by
        /// the lambda from an empty starting selector.
        /// </summary>
        private static Style CreateStyle(Func<Selector?, Selector> selector, params SetterBase[] setters)
        {
            var style = new Style(selector);
            foreach (var setter in setters)
            {
                style.Setters.Add(setter);
            }
            return style;
        }

        /// <summary>
        /// The Button template: one ContentPresenter named PART_ContentPresenter, which the hover
        /// and disabled styles select, showing the button's content, brushes, corners and padding.
        /// </summary>
        private static Control BuildButtonTemplate(Button button, INameScope nameScope) =>
            new ContentPresenter
            {
                Name = "PART_ContentPresenter",
                [~ContentPresenter.ContentProperty] = new TemplateBinding(ContentControl.ContentProperty),
                [~ContentPresenter.ContentTemplateProperty] = new TemplateBinding(ContentControl.ContentTemplateProperty),
                [~ContentPresenter.BackgroundProperty] = new TemplateBinding(TemplatedControl.BackgroundProperty),
                [~ContentPresenter.BorderBrushProperty] = new TemplateBinding(TemplatedControl.BorderBrushProperty),
                [~ContentPresenter.BorderThicknessProperty] = new TemplateBinding(TemplatedControl.BorderThicknessProperty),
                [~ContentPresenter.CornerRadiusProperty] = new TemplateBinding(TemplatedControl.CornerRadiusProperty),
                [~ContentPresenter.PaddingProperty] = new TemplateBinding(TemplatedControl.PaddingProperty),
                [~ContentPresenter.HorizontalContentAlignmentProperty] = new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty),
                [~ContentPresenter.VerticalContentAlignmentProperty] = new TemplateBinding(ContentControl.VerticalContentAlignmentProperty)
            }.RegisterInNameScope(nameScope);

        /// <summary>
        /// The same string becomes both the control's Name, which style selectors like the
        /// channel-list one match, and its key in the scope. A scope holds one control per name, so
        /// each name passed in here is different.
        /// </summary>
        private static T Register<T>(INameScope nameScope, string name, T control) where T : Control
        {
            control.Name = name;
            nameScope.Register(name, control);
            return control;
        }

        /// <summary>The uint is read as 0xAARRGGBB.</summary>
        private static IBrush Brush(uint color) => new ImmutableSolidColorBrush(color);

        /// <summary>
        /// The Bitmap is constructed from the open stream before the using declaration closes it on
        /// return. A missing asset makes the open fail, and that failure propagates to the builder
        /// that asked for the image.
        /// </summary>
        private static Bitmap LoadBitmap(string uri)
        {
            using var stream = AssetLoader.Open(new Uri(uri));
            return new Bitmap(stream);
        }
    }
}
