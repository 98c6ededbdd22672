using Xunit;

namespace Torrinex.Tests
{
    // E7 updates: the rules the release check and the private-build download rest on.
    public class UpdateRuleTests
    {
        [Fact]
        public void AppVersionDropsOnlyTrailingZeroSegments()
        {
            Assert.Equal("1.0.5", GameUpdatePlan.AppVersion("v1.0.5"));
            Assert.Equal("1.2", GameUpdatePlan.AppVersion("1.2.0"));
        }

        [Fact]
        public void AFinalReleaseIsNewerThanItsNumericPrerelease()
        {
            Assert.True(ReleaseUpdate.IsNewer("1.2.3", "1.2.3-80"));
            Assert.False(ReleaseUpdate.IsNewer("1.2.3-90", "1.2.3-100"));
        }

        [Fact]
        public void APrivateBuildsDownloadAddressNamingItsDottedVersionIsAccepted()
        {
            string sha = new string('a', 64);
            var release = new PublishedGameRelease
            {
                id = "pr_0123456789abcdef", version = "1.2.3", verified = true, published_at = "2026-01-01T00:00:00Z", privateBuild = true,
                files = new ReleaseFiles { installer = new ReleaseFile { name = "Syrinor-Setup.exe", path = "releases/private/pr_0123456789abcdef/Syrinor-Setup.exe", bytes = 1, sha256 = sha } }
            };
            Assert.True(PrivateBuildUpdate.DownloadUrl("https://api.buildhost.example/dev-builds/pr_0123456789abcdef/windows/" + sha + "/Syrinor-Setup.exe?v1-tok-windows-1.2.3-sig", release, true));
        }
    }
}
