/*
 * Checks that DeploymentPathValidator.IsPathWithinBase accepts relative paths that resolve inside
 * a base folder and refuses empty, rooted and climbing paths.
 */
using lorneZa.Services.Deployment;

namespace lorneZa.UnitTests.Services.Deployment
{
    public class DeploymentPathValidatorTests
    {
        [Theory]
        [InlineData("sub/web.config", true)]
        [InlineData(".", true)]
        [InlineData("", false)]
        [InlineData("/etc/passwd", false)]
        [InlineData("sub/../../other", false)]
        [InlineData("../base2/web.config", false)]
        public void IsPathWithinBase_KeepsPathsBeneathTheBase(string userPath, bool expected)
        {
            var baseDirectory = Path.Combine(Path.GetTempPath(), "base");

            Assert.Equal(expected, DeploymentPathValidator.IsPathWithinBase(baseDirectory, userPath));
        }
    }
}
