/*
 * Changes how kingdoms choose a new ruler, using Harmony prefixes on KingSelectionKingdomDecision
 * and a saved countdown for each kingdom. Both prefixes pick a SuccessionType from
 * SuccessionDefines, first by the kingdom's StringId and then by its culture StringId. They fall
 * back to the game's own method when neither matches or when anything throws. One prefix builds
 * the candidate list from the strongest eligible clans, and the other scores how much a voting
 * clan favours a candidate. TermLimits keeps a comma-separated countdown file for each player hero
 * and starts a king-selection decision when a kingdom's countdown runs out, and a console command
 * starts the same decision on demand.
 */
using TaleWorlds.CampaignSystem.Election;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using Fasterflect;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Library;
using TaleWorlds.Core;
using System.IO;

namespace Succession
{
    /// <summary>
    /// Replaces the game's candidate list. Returning false from the prefix skips the original
    /// method, so __result becomes the list built here; returning true lets the original run
    /// unchanged.
    /// </summary>
    [HarmonyPatch(typeof(KingSelectionKingdomDecision), "DetermineInitialCandidates")]
    class InitialCandidatesFix
    {
        [HarmonyPrefix]
        public static bool PreFix(KingSelectionKingdomDecision __instance, ref IEnumerable<DecisionOutcome> __result)
        {
            try
            {
                Debug.Print("Started patched function", 0, Debug.DebugColor.White, 0x100000000000);
                Dictionary<Clan, float> candidates = new Dictionary<Clan, float>();
                List<DecisionOutcome> outcomes = new List<DecisionOutcome>();
                Clan ruling = __instance.Kingdom.RulingClan;

                SuccessionType succ;

                if (SuccessionDefines.successions.ContainsKey(__instance.Kingdom.StringId))
                {

                    succ = SuccessionDefines.successions[__instance.Kingdom.StringId];
                }
                else if (SuccessionDefines.successions_culture.ContainsKey(__instance.Kingdom.Culture.StringId))
                {

                    succ = SuccessionDefines.successions_culture[__instance.Kingdom.Culture.StringId];
                }
                else
                {
                    InformationManager.DisplayMessage(new InformationMessage("Didn't find stringID!", Colors.Red));
                    return true;
                }

                // A hereditary or inheritance rule needs a living ruling clan. Once that clan is
                // eliminated, this call uses Military instead, and the definition stored in
                // SuccessionDefines is left as it is.
                if (succ.GetType() == typeof(Hereditary) || succ.GetType() == typeof(Inheritance))
                    if (ruling.IsEliminated)
                        succ = new Military();

                foreach (Clan clan in __instance.Kingdom.Clans)
                {
                    Debug.Print("Testing " + clan.Name, 0, Debug.DebugColor.White, 0x100000000000);
                    // Mercenary and eliminated clans never stand. The rest are kept only if the
                    // succession rule accepts them relative to the ruling clan, and each one is
                    // stored with its Strength score.
                    if (!clan.IsUnderMercenaryService && !clan.IsEliminated)
                        if (succ.Elegibility(clan, ruling))
                        {
                            Debug.Print("Clan " + clan.Name + " eligible!", 0, Debug.DebugColor.White, 0x100000000000);
                            Debug.Print("Clan STR = " + succ.Strength(clan).ToString(), 0, Debug.DebugColor.White, 0x100000000000);
                            candidates.Add(clan, succ.Strength(clan));
                           

                        }
                }

                Debug.Print("Attempting output", 0, Debug.DebugColor.White, 0x100000000000);
                
                // The outcome class is a non-public nested type, so it is found by reflection and
                // built with Activator, passing the clan leader as the constructor argument. If
                // the type is not found, t.Name throws and the catch hands control back to the
                // original method.
                Type t = typeof(KingSelectionKingdomDecision).GetNestedType("KingSelectionDecisionOutcome", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                Debug.Print("Found type " + t.Name, 0, Debug.DebugColor.White, 0x100000000000);
                // Only the three highest Strength scores become outcomes. With strengths 12, 9, 9
                // and 4, the clan at 4 is left out, and a kingdom with no eligible clan gets an
                // empty list.
                foreach (var c in candidates.OrderByDescending(x => x.Value).Take(3))
                {
                    outcomes.Add((DecisionOutcome)Activator.CreateInstance(t, args: c.Key.Leader));
                    Debug.Print("Added output for " + c.Key.Leader.Name, 0, Debug.DebugColor.White, 0x100000000000);

                }

                Debug.Print("Setting result", 0, Debug.DebugColor.White, 0x100000000000);
                __result = outcomes;
                return false;
            }
            catch (Exception)
            {
                return true;
            }
        }

    }

