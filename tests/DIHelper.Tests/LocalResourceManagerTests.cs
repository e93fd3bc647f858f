/*
 * Checks that each message id in the list resolves through the shared LocalResourceManager to a
 * non-empty string. The id is passed as the assertion message, so a failure names the missing
 * entry.
 */
using Xunit;

namespace DIHelper.Tests
{
    public class LocalResourceManagerTests
    {
        [Fact]
        public void EveryIdTheCodeAsksForIsInTheTable()
        {
            string[] ids =
            {
                "IDS_20", "IDS_21", "IDS_22", "IDS_23", "IDS_24", "IDS_25", "IDS_26", "IDS_27", "IDS_28",
                "IDS_29", "IDS_30", "IDS_31", "IDS_41", "IDS_42", "IDS_45", "IDS_65", "IDS_77", "IDS_82",
                "IDS_83", "IDS_84", "IDS_159", "IDS_176", "IDS_194", "IDS_195", "IDS_196", "IDS_197", "IDS_219"
            };
            foreach (string id in ids)
            {
                Assert.False(string.IsNullOrEmpty(LocalResourceManager.Instance().GetString(id)), id);
            }
        }
    }
}
