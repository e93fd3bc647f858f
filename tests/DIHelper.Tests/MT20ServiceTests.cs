/*
 * Checks that, with the service absent, IsServiceStarted and StopService both return false.
 */
using Xunit;

namespace DIHelper.Tests
{
    public class MT20ServiceTests
    {
        [Fact]
        public void StatusAndStopAnswerFalseWithoutTheService()
        {
            Assert.False(MT20Service.IsServiceStarted());
            Assert.False(MT20Service.StopService());
        }
    }
}
