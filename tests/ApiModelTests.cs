/*
 * Checks the API models and the error-text lookups in memory, with no server. JSON is read the way
 * the client reads it, with case-insensitive names. The tests pin down how loose field types are
 * converted, how the premium flag and the referral code are derived, and which message a code maps
 * to when it is unknown or missing.
 */
using System.Text.Json;
using MibeZa.Core.Api;
using Xunit;

namespace MibeZa.Core.Tests
{
    public class ApiModelTests
    {
        private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

        [Fact]
        public void FlexibleStringConverterReadsNumbersAsTextAndBooleansAsNull()
        {
            // Numbers are read as their text and booleans as null, so "42" comes back as the Id
            // and Plan stays null.
            var user = JsonSerializer.Deserialize<User>("{\"id\":42,\"plan\":true}", Options)!;
            Assert.Equal("42", user.Id);
            Assert.Null(user.Plan);
            var server = JsonSerializer.Deserialize<Server>("{\"id\":1.5}", Options)!;
            Assert.Equal("1.5", server.Id);
        }

        [Theory]
        [InlineData(null, false)]
        [InlineData("free", false)]
        [InlineData("pro", true)]
        public void IsPremium(string? plan, bool premium) =>
            Assert.Equal(premium, new User { Plan = plan }.IsPremium);

        [Fact]
        public void EffectiveReferralCodeTakesFirstPresent()
        {
            // The order is ReferralCode, then AffiliateCode, then Id, and an empty string when all
            // three are absent.
            Assert.Equal("r", new User { ReferralCode = "r", AffiliateCode = "a", Id = "i" }.EffectiveReferralCode);
            Assert.Equal("a", new User { AffiliateCode = "a", Id = "i" }.EffectiveReferralCode);
            Assert.Equal("i", new User { Id = "i" }.EffectiveReferralCode);
            Assert.Equal("", new User().EffectiveReferralCode);
        }

        [Fact]
        public void TextFallsBackToGenericMessage()
        {
            // A code that is unknown or null falls back to the generic bad_response message.
            Assert.Equal(ApiClient.ErrorText["bad_response"], ApiClient.Text("no_such_code"));
            Assert.Equal(ApiClient.ErrorText["bad_response"], ApiClient.Text(null));
        }

        [Fact]
        public void WgTextPrefersTunnelCodesThenAccountCodes()
        {
            Assert.Equal(ApiClient.WgErrorText["plan_required"], ApiClient.WgText("plan_required"));
            // A code with no tunnel-specific text falls back to the account texts.
            Assert.Equal(ApiClient.ErrorText["unauthorized"], ApiClient.WgText("unauthorized"));
        }
    }
}
