/*
 * Tests that junctions written through one Junctions instance read back through a fresh one, with
 * the registry as the only shared state. Each test wipes the junctions key under HKLM before and
 * after, so runs start empty and leave nothing behind. Writing there needs rights to change HKLM.
 */
using Microsoft.Win32;
using Xunit;

namespace DIHelper.Tests
{
    public class JunctionsTests
    {
        /// <summary>
        /// The path depends on Utility.IsRunningIn64BitMode, which switches between the Wow6432Node
        /// view and the plain Software path.
        /// </summary>
        private static string JunctionsKey
        {
            get
            {
                return Utility.IsRunningIn64BitMode()
                    ? @"Software\Wow6432Node\Obvilix\Data Igloo\Junctions"
                    : @"Software\Obvilix\Data Igloo\Junctions";
            }
        }

        [Fact]
        public void AddedJunctionsLoadFromRegistryAndRemovedOneIsGone()
        {
            // The false argument lets the call pass without throwing when the key is absent.
            Registry.LocalMachine.DeleteSubKeyTree(JunctionsKey, false);
            try
            {
                Junctions junctions = new Junctions();
                junctions.AddJunction(@"C:\Users\bob\Music", @"D:\Moved\Music");
                junctions.AddJunction(@"C:\Users\bob\Videos", @"D:\Moved\Videos");

                Junctions loaded = new Junctions();
                Assert.True(loaded.LoadJunctionsFromRegistry());
                Assert.Equal(2, loaded.GetJunctions().Count);
                Junction music = null;
                foreach (Junction j in loaded.GetJunctions())
                {
                    // Automatic keys start at 1 on an empty key and follow the order of adding, so
                    // key 1 is the first junction added.
                    if (j.Key == 1)
                    {
                        music = j;
                    }
                }
                Assert.Equal(@"C:\Users\bob\Music", music.Source);
                Assert.Equal(@"D:\Moved\Music", music.Target);

                Assert.True(loaded.RemoveJunction(music));

                Junctions reloaded = new Junctions();
                Assert.True(reloaded.LoadJunctionsFromRegistry());
                Junction videos = Assert.Single(reloaded.GetJunctions().ToArray()) as Junction;
                Assert.Equal(2, videos.Key);
                Assert.Equal(@"C:\Users\bob\Videos", videos.Source);
                Assert.Equal(@"D:\Moved\Videos", videos.Target);

                // Each junction is a numbered subkey. Deleting subkey 2 behind the instance's back
                // makes RemoveJunction report false instead of throwing.
                Registry.LocalMachine.DeleteSubKey(JunctionsKey + @"\2");
                Assert.False(reloaded.RemoveJunction(videos));
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(JunctionsKey, false);
            }
        }

        [Fact]
        public void NextAutomaticKeyFollowsAnExplicitKey()
        {
            Registry.LocalMachine.DeleteSubKeyTree(JunctionsKey, false);
            try
            {
                Junctions junctions = new Junctions();
                junctions.AddJunction(5, @"C:\Explicit", @"E:\Explicit");
                junctions.AddJunction(@"C:\Users\bob\Music", @"D:\Moved\Music");

                Junctions loaded = new Junctions();
                Assert.True(loaded.LoadJunctionsFromRegistry());
                Assert.Equal(2, loaded.GetJunctions().Count);
                foreach (Junction j in loaded.GetJunctions())
                {
                    Assert.Equal(j.Key == 5 ? @"C:\Explicit" : @"C:\Users\bob\Music", j.Source);
                    Assert.Equal(j.Key == 5 ? @"E:\Explicit" : @"D:\Moved\Music", j.Target);
                    // With key 5 taken explicitly, the next automatic key comes after it, so the
                    // two subkeys are 5 and 6 rather than 5 and 1.
                    Assert.Contains(j.Key, new[] { 5, 6 });
                }
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(JunctionsKey, false);
            }
        }
    }
}