    /// <summary>
    /// Replaces the score a voting clan gives a candidate, using the same rule lookup and the same
    /// fallback to the original method on a missing rule or any exception.
    /// </summary>
    [HarmonyPatch(typeof(KingSelectionKingdomDecision), "CalculateMeritOfOutcomeForClan")]
    class OutcomeMeritFix
    {
        [HarmonyPrefix]
        public static bool PreFix(KingSelectionKingdomDecision __instance, ref float __result, Clan clan, DecisionOutcome candidateOutcome)
        {
            try
            {
                SuccessionType succ;
                float output = 0f;

                if (SuccessionDefines.successions.ContainsKey(__instance.Kingdom.StringId))
                {

                    succ = SuccessionDefines.successions[__instance.Kingdom.StringId];
                }
                else if (SuccessionDefines.successions_culture.ContainsKey(__instance.Kingdom.Culture.StringId))
                {

                    succ = SuccessionDefines.successions_culture[__instance.Kingdom.Culture.StringId];
                }
                else
                {
                    InformationManager.DisplayMessage(new InformationMessage("Didn't find stringID!", Colors.Red));
                    return true;
                }

                // The candidate hero is read from the outcome's King field through Fasterflect
                // reflection.
                Hero outcomeKing = (Hero)candidateOutcome.GetFieldValue("King");
                // Backing the ruling clan's own candidate adds 3 for an authoritarian voter
                // leader, 2 for an oligarchic one and 1 otherwise. The authoritarian check wins if
                // the leader has both traits.
                if (outcomeKing.Clan == __instance.Kingdom.RulingClan)
                {
                    if (clan.Leader.GetTraitLevel(DefaultTraits.Authoritarian) > 0)
                    {
                        output += 3f;
                    }
                    else if (clan.Leader.GetTraitLevel(DefaultTraits.Oligarchic) > 0)
                    {
                        output += 2f;
                    }
                    else
                    {
                        output += 1f;
                    }
                }
                // Strengths of every clan in Kingdom.Clans, with no filtering, sorted highest
                // first. An empty clan list makes First throw, which falls back to the original
                // method.
                List<float> allClansSTR = __instance.Kingdom.Clans.Select(t => succ.Strength(t)).OrderByDescending( t => t).ToList();
                int maxStats = 6;
                // scale and offset map the strongest clan to 3 and the weakest to -3. With
                // strengths from 10 down to 1, scale is 6/9 ≈ 0.667 and offset is 3 − 6.667 ≈
                // −3.667, so 10 maps to 3 and 1 maps to −3. When all strengths are equal, the
                // divisor is 1 and every candidate maps to 3.
                float scale = maxStats / (allClansSTR.First() == allClansSTR.Last() ? 1 : allClansSTR.First() - allClansSTR.Last());
                float offset = (float)(maxStats / 2.0 - (double)scale * allClansSTR.First());

                // Square root of the magnitude of the candidate's strength, so this term grows
                // more slowly than the strength itself. The voter's relation below then sets its
                // sign and size.
                float STR = (float)Math.Sqrt(Math.Abs(succ.Strength(outcomeKing.Clan)));

                // A voter with negative relation to the candidate's clan multiplies the term by
                // −100, which pulls merit sharply down. Otherwise the negated random integer gives
                // a non-negative factor of at most 10, adding a random boost.
                if (clan.GetRelationWithClan(outcomeKing.Clan) < 0)
                {
                    STR *= -100f;
                }
                else
                {
                    STR *= -(MBRandom.RandomInt(-10, 0));
                }
                // Strength plus the relation term goes through the same linear map, so with a zero
                // relation term a candidate lands between −3 and 3 according to its rank in
                // strength.
                float merit = (succ.Strength(outcomeKing.Clan) + STR) * scale + offset;

                


                __result = MathF.Clamp(output + merit, -3f, 8f);
                Debug.Print(clan.Name + " on " + outcomeKing.Name + " = " + __result.ToString(), 0, Debug.DebugColor.White, 0x100000000000);
                return false;
            }
            catch (Exception)
            {
                return true;
            }
        }
    }

    /// <summary>
    /// Stores countdowns in a file named after the player hero inside _dat_path. Paths are joined
    /// by plain concatenation, so _dat_path must end with a directory separator.
    /// </summary>
    class TermLimits
    {
        /// <summary>
        /// Reads the countdown file into a map from kingdom StringId to remaining term. A missing
        /// file is created empty first, so a new save returns an empty map. A line whose second
        /// field does not parse as a double is stored as −1.
        /// </summary>
        public static Dictionary<string, double> GetElectionCountdown()
        {
            Dictionary<string, double> result = null;
            SuccessionDefines._dat_filename = Hero.MainHero.Name.ToString() + ".dat";
            if (!Directory.Exists(SuccessionDefines._dat_path))
                if (Directory.CreateDirectory(SuccessionDefines._dat_path) == null)
                    return result;
            if (!File.Exists(SuccessionDefines._dat_path + SuccessionDefines._dat_filename))
            {
                var fs = File.Create(SuccessionDefines._dat_path + SuccessionDefines._dat_filename);
                if (fs == null)
                    return result;
                fs.Close();
            }
            string[] lines = File.ReadAllLines(SuccessionDefines._dat_path + SuccessionDefines._dat_filename);
            
            result = new Dictionary<string, double>();
            foreach (string line in lines)
            {
                string[] splited = line.Split(new char[] {','});
                double counter = -1;
                if (double.TryParse(splited[1], out counter)) {
                    result[splited[0]] = counter;
                }
                else
                {
                    result[splited[0]] = -1;
                }
                
            }

            return result;
        }

