using Xunit;

namespace RenreBex.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void Runs() => Assert.Equal(31, System.Enum.GetValues(typeof(Licensing.LicenseFailureCode)).Length);
    }
}
