/*
 * Tests Users against the ProfileList key, which the shared collection fixture makes sure exists
 * and which the tests fill only through ProfileListFixture.WithValues.
 */
using System.Collections.Generic;
using Xunit;

namespace DIHelper.Tests
{
    [Collection("ProfileList")]
    public class UsersTests
    {
        [Fact]
        public void ProfileFoldersComeFromProfileListAndAreEmptyWhenMissing()
        {
            Users users = new Users();
            // Before the values are set, both getters give an empty string. Afterwards they return
            // the stored text unexpanded, %SystemDrive% included.
            Assert.Equal("", users.GetDefaultProfilesDirectory());
            Assert.Equal("", users.GetAllUsersProfileDirectory());

            Dictionary<string, string> values = new Dictionary<string, string>
            {
                { "ProfilesDirectory", @"%SystemDrive%\Users" },
                { "AllUsersProfile", "All Users" }
            };
            ProfileListFixture.WithValues(values, new string[0], () =>
            {
                Assert.Equal(@"%SystemDrive%\Users", users.GetDefaultProfilesDirectory());
                Assert.Equal("All Users", users.GetAllUsersProfileDirectory());
            });
        }

        [Fact]
        public void EnumerationPassesOverShortSubKeys()
        {
            Users users = new Users();
            ProfileListFixture.WithValues(new Dictionary<string, string>(), new[] { "S-1-5-18" }, () =>
            {
                // A ProfileList holding only the subkey S-1-5-18 yields no users, and the call
                // reports that with false.
                Assert.False(users.GetAllUsersFromSystem());
                Assert.Equal(0, users.UserCount());
            });
        }
    }
}
