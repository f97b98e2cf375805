/*
 * Checks how the module reads its succession laws from XML. Both a new campaign and a loaded game
 * must fill the per-kingdom and per-culture law tables from the shipped file. A missing file must
 * print an error and leave weekly ticks without effect.
 */
using System.IO;
using TaleWorlds.CampaignSystem;
using Xunit;

namespace Succession.Tests
{
    [Collection("Host")]
    public class ModuleTests
    {
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void CampaignStartAndGameLoadReadTheShippedLaws(bool loaded)
        {
            // Clearing the table first shows that this start path fills it again.
            SuccessionDefines.successions = null;
            Host.Start(loaded);

            Assert.IsType<SenateElective>(SuccessionDefines.successions["empire"]);
            Assert.Equal(1, SuccessionDefines.successions["empire"].term_limit);
            Assert.IsType<Inheritance>(SuccessionDefines.successions["vlandia"]);
            Assert.Equal(30, SuccessionDefines.successions["vlandia"].rebel_discontent);
            Assert.IsType<Oligarchical>(SuccessionDefines.successions_culture["sturgia"]);
            Assert.Equal(-1, SuccessionDefines.successions_culture["sturgia"].term_limit);
        }

        [Fact]
        public void WithoutTheXmlTheModShowsAnErrorAndAddsNoListener()
        {
            // Points the path at a missing file. The finally block restores it, so later tests in
            // the collection read the real XML.
            string path = SuccessionDefines._path;
            SuccessionDefines._path = path + ".missing";
            try
            {
                Campaign campaign = null;
                Assert.Contains("ERROR: XML succession_defines.xml not found", Host.Output(() => campaign = Host.Start()));

                campaign.PlayerClan = Host.Clan(Host.Kingdom("empire"), "nobody");
                CampaignEvents.WeeklyTickEvent.Invoke();
                // No file for "nobody leader" shows that the weekly term tracking never ran.
                Assert.False(File.Exists(SuccessionDefines._dat_path + "nobody leader.dat"));
            }
            finally
            {
                SuccessionDefines._path = path;
            }
        }
    }
}
