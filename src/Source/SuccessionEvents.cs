/*
 * Reacts to a hero's death when that hero leads the ruling clan of a kingdom whose succession type
 * is Inheritance. It makes the oldest adult child in the same clan the clan's new leader, or,
 * failing that, can hand the throne to the clan of a child in another clan. It then queues a king
 * selection decision. The type is looked up first by kingdom id, and by culture id only when the
 * kingdom has no entry. Any exception is caught, shown on screen and printed to the debug log.
 */
using System;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Library;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Election;
using TaleWorlds.Core;

namespace Succession
{
    class SuccessionEvents
    {
        //  =============================================================================
        public static void HeroKilled(Hero victim, Hero killer, KillCharacterAction.KillCharacterActionDetail detail, bool showNotification = true)
        {
            try
            {
                // Still null if populate_succession never ran, for example because the XML was
                // missing.
                if (SuccessionDefines.successions == null)
                { return; }
                if (victim == null || victim.Clan == null || victim.Clan.Kingdom == null)
                { return; }

                bool is_inheritance = false;
                if (SuccessionDefines.successions.ContainsKey(victim.Clan.Kingdom.StringId))
                {
                    // This is an exact type comparison, so only an Inheritance entry qualifies; a
                    // subclass of Inheritance would not.
                    if (SuccessionDefines.successions[victim.Clan.Kingdom.StringId].GetType() == typeof(Inheritance))
                    {
                        is_inheritance = true;
                    }
                }
                else if (SuccessionDefines.successions_culture.ContainsKey(victim.Clan.Kingdom.Culture.StringId))
                {
                    if (SuccessionDefines.successions_culture[victim.Clan.Kingdom.Culture.StringId].GetType() == typeof(Inheritance))
                    {
                        is_inheritance = true;
                    }
                }
                if (victim != null && victim.Clan.Leader == victim && victim.Clan.Kingdom.RulingClan == victim.Clan && is_inheritance)
                {
                    //  heir search
                    Hero new_clan_leader = null;
                    // Starts at 17, so only children strictly older than 17 count; a child aged
                    // exactly 17 is skipped.
                    float highest_age = 17;
                    Hero royal_heir = null;
                    foreach (Hero hero in victim.Children)
                    {
                        // Only same-clan picks raise highest_age, so for other-clan children the
                        // last qualifying one in iteration order wins, not the oldest. For
                        // example, other-clan children aged 30 then 20, with no same-clan child,
                        // leave royal_heir as the 20-year-old.
                        if (hero.IsAlive && hero.Age > highest_age && hero.Clan == victim.Clan)
                        {
                            new_clan_leader = hero;
                            highest_age = hero.Age;

                            Debug.Print("Found " + new_clan_leader.Name.ToString(), 0, Debug.DebugColor.Red, 17592186044416UL);
                        }
                        else if (hero.IsAlive && hero.Age > highest_age && hero.Clan != victim.Clan)
                        {
                            royal_heir = hero;
                            Debug.Print("Found " + royal_heir.Name.ToString(), 0, Debug.DebugColor.Red, 17592186044416UL);
                        }
                    }

                    // A same-clan heir always takes precedence; royal_heir is then ignored even if
                    // older.
                    if (new_clan_leader != null)
                    {
                        ChangeClanLeaderAction.ApplyWithSelectedNewLeader(victim.Clan, new_clan_leader);
                    }
                    else if (royal_heir != null)
                    {
                        InformationManager.DisplayMessage(new InformationMessage("Secondary of " + royal_heir.Name.ToString(), Colors.Red));
                        // The throne moves only if the heir's clan belongs to the same kingdom and
                        // is not serving as mercenaries; otherwise only the message is shown.
                        if (royal_heir.Clan.Kingdom == victim.Clan.Kingdom && !royal_heir.Clan.IsUnderMercenaryService)
                        {
                            victim.Clan.Kingdom.RulingClan = royal_heir.Clan;
                        }
                    }

                    // Runs in every qualifying case, including when an heir was found, so the
                    // kingdom still gets a king selection decision, with the dead hero's clan
                    // passed as its first argument.
                    victim.Clan.Kingdom.AddDecision(new KingSelectionKingdomDecision(victim.Clan, null), true);
                }
            }
            catch (Exception err)
            {
                InformationManager.DisplayMessage(new InformationMessage("BeforeHeroKilled exception caught.", Colors.Red));
                InformationManager.DisplayMessage(new InformationMessage(err.Message, Colors.Red));
                Debug.Print(err.Message, 0, Debug.DebugColor.Red, 17592186044416UL);
            }
        }
    }
}
