using System.Collections.Generic;

using Cyvato.Switchvox;
using Xunit;

namespace Tests
{
    public class ExtendAPITests
    {
        [Fact]
        public void GetMyInfoReturnsTheAccountOfTheSignedInExtension()
        {
            Dictionary<string, string> info = new ExtendAPI(Pbx.Host, "101", "apple101").getMyInfo();

            Assert.Equal(Pbx.ServerUUID, info["serverUUID"]);
            // The account ID comes back as a string, so the test compares it with "1101" and not
            // with a number.
            Assert.Equal("1101", info["accountID"]);
        }

        [Fact]
        public void ChangeUserSendsTheNextCallToTheNewHostAsTheNewExtension()
        {
            ExtendAPI api = new ExtendAPI(Pbx.Host, "101", "apple101");
            api.changeUser(Pbx.OtherHost, "102", "birch102");

            // Only the new host and the new extension together give 1102, so this shows that both
            // changed before the next request.
            Assert.Equal("1102", api.getMyInfo()["accountID"]);
        }

        [Theory]
        [InlineData(Pbx.Host, "wrong", "(401) Unauthorized")]
        [InlineData("localhost:1", "apple101", "Connection refused")]
        public void FailureRaisesEX100AndReturnsNull(string host, string password, string message)
        {
            ExtendAPI api = new ExtendAPI(host, "101", password);
            List<ErrorEventArgs> errors = new List<ErrorEventArgs>();
            api.Error += (sender, e) => errors.Add(e);

            // An HTTP refusal and a failed connection both give null and raise exactly one EX-100.
            Assert.Null(api.getMyInfo());
            ErrorEventArgs error = Assert.Single(errors);
            Assert.Equal("EX-100", error.code);
            Assert.Contains(message, error.message);
        }
    }
}
