using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Newtonsoft.Json.Linq;
using Xunit;
using static BraleTro.Tests.StandInWorld;

namespace BraleTro.Tests
{
    public class MainWindowTests
    {
        private static bool[] VisiblePanels(Window window) =>
            new[] { "borderTelegramConnection", "borderTelegramChannels", "borderLog" }
                .Select(name => Get<Border>(window, name).IsVisible).ToArray();

        private static string[] ListedChats(Window window) =>
            Get<StackPanel>(window, "sp_ChannelsList").Children.OfType<CheckBox>().Select(c => (string)c.Content!).ToArray();

        [AvaloniaFact]
        public void Side_buttons_show_their_panel()
        {
            new StandInWorld();
            var window = Open();
            Assert.Equal(new[] { true, false, false }, VisiblePanels(window));
            Click(window, "bt_panelTelegramChannels");
            Assert.Equal(new[] { false, true, false }, VisiblePanels(window));
            Click(window, "bt_panelLog");
            Assert.Equal(new[] { false, false, true }, VisiblePanels(window));
        }

        [AvaloniaFact]
        public void Login_through_code_and_password_connects()
        {
            new StandInWorld();
            var window = Open();
            LogIn(window);
            Assert.Equal("Telegram: Connected", Get<TextBlock>(window, "tb_telegramStatus").Text);
        }

        [AvaloniaFact]
        public void Wrong_code_gives_the_error_state()
        {
            new StandInWorld();
            var window = Open();
            Submit(window, "tb_telegramPhone", "+15550100", "bt_SubmitPhone");
            WaitUntil(() => LoginStatus(window) == "Enter the code Telegram sent you.");
            Submit(window, "tb_telegramCode", "99999", "bt_SubmitCode");
            WaitUntil(() => LoginStatus(window) == "PHONE_CODE_INVALID");
            Assert.Equal("Telegram: Error", Get<TextBlock>(window, "tb_telegramStatus").Text);
        }

        [AvaloniaFact]
        public void Next_start_resumes_the_session_with_stay_logged_in()
        {
            new StandInWorld();
            var first = Open();
            LogIn(first);
            first.Close();
            var second = Open();
            WaitUntil(() => LoginStatus(second) == "Logged in: alextrader");
        }

        [AvaloniaFact]
        public void Next_start_deletes_the_session_without_stay_logged_in()
        {
            var world = new StandInWorld();
            var first = Open();
            Get<CheckBox>(first, "cb_StayLoggedIn").IsChecked = false;
            LogIn(first);
            first.Close();
            // Closing the first window leaves the file in place; with the box unticked, opening
            // the next window is expected to remove it.
            Assert.True(File.Exists(world.SessionFile));
            Open();
            Assert.False(File.Exists(world.SessionFile));
        }

        [AvaloniaFact]
        public void Logout_deletes_the_session_file()
        {
            var world = new StandInWorld();
            var window = Open();
            LogIn(window);
            Click(window, "bt_TelegramLogout");
            WaitUntil(() => LoginStatus(window) == "Logged out.");
            Assert.False(File.Exists(world.SessionFile));
        }

        [AvaloniaFact]
        public void Refresh_lists_the_chats_of_the_ticked_types()
        {
            new StandInWorld();
            var window = Open();
            LogIn(window);
            WaitUntil(() => ListedChats(window).Length == 5);
            Assert.Equal(new[] { "Family", "Forex Traders Club", "Gold Signals", "John Smith", "Maria Lopez" }, ListedChats(window));
            Get<CheckBox>(window, "cb_ChannelTypeGroups").IsChecked = false;
            WaitUntil(() => ListedChats(window).Length == 3);
            Assert.Equal(new[] { "Gold Signals", "John Smith", "Maria Lopez" }, ListedChats(window));
        }

        [AvaloniaFact]
        public void Copying_saves_ticked_messages_with_their_reply()
        {
            var world = new StandInWorld();
            var window = Open();
            LogIn(window);
            WaitUntil(() => ListedChats(window).Length == 5);
            foreach (var name in new[] { "Gold Signals", "Family" })
                Get<StackPanel>(window, "sp_ChannelsList").Children.OfType<CheckBox>().Single(c => (string)c.Content! == name).IsChecked = true;
            Get<CheckBox>(window, "cb_ChannelTypeGroups").IsChecked = false;
            WaitUntil(() => ListedChats(window).Length == 3);
            Click(window, "bt_ToggleReceiving");
            var messages = Path.Combine(world.DataFolder, "Messages");
            WaitUntil(() => Directory.GetFiles(messages, "SelectedChannelNames_*").Any());
            Assert.Equal(new[] { "Gold Signals", "Family" }, File.ReadAllLines(Directory.GetFiles(messages, "SelectedChannelNames_*").Single()));

            var saved = Path.Combine(messages, "Gold Signals.txt");
            world.AppendToInbox("""{"chat": 2002, "from": 1002, "text": "not copied"}""");
            // With 2001 numbered on its own, as Deliver does for a channel, this signal gets id 1,
            // which reply_to names below, and the reply gets id 2.
            world.AppendToInbox("""{"chat": 2001, "text": "🚀 XAUUSD BUY 2350 SL 2340 TP 2360"}""");
            WaitUntil(() => File.Exists(saved));
            world.AppendToInbox("""{"chat": 2001, "text": "TP hit ✅", "reply_to": 1}""");
            WaitUntil(() => File.ReadAllLines(saved).Length == 2);

            var reply = JObject.Parse(File.ReadAllLines(saved)[1]);
            Assert.Equal(2, (int)reply["MessageId"]!);
            Assert.Equal("Gold Signals", (string)reply["ChatName"]!);
            Assert.Equal("Channel", (string)reply["PosterName"]!);
            // The trailing emoji is expected to be dropped from the content, and RepliedContent
            // holds the replied signal as the JSON string that SignalProcessor builds.
            Assert.Equal("TP hit", (string)reply["Content"]!);
            Assert.Equal("BUY", (string)JObject.Parse((string)reply["RepliedContent"]!)["Signal"]!);
            Assert.False(File.Exists(Path.Combine(messages, "Forex Traders Club.txt")));
        }
    }
}
