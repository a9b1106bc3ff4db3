/*
 * Checks the UrlSafetyValidator scheme and address rules and HttpRequestService.ClassifySuccess,
 * each as a static call on fixed inputs, with the out reasons discarded.
 */
using System.Net;
using lorneZa.Services.Deployment.Http;

namespace lorneZa.UnitTests.Services.Deployment
{
    public class HttpRulesTests
    {
        [Theory]
        [InlineData("https://example.com/", true)]
        [InlineData("ftp://example.com/", false)]
        public void ValidateScheme_TakesHttpAndHttpsOnly(string url, bool expected)
        {
            Assert.Equal(expected, UrlSafetyValidator.ValidateScheme(new Uri(url), out _));
        }

        /// <summary>
        /// The expected refusals cover private IPv4, the link-local metadata address, IPv4-mapped
        /// loopback, the IPv6 unique-local range and the IPv6 documentation prefix.
        /// </summary>
        [Theory]
        [InlineData("http://example.com/", true)]
        [InlineData("http://10.1.2.3/", false)]
        [InlineData("http://169.254.169.254/latest/meta-data", false)]
        [InlineData("http://[::ffff:127.0.0.1]/", false)]
        [InlineData("http://[fd00::1]/", false)]
        [InlineData("http://[2001:db8::1]/", false)]
        public void ValidateLiteralHost_RefusesBlockedRanges(string url, bool expected)
        {
            Assert.Equal(expected, UrlSafetyValidator.ValidateLiteralHost(new Uri(url), out _));
        }

        [Theory]
        [InlineData("8.8.8.8", false)]
        [InlineData("100.64.0.1", true)]
        [InlineData("172.31.255.255", true)]
        [InlineData("172.32.0.1", false)]
        [InlineData("::1", true)]
        public void IsDisallowedAddress_FollowsTheRangeEdges(string address, bool expected)
        {
            Assert.Equal(expected, UrlSafetyValidator.IsDisallowedAddress(IPAddress.Parse(address)));
        }

        /// <summary>
        /// 204 passes with no expected list, and 404 passes when it is listed, with spaces after
        /// commas allowed; a blank list, or a list holding an entry like x, returns false without
        /// throwing.
        /// </summary>
        [Theory]
        [InlineData(204, "", true)]
        [InlineData(302, " ", false)]
        [InlineData(404, "200, 404", true)]
        [InlineData(500, "200,x", false)]
        public void ClassifySuccess_TakesTwoHundredsOrTheExpectedCodes(int statusCode, string expected, bool success)
        {
            Assert.Equal(success, HttpRequestService.ClassifySuccess(statusCode, expected));
        }
    }
}
