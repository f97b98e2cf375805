using System;
using System.IO;
using System.Reflection;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.Library;
using Xunit;

namespace Succession.Tests
{
    //  The game's part for the tests: loads the module once, as the game does, and builds small campaigns.
    [CollectionDefinition("Host", DisableParallelization = true)]
    public class HostCollection { }

    /// <summary>
    /// The module is loaded once per test process, through the static initializer of Module.
    /// </summary>
    static class Host
    {
        public static readonly SubModule Module = Load();

        static SubModule Load()
        {
            // Set before the module loads, so Harmony's log goes under BasePath.
            Environment.SetEnvironmentVariable("HARMONY_LOG_FILE", BasePath.Name + "harmony.log");
            // Dat files go to a fresh temporary folder so that no earlier run leaks in. Callers
            // append file names, hence the trailing slash.
            SuccessionDefines._dat_path = Directory.CreateTempSubdirectory("succession").FullName + "/";
            var module = new SubModule();
            // Non-public, so it is invoked by reflection, as the game would call it.
            typeof(SubModule).GetMethod("OnSubModuleLoad", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(module, null);
            return module;
        }

        //  a clean campaign, started with the module
        public static Campaign Start(bool loaded = false)
        {
            var campaign = new Campaign();
            new Game(campaign);
            // Follows either a loaded save or a new campaign, so both start paths can be tested.
            if (loaded)
                Module.OnGameLoaded(Game.Current, null);
            else
                Module.OnCampaignStart(Game.Current, null);
            return campaign;
        }

        /// <summary>
        /// The name capitalises the first letter, so "empire_w" gives "Empire_w"; an empty id
        /// throws.
        /// </summary>
        public static Kingdom Kingdom(string id, string culture = "empire") => new Kingdom(id, char.ToUpper(id[0]) + id.Substring(1), new CultureObject(culture));

        //  a clan in the kingdom, led by "<id>_leader", whose party has the troops given; the first clan rules
        public static Clan Clan(Kingdom kingdom, string id, int troops = 0)
        {
            var clan = new Clan(id, id, kingdom);
            clan.Leader = new Hero(id + "_leader", id + " leader", clan, 40);
            if (troops > 0)
                clan.Leader.PartyBelongedTo = new MobileParty { MemberRoster = { Count = troops }, Morale = 1 };
            // Only the first clan created becomes the ruling clan.
            kingdom.RulingClan ??= clan;
            return clan;
        }

        //  what the module prints while the action runs
        public static string Output(Action action)
        {
            TextWriter before = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try { action(); }
            finally { Console.SetOut(before); }
            return output.ToString();
        }
    }
}
