/*
 * Prepares each test's Telegram world and application-data folder, and provides the steps a user
 * takes on the real MainWindow. Its constructor copies world.json into a new temporary folder and
 * points the process-wide TELEGRAM_STANDIN and XDG_CONFIG_HOME variables there, so it must run
 * before Open creates a window whose client reads them. The helpers find controls by name, raise
 * clicks, and pump the UI dispatcher in WaitUntil until an asynchronous result shows.
 */
using System;
using System.IO;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(BraleTro.Tests.StandInWorld))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BraleTro.Tests
{
    /// <summary>
    /// A fresh copy of the sample Telegram world and a fresh application-data folder for each
    /// test, and the steps a user takes in the real MainWindow.
    /// </summary>
    public class StandInWorld
    {
        public readonly string Folder = Directory.CreateTempSubdirectory("BraleTro.Tests.").FullName;

        public StandInWorld()
        {
            var world = Path.Combine(Folder, "world.json");
            File.Copy(Path.Combine(AppContext.BaseDirectory, "world.json"), world);
            Environment.SetEnvironmentVariable("TELEGRAM_STANDIN", world);
            // On Linux, .NET takes the ApplicationData folder from XDG_CONFIG_HOME, so DataFolder
            // and SessionFile expect the app's files under Folder; all tests share these
            // variables, so they must run one at a time, as the assembly attribute sets.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Folder);
        }

        public static AppBuilder BuildAvaloniaApp() =>
            AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

        public string DataFolder => Path.Combine(Folder, "BraleTro");
        public string SessionFile => Path.Combine(DataFolder, "DTTGCopierSession_15550100.session");

        public void AppendToInbox(string line) =>
            File.AppendAllText(Environment.GetEnvironmentVariable("TELEGRAM_STANDIN") + ".inbox", line + "\n");

        public static MainWindow Open()
        {
            var window = new MainWindow();
            window.Show();
            return window;
        }

        public static T Get<T>(Window window, string name) where T : Control => window.FindControl<T>(name)!;

        public static void Click(Window window, string name) =>
            Get<Button>(window, name).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        public static string LoginStatus(Window window) => Get<TextBlock>(window, "tb_telegramLoginStatus").Text!;

        /// <summary>Runs the dispatcher until the condition holds, as the running program would.</summary>
        public static void WaitUntil(Func<bool> condition)
        {
            var deadline = DateTime.UtcNow.AddSeconds(10);
            // Headless tests have no running message loop, so RunJobs runs the queued UI work;
            // once 10 seconds pass, the assertion fails the test.
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out");
                Dispatcher.UIThread.RunJobs();
                Thread.Sleep(20);
            }
        }

        public static void Submit(Window window, string input, string text, string button)
        {
            Get<TextBox>(window, input).Text = text;
            Click(window, button);
        }

        public static void LogIn(Window window)
        {
            Submit(window, "tb_telegramPhone", "+15550100", "bt_SubmitPhone");
            WaitUntil(() => LoginStatus(window) == "Enter the code Telegram sent you.");
            Submit(window, "tb_telegramCode", "12345", "bt_SubmitCode");
            WaitUntil(() => LoginStatus(window) == "Enter your 2FA password.");
            Submit(window, "tb_telegramPassword", "hunter2", "bt_SubmitPassword");
            WaitUntil(() => LoginStatus(window) == "Logged in: alextrader");
        }
    }
}