        /// <summary>
        /// Overwrites the whole file with one "id,value" line for each kingdom in Kingdom.All that
        /// has an entry in ets. Entries whose StringId matches no current kingdom are dropped.
        /// </summary>
        public static bool ExportElectionCountdowns (Dictionary<string, double> ets)
        {
            SuccessionDefines._dat_filename = Hero.MainHero.Name.ToString() + ".dat";
            if (!Directory.Exists(SuccessionDefines._dat_path))
                if (Directory.CreateDirectory(SuccessionDefines._dat_path) == null)
                    return false;
            if (!File.Exists(SuccessionDefines._dat_path + SuccessionDefines._dat_filename))
            {
                var fs = File.Create(SuccessionDefines._dat_path + SuccessionDefines._dat_filename);
                if (fs == null)
                    return false;
                fs.Close();
            }
            string text = "";
            foreach (Kingdom kingdom in Kingdom.All)
            {
                if (ets.ContainsKey(kingdom.StringId))
                {
                    text += kingdom.StringId + "," + ets[kingdom.StringId].ToString() + "\n";
                }
            }
            File.WriteAllText(SuccessionDefines._dat_path + SuccessionDefines._dat_filename, text );

            return true;
        }

        /// <summary>
        /// Advances every term-limited kingdom's countdown by one step and saves the result. The
        /// StringId entry is checked first, but a StringId entry with term_limit 0 does not block a
        /// positive term_limit on the culture entry.
        /// </summary>
        public static void CheckElectionForKingdoms ()
        {
            Dictionary<string, double> dat = GetElectionCountdown();
            if (dat == null)
                dat = new Dictionary<string, double>();
            foreach (Kingdom kingdom in Kingdom.All)
            {
                bool enable = false;
                double terms = 1000;

                if (SuccessionDefines.successions.ContainsKey(kingdom.StringId) && SuccessionDefines.successions[kingdom.StringId].term_limit > 0)
                {
                    enable = true;
                    terms = SuccessionDefines.successions[kingdom.StringId].term_limit;
                } 
                else if (SuccessionDefines.successions_culture.ContainsKey(kingdom.Culture.StringId) && SuccessionDefines.successions_culture[kingdom.Culture.StringId].term_limit > 0)
                {
                    enable = true;
                    terms = SuccessionDefines.successions_culture[kingdom.Culture.StringId].term_limit;
                }

                if (enable)
                {
                    double election_timer = terms;
                    // A kingdom seen for the first time stores its full term without counting
                    // down. After that, each call subtracts 1/12, so a term_limit of 2 reaches
                    // zero after about 24 more calls, give or take one from rounding of 1/12.
                    if (dat.ContainsKey(kingdom.StringId))
                    {
                        election_timer = dat[kingdom.StringId];
                        election_timer -= 1.0 / 12.0;
                        dat[kingdom.StringId] = election_timer;
                    }
                    else
                    {
                        dat[kingdom.StringId] = election_timer;
                    }

                    // When the countdown reaches zero, the ruler election is added and the
                    // countdown restarts at the full term.
                    if (election_timer <= 0)
                    {
                        kingdom.AddDecision(
                            new KingSelectionKingdomDecision(kingdom.RulingClan, null)
                    , true);
                        dat[kingdom.StringId] = terms;
                    }


                }
            }

            if (!ExportElectionCountdowns(dat))
            {
                InformationManager.DisplayMessage(new InformationMessage("Couldn't save countdown data file! Term limits may not work.", Colors.Red));
            }

        }
    }

    public class console_commands
    {
        /// <summary>
        /// Looks up a kingdom by its exact StringId and adds the same king-selection decision that
        /// term limits use. It ignores the countdown and does not reset the saved value.
        /// </summary>
        [CommandLineFunctionality.CommandLineArgumentFunction("trigger_succession", "succession")]
        public static string TriggerElection_cmd(List<string> strings)
        {

            if ((!CampaignCheats.CheckParameters(strings, 1)) || (CampaignCheats.CheckHelp(strings)))
            {
                return "Usage: trigger_election [kingdom stringID]";
            }

            Kingdom kingdom = (from k in Kingdom.All
                               where k.StringId == strings[0]
                               select k).FirstOrDefault();
            if (kingdom == null)
            {
                return "Invalid kingdom stringID";
            }

            kingdom.AddDecision(
                            new KingSelectionKingdomDecision(kingdom.RulingClan, null)
                    , true);

            return "Succession triggered for " + kingdom.Name;

        }
    }

}
