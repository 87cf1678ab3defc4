/*
 * Checks that a quoted enum name written with spaces and other capitals reads back as the matching
 * underscored member.
 */
namespace Ixtelin.BigData.Tests
{
    using Newtonsoft.Json;
    using Xunit;

    public class SpaceAwareStringEnumConverterTests
    {
        [Fact]
        public void ReadsSpacesAsUnderscoresIgnoringCase()
        {
            Assert.Equal(OAuthError.access_denied, JsonConvert.DeserializeObject<OAuthError>("\"Access Denied\"", new SpaceAwareStringEnumConverter()));
        }
    }
}
