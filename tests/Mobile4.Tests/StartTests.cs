using Xunit;

namespace Mobile4.Tests
{
    public class StartTests
    {
        [Fact]
        public void EmptyDeviceOpensTheAccountsScreen()
        {
            using var phone = new Phone();
            Assert.Contains("== AccountsActivity", phone.Screen);
            Assert.Contains("no_accounts_text", phone.Screen);
        }
    }
}
