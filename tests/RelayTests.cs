/*
 * Checks ProxyHead's text helpers on fixed inputs: locating the end of a head, rewriting the proxy
 * credentials and building a Basic header value.
 */
using System.Text;
using MibeZa.Core.Relay;
using Xunit;

namespace MibeZa.Core.Tests
{
    public class RelayTests
    {
        [Fact]
        public void FindHeadEndIsOnePastTerminator()
        {
            // The 14 request-line characters plus the 4 terminator bytes give 18, the index of
            // "A". A head with no blank line gives -1.
            Assert.Equal(18, ProxyHead.FindHeadEnd(Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\n\r\nAB")));
            Assert.Equal(-1, ProxyHead.FindHeadEnd(Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\n")));
        }

        [Fact]
        public void RewriteReplacesProxyAuthorizationRightAfterRequestLine()
        {
            string head = "CONNECT h:443 HTTP/1.1\r\nHost: h:443\r\nPROXY-AUTHORIZATION: Basic old";
            // The old header is matched regardless of case and removed. The new one goes directly
            // after the request line, and a blank line is appended to close the head.
            Assert.Equal("CONNECT h:443 HTTP/1.1\r\nProxy-Authorization: Basic new\r\nHost: h:443\r\n\r\n",
                ProxyHead.Rewrite(head, "Basic new"));
        }

        [Fact]
        public void BasicAuthorizationEncodesUserColonPass() =>
            Assert.Equal("Basic YTpi", ProxyHead.BasicAuthorization("a", "b"));
    }
}
