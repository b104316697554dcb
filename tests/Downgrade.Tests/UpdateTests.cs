/*
 * Parses a sample update feed and checks the version, the split notes and the sections, then the
 * version comparison and the link fallback in UpdateCheck.
 */
using Cam.Downgrade.Ui;
using Xunit;

namespace Cam.Downgrade.Tests
{
    public class UpdateTests
    {
        [Fact]
        public void FeedIsReadAndANewerVersionIsTold()
        {
            var info = UpdateInfo.Parse("{\"version\":\"9.10.0\",\"url\":\"https://example.org/x\",\"notes\":\"one\\ntwo\",\"sections\":[{\"name\":\"S\",\"new\":true,\"items\":[\"a\"]},{\"items\":[\"no name\"]}]}");
            Assert.Equal("9.10.0", info.Version);
            Assert.Equal(new[] { "one", "two" }, info.Notes);
            // The second section has no name and is left out.
            Assert.Single(info.Sections);
            Assert.True(info.Sections[0].IsNew);
            // Versions compare part by part as numbers; a link off the site falls back to the site.
            Assert.True(UpdateCheck.IsNewer("9.10.0", "9.9.9"));
            Assert.False(UpdateCheck.IsNewer("9.9", "9.9.0"));
            Assert.Equal(UpdateCheck.SiteUrl, UpdateCheck.SafeUrl(info.Url));
            // A version that is not all numbers makes the whole feed parse to null.
            Assert.Null(UpdateInfo.Parse("{\"version\":\"1.x\"}"));
        }
    }
}
