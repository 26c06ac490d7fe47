/*
 * Starts the app through Phone.Run on fresh device folders and checks the first screen it reaches:
 * the accounts screen on an empty device, or the dashboard after a password login. The login test
 * then reruns the same folder, so it relies on the state the app leaves on disk between runs.
 */
using Xunit;

namespace Mobile4.Tests
{
    public class StartTests
    {
        [Fact]
        public void EmptyDeviceOpensTheAccountsScreen()
        {
            var screens = Phone.Run(Phone.NewDevice());
            Assert.StartsWith("== AccountsActivity", screens[0]);
            Assert.Contains("no_accounts_text", screens[0]);
        }

        [Fact]
        public void PasswordLoginStoresTheAccountAndTheNextStartConnectsToIt()
        {
            string device = Phone.NewDevice();
            var screens = Phone.Run(device, Phone.LogInCommands, "back", "wait");
            Assert.Contains("\"Contracts search\"", screens[^2]);
            Assert.StartsWith("== DashboardActivity", screens[^1]);
            // Every file the app wrote is searched for the typed password; only last-run.txt is
            // skipped.
            foreach (var file in System.IO.Directory.GetFiles(device, "*", System.IO.SearchOption.AllDirectories))
            {
                if (!file.EndsWith("last-run.txt"))
                {
                    Assert.DoesNotContain("Anna#2024", System.IO.File.ReadAllText(file));
                }
            }

            var restarted = Phone.Run(device, "wait");
            Assert.StartsWith("== DashboardActivity", restarted[0]);
            Assert.Contains("connection_status_text TextView \"Connected\"", restarted[0]);
            Assert.Contains("\"Contracts search\"", restarted[^1]);
        }
    }
}
