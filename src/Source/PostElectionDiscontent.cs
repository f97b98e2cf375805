/*
 * After a king-selection vote, this code measures how many vassal clans dislike the new ruling
 * clan and may split them off into a rebel kingdom at war with the old one. The threshold comes
 * from per-kingdom succession settings, then per-culture settings, then a default. Each clan's
 * negative relation with the ruling clan adds to the discontent. The strongest unhappy clan
 * becomes the rebel leader. Unhappy clans that like that leader more than the ruler become rebels,
 * and their relations with each other also count. If the total passes the threshold, a new kingdom
 * forms, the rebels move into it, a player vassal is asked to choose a side, and war is declared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Library;
using TaleWorlds.ObjectSystem;
using TaleWorlds.CampaignSystem.Election;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.Core;
using TaleWorlds.Localization;

namespace Succession
{
    class PostElectionDiscontent
    {
        // =====================================================================
        public static void CheckIfClansRebel(KingdomDecision decision, DecisionOutcome chosenOutcome, bool isPlayerInvolved)
        {
            // Default threshold, used when neither the kingdom nor its culture has an entry; a
            // kingdom-specific entry wins over a culture entry.
            float rebel_discontent = 100;
            if (SuccessionDefines.successions.ContainsKey(decision.Kingdom.StringId))
            {
                rebel_discontent = SuccessionDefines.successions[decision.Kingdom.StringId].rebel_discontent;
            }
            else if (SuccessionDefines.successions_culture.ContainsKey(decision.Kingdom.Culture.StringId))
            {
                rebel_discontent = SuccessionDefines.successions_culture[decision.Kingdom.Culture.StringId].rebel_discontent;
            }
            // Only king-selection votes can cause a rebellion, and the check is an exact type
            // match; any other decision returns here.
            if (decision.GetType() != typeof(KingSelectionKingdomDecision))
            {
                return;
            }
            Debug.Print("Looking at rebellion", 0, Debug.DebugColor.Red, 17592186044416UL);
            float total_discontent = 0; //  sum of disagreement with new ruler
            float total_undiscontent = 0;//  sum of of clans who support new ruler
            float total_discontent_strength = 0;//  power of those opposing
            List<Clan> discontent_clans = new List<Clan>();
            Clan annoyed_ruler = null;

            Kingdom separatist_kingdom = decision.Kingdom;
            
            //  do some preliminary analysis of who is happy with the vote and who not, get their power
            foreach (Clan c in separatist_kingdom.Clans)
            {
                // The ruling clan, the player's clan, mercenaries and eliminated clans count
                // toward neither tally.
                if (c != separatist_kingdom.RulingClan && c != Clan.PlayerClan && !c.IsUnderMercenaryService && !c.IsEliminated)
                {
                    int opinion = c.GetRelationWithClan(separatist_kingdom.RulingClan);
                    // A relation of -15 adds 15 to total_discontent. Zero or positive relations
                    // count as support, and the clan's strength is added to total_undiscontent
                    // instead.
                    if (opinion < 0)
                    {
                        discontent_clans.Add(c);
                        total_discontent += -1 * opinion;
                        total_discontent_strength += Campaign.Current.Models.DiplomacyModel.GetClanStrength(c);
                        // Keeps the strongest discontented clan seen so far, and ties keep the
                        // earlier one. If no clan is discontented, this stays null, and the rebel
                        // list below stays empty.
                        if (annoyed_ruler == null || Campaign.Current.Models.DiplomacyModel.GetClanStrength(c) > Campaign.Current.Models.DiplomacyModel.GetClanStrength(annoyed_ruler))
                        {
                            annoyed_ruler = c;
                        }
                    }
                    else
                    {
                        total_undiscontent += Campaign.Current.Models.DiplomacyModel.GetClanStrength(c);
                    }
                }
            }

            //  choose biggest annoyed_ruler amongst discontent clans, start filtering out clans who agree with them
            List<Clan> rebels = new List<Clan>();
            for (int i = 0; i < discontent_clans.Count; i++)
            {
                // The comparison is strict. A clan at -5 with the ruler and 0 with the rebel
                // leader joins, but one with equal relations to both stays.
                if (discontent_clans[i].GetRelationWithClan(annoyed_ruler) > discontent_clans[i].GetRelationWithClan(separatist_kingdom.RulingClan))
                {
                    rebels.Add(discontent_clans[i]);
                    Debug.Print(discontent_clans[i].Name.ToString() + " joined rebellion", 0, Debug.DebugColor.Red, 17592186044416UL);
                }
            }

            //  calculate discontent of our potential rebel clans to determine whether they hopped on the separatist bandwagon
            for (int i = 0; i < rebels.Count; i++)
            {
                // Starting j at i+1 counts each pair once. Friendly rebels raise the total and
                // hostile ones lower it. For example, three rebels with pairwise relations 10, 5
                // and -3 add 12.
                for (int j = i+1; j < rebels.Count; j++)
                {
                    int rel = rebels[i].GetRelationWithClan(rebels[j]);
                    total_discontent += rel;
                }
            }

            //  if sufficient disagreement, then discontent clans leave kingdom and vassalize them
            Debug.Print("!!! Made it to rebellion step !!!", 0, Debug.DebugColor.Red, 17592186044416UL);
            // Example: 60 from grievances against the ruler plus 50 from rebel friendships gives
            // 110, which passes the default of 100. A total exactly equal to the threshold does
            // not trigger a rebellion.
            if (rebels.Count > 0 && total_discontent > rebel_discontent)
            {
                // The rebel leader is passed as the new kingdom's ruling clan, and every later
                // step reaches the new kingdom through annoyed_ruler.Kingdom.
                Campaign.Current.KingdomManager.CreateKingdom(new TextObject(separatist_kingdom.Name + " Rebels"), new TextObject(separatist_kingdom.Name + " Rebels"), separatist_kingdom.Culture, annoyed_ruler, separatist_kingdom.ActivePolicies.ToList());
                Debug.Print("Made new kingdom " + annoyed_ruler.Kingdom.Name + ", stringID = " + annoyed_ruler.Kingdom.StringId, 0, Debug.DebugColor.Red, 17592186044416UL);
                string rebel_clan_names = "";
                foreach (Clan c in rebels)
                {
                    // The leader already heads the new kingdom, so only the other rebels leave the
                    // old kingdom as rebels and then join the new one.
                    if (c != annoyed_ruler)
                    {
                        ChangeKingdomAction.ApplyByLeaveWithRebellionAgainstKingdom(c, annoyed_ruler.Kingdom, true);
                        ChangeKingdomAction.ApplyByJoinToKingdom(c, annoyed_ruler.Kingdom, true);
                        Debug.Print(c.Name.ToString() + " joined kingdom " + annoyed_ruler.Kingdom.Name, 0, Debug.DebugColor.Red, 17592186044416UL);
                        // Each name is prefixed with ", " so the list can follow the leader's clan
                        // name directly in the message text.
                        rebel_clan_names = rebel_clan_names + ", " + c.Name.ToString();
                    }
                }
                // The prompt is shown only when the player is a vassal, not the ruler, of the
                // kingdom being split.
                if (Clan.PlayerClan.Kingdom != null && Clan.PlayerClan.Kingdom == separatist_kingdom && Clan.PlayerClan.Kingdom.RulingClan != Clan.PlayerClan)
                {
                    string time_of_day = "";
                    // Time of day changes only the flavour text.
                    if (CampaignTime.Now.IsNightTime) { time_of_day = " in the dead of night"; }
                    else { time_of_day = ", sweating profusely under the sun,"; }
                    // The first callback takes the player's clan into the rebel kingdom and gives
                    // +10 relation with each rebel leader. The second gives +10 with the leaders
                    // of clans still in the old kingdom. Either choice grants clan-support
                    // influence.
                    InformationManager.ShowInquiry(new InquiryData("Rebels with a Cause", "A tired messenger reaches you" + time_of_day + " carrying a missive from " + annoyed_ruler.Leader.Name.ToString() + ". The clans " + annoyed_ruler.Name.ToString() + rebel_clan_names + " have opted to leave the " + separatist_kingdom.Name.ToString() + " in rebellion after the last election. In their view, a wholly unqualified leader is taking the throne, and they would rather leave than live under their yoke.\nThey ask that you join them.", true, true, "Viva la revolucion!", separatist_kingdom.Ruler.Name.ToString() + " is the rightful ruler.", delegate ()
                    {
                        ChangeKingdomAction.ApplyByLeaveWithRebellionAgainstKingdom(Clan.PlayerClan, annoyed_ruler.Kingdom, true);
                        ChangeKingdomAction.ApplyByJoinToKingdom(Clan.PlayerClan, annoyed_ruler.Kingdom, true);
                        foreach (Clan c in rebels)
                        {
                            ChangeRelationAction.ApplyRelationChangeBetweenHeroes(Hero.MainHero, c.Leader, 10, true);
                        }
                        GainKingdomInfluenceAction.ApplyForClanSupport(Hero.MainHero);
                    }, delegate ()
                    {
                        foreach (Clan c in separatist_kingdom.Clans)
                        {
                            ChangeRelationAction.ApplyRelationChangeBetweenHeroes(Hero.MainHero, c.Leader, 10, true);
                        }
                        GainKingdomInfluenceAction.ApplyForClanSupport(Hero.MainHero);
                    }, ""), true);
                }
                // War is declared between the new kingdom and the old one whatever the player
                // picks in the inquiry above.
                DeclareWarAction.ApplyDeclareWarForThrone(annoyed_ruler.Kingdom, separatist_kingdom);
                Debug.Print("War declared!", 0, Debug.DebugColor.Red, 17592186044416UL);
            }
            else if (rebels.Count <= 0)
            {
                Debug.Print("No rebels lmao", 0, Debug.DebugColor.Red, 17592186044416UL);
            }
        }

        /// <summary>
        /// Picks one of the listed colors from a random integer, and the default branch covers any
        /// value outside the cases.
        /// </summary>
        public static TaleWorlds.Library.Color GetRandomColor()
        {
            switch (MBRandom.RandomInt(0, 8))
            {
                case 0: return Colors.Red;
                case 1: return Colors.Black;
                case 2: return Colors.Blue;
                case 3: return Colors.Cyan;
                case 4: return Colors.Gray;
                case 5: return Colors.Green;
                case 6: return Colors.Magenta;
                case 7: return Colors.White;
                case 8: return Colors.Yellow;
                default: return Colors.Blue;
            }
        }
    }
}
