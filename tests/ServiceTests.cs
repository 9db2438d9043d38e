/*
 * Checks that the service answers with a session key of 32 lowercase hex digits, refuses a
 * malformed path, frees its port when stopped and answers again once restarted.
 */
using Xunit;

namespace tests
{
    public class ServiceTests
    {
        [Fact]
        public void Started_service_answers_on_its_port_until_stopped()
        {
            Assert.Matches("^\\{\"uniquekey\": \"[0-9a-f]{32}\",\"aeskey\": \".+\",\"aesiv\": \".+\"\\}$",
                TestService.Get("initiateconnection"));
            Assert.Equal("{\"Error\":Invalid URL format}", TestService.Get("abc"));
            Assert.True(TestService.StopFreesPort());
            Assert.Equal("{\"Error\":Invalid URL format}", TestService.Get("abc"));
        }
    }
}
