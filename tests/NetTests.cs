/*
 * Checks the static helpers of SafeDns and NodeKick on fixed inputs. These cover DNS-over-HTTPS
 * JSON parsing, ordering of addresses for connecting, building the kick URL and reading the
 * presence reply.
 */
using System.Linq;
using System.Net;
using MibeZa.Core.Net;
using Xunit;

namespace MibeZa.Core.Tests
{
    public class NetTests
    {
        [Fact]
        public void ParseDohJsonKeepsAddressRecordsOnly()
        {
            // The type 5 answer (an alias) is dropped. The type 1 and type 28 answers are kept in
            // their reply order.
            IPAddress[] ips = SafeDns.ParseDohJson(
                "{\"Status\":0,\"Answer\":[{\"type\":5,\"data\":\"alias.example.\"}," +
                "{\"type\":1,\"data\":\"192.0.2.1\"},{\"type\":28,\"data\":\"2001:db8::1\"}]}");
            Assert.Equal(new[] { IPAddress.Parse("192.0.2.1"), IPAddress.Parse("2001:db8::1") }, ips);
        }

        [Theory]
        [InlineData("{\"Status\":3,\"Answer\":[{\"type\":1,\"data\":\"192.0.2.1\"}]}")]
        [InlineData("not json")]
        public void ParseDohJsonGivesEmptyForNoNameOrBadJson(string json) =>
            Assert.Empty(SafeDns.ParseDohJson(json));

        [Fact]
        public void OrderForConnectPutsIPv4FirstAndKeepsOrderWithinFamily()
        {
            // Within each family the input order is kept (.9 before .1, ::2 before ::1), so the
            // order is not by address value.
            var input = new[] { "2001:db8::2", "192.0.2.9", "2001:db8::1", "192.0.2.1" }.Select(IPAddress.Parse);
            Assert.Equal(new[] { "192.0.2.9", "192.0.2.1", "2001:db8::2", "2001:db8::1" },
                SafeDns.OrderForConnect(input).Select(a => a.ToString()));
        }

        [Theory]
        [InlineData("fe80::1")]
        [InlineData("[fe80::1]")]
        public void UrlForBracketsIPv6(string ip) =>
            Assert.Equal("http://[fe80::1]:51820/sync?pk=k", NodeKick.UrlFor(ip, "k"));

        [Fact]
        public void UrlForEscapesKey() =>
            Assert.Equal("http://192.0.2.1:51820/sync?pk=a%2Bb%2Fc%3D", NodeKick.UrlFor("192.0.2.1", "a+b/c="));

        [Theory]
        [InlineData("{\"ok\":true,\"present\":true}", true)]
        [InlineData("{\"ok\":true}", false)]
        [InlineData("{\"ok\":false,\"present\":true}", null)]
        [InlineData("{", null)]
        public void ParsePresent(string json, bool? expected) =>
            Assert.Equal(expected, NodeKick.ParsePresent(json));
    }
}
