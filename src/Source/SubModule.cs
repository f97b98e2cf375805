/*
 * Wires the succession mod into the game. On module load it applies every Harmony patch in the
 * assembly. When a campaign starts or a saved game loads, it checks that the definitions XML
 * exists, fills the succession tables from it, and subscribes the handlers for hero deaths, weekly
 * ticks and concluded kingdom decisions. If the XML is missing, a red message is shown and no
 * handlers are registered, so none of the succession logic runs for that session.
 */
using System;
using TaleWorlds.MountAndBlade;
using HarmonyLib;
using TaleWorlds.Library;
using System.Reflection;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Election;
using TaleWorlds.Core;

namespace Succession
{
    public class SubModule : MBSubModuleBase
    {
		//  =============================================================================
		public void add_listeners() 
		{
            // Non-serialized listeners are not kept in the save, which is why both the start hook
            // and the load hook call this method; passing this as owner ties each subscription to
            // this module instance.
            CampaignEvents.BeforeHeroKilledEvent.AddNonSerializedListener(this, new Action<Hero, Hero, KillCharacterAction.KillCharacterActionDetail, bool>(SuccessionEvents.HeroKilled));
			CampaignEvents.WeeklyTickEvent.AddNonSerializedListener(this, new Action(TermLimits.CheckElectionForKingdoms));
			CampaignEvents.KingdomDecisionConcluded.AddNonSerializedListener(this, new Action<KingdomDecision, DecisionOutcome, bool>(PostElectionDiscontent.CheckIfClansRebel));

		}
		
		//  =============================================================================
        public override void OnCampaignStart(Game game, object starterObject)
        {
            // Other game types get neither the tables nor the listeners.
            if (Game.Current.GameType as Campaign == null)
            {
                return;
            }
			if (SuccessionDefines.verify_integrity())
			{
				// The tables are filled before the listeners are added, because the death handler
				// returns early while they are still null.
				SuccessionDefines.populate_succession();
				add_listeners();
			}
			else
			{
				InformationManager.DisplayMessage(new InformationMessage("ERROR: XML succession_defines.xml not found", Colors.Red));
			}
        }
		
		//  =============================================================================
        public override void OnGameLoaded(Game game, object initializerObject)
        {
            if (Game.Current.GameType as Campaign == null)
            {
                return;
            }
			if (SuccessionDefines.verify_integrity())
			{
				SuccessionDefines.populate_succession();
				add_listeners();
			}
			else
			{
				InformationManager.DisplayMessage(new InformationMessage("ERROR: XML succession_defines.xml not found", Colors.Red));
			}
        }
		
		//  =============================================================================
        protected override void OnSubModuleLoad()
        {
            base.OnSubModuleLoad();

            Harmony.DEBUG = false;
            // Clears the Harmony log file so that each launch starts a fresh log.
            FileLog.Reset();
            var harmony = new Harmony("mod.bannerlord.succession");
            FileLog.Log("made new Harmony instance " + harmony.Id);
            try
            {
                harmony.PatchAll();
                FileLog.FlushBuffer();
            }
            catch (Exception err)
            {
                // When PatchAll fails, this lists the methods that were patched before the error,
                // then the error and its inner message, so a partial patch state can be read from
                // the log.
                var methods = harmony.GetPatchedMethods();
                foreach (MethodBase res in methods)
                {
                    FileLog.Log("Patched " + res.Name);
                }
                FileLog.Log("\n~~~~~\n");
                FileLog.Log("Error patching:\n" + err.Message + " \n\n" + err.InnerException?.Message);
                FileLog.FlushBuffer();
            }
        }
    }
}
