/*
 * Checks User ordering and full names. Sorting an ArrayList goes through User's own comparison,
 * which orders by user name whatever the insertion order. FullName prefixes the domain with a
 * backslash only when a domain is given.
 */
using System.Collections;
using Xunit;

namespace DIHelper.Tests
{
    public class UserTests
    {
        [Fact]
        public void UsersSortByNameAndFullNameCarriesTheDomain()
        {
            User carol = new User("CORP", "carol", @"D:\Users\carol", @"C:\Users\carol", "S-1-5-21-1-2-3-1003", User.UserType.eUserTypeFull);
            User alice = new User("", "alice", @"D:\Users\alice", @"C:\Users\alice", "S-1-5-21-1-2-3-1001", User.UserType.eUserTypeFull);
            // A null domain and an empty one both give the bare user name.
            User bob = new User(null, "bob", @"D:\Users\bob", @"C:\Users\bob", "S-1-5-21-1-2-3-1002", User.UserType.eUserTypeFull);
            ArrayList users = new ArrayList { carol, alice, bob };

            users.Sort();

            Assert.Equal(new object[] { alice, bob, carol }, users.ToArray());
            Assert.Equal(@"CORP\carol", carol.FullName);
            Assert.Equal("alice", alice.FullName);
            Assert.Equal("bob", bob.FullName);
        }
    }
}
