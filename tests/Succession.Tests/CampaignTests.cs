/*
 * Runs the succession mod against small campaigns built by Host. Each test starts a fresh campaign
 * and creates kingdoms and clans with set troop counts, relations, gold and settlements. It then
 * either reads the game's king-selection decision directly, through its candidates and merits, or
 * drives deaths, weekly ticks, resolved decisions and console commands. It checks which clan ends
 * up ruling. Candidate lists are read through the decision's non-public King field.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Fasterflect;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Election;
using TaleWorlds.Library;
using Xunit;

namespace Succession.Tests
{
    /// <summary>
    /// Joins the Host collection, whose definition turns off parallel runs, because every test
    /// replaces the static campaign, the console output and the static SuccessionDefines settings
    /// and data files.
    /// </summary>
    [Collection("Host")]
    public class CampaignTests
    {
        /// <summary>
        /// Maps each initial outcome of a fresh king-selection decision, proposed by the ruling
        /// clan, to the clan of the hero in its King field. The order is kept, so tests can assert
        /// the ranking.
        /// </summary>
        static List<Clan> Candidates(Kingdom kingdom) =>
            new KingSelectionKingdomDecision(kingdom.RulingClan).DetermineInitialCandidates().Select(o => ((Hero)o.GetFieldValue("King")).Clan).ToList();

        /// <summary>
        /// Returns the merit one voter clan gives to the outcome whose king belongs to the
        /// candidate clan. Single throws if the candidate is missing from the initial outcomes or
        /// appears twice.
        /// </summary>
        static float Merit(Clan voter, Clan candidate)
        {
            var decision = new KingSelectionKingdomDecision(voter.Kingdom.RulingClan);
            return decision.CalculateMeritOfOutcomeForClan(voter, decision.DetermineInitialCandidates().Single(o => ((Hero)o.GetFieldValue("King")).Clan == candidate));
        }

        [Fact]
        public void ElectionTakesTheThreeStrongestClansByLawAndTheModsMerits()
        {
            Campaign campaign = Host.Start();
            Kingdom kingdom = Host.Kingdom("empire_w");
            // The first clan created becomes the ruling clan; with only 10 troops it is expected
            // to fall outside the three candidates.
            Host.Clan(kingdom, "ruling", 10);
            Clan strongest = Host.Clan(kingdom, "strongest", 200), second = Host.Clan(kingdom, "second", 100), liked = Host.Clan(kingdom, "liked", 50);
            // This clan has the most troops but is a mercenary, and it is expected to be left out
            // of the candidates.
            Host.Clan(kingdom, "mercenary", 500).IsUnderMercenaryService = true;
            // Every leader, including the liked clan's own, gets relation 50 toward the liked
            // leader. The expected list still follows troop order.
            foreach (Clan clan in kingdom.Clans)
                clan.Leader.SetRelation(liked.Leader, 50);

            Assert.Equal(new[] { strongest, second, liked }, Candidates(kingdom));
            // Resolving the decision runs the vote, and the clan with the most troops is expected
            // to win despite the liked clan's relations.
            kingdom.AddDecision(new KingSelectionKingdomDecision(kingdom.RulingClan), true);
            campaign.ResolveDecisions();
            Assert.Equal(strongest, kingdom.RulingClan);

            //  the merits stay votes when all clans are equally strong, and for a clan of negative strength (Senate)
            Kingdom equal = Host.Kingdom("equal", "khuzait"), senate = Host.Kingdom("empire");
            // Two clans with equal troops; the first one created rules.
            Clan first = Host.Clan(equal, "first", 50), other = Host.Clan(equal, "other", 50);
            // Clans without troops in a kingdom of empire culture, whose law ModuleTests expects
            // to be SenateElective.
            Clan senator = Host.Clan(senate, "senator"), poor = Host.Clan(senate, "poor"), critic = Host.Clan(senate, "critic");
            other.Leader.SetRelation(first.Leader, -10);
            senator.Influence = 100;
            senator.Leader.SetRelation(poor.Leader, 20);
            critic.Leader.SetRelation(poor.Leader, -10);
            // Expected merits, in order: the first clan for itself, the other clan (relation -10
            // toward first) for first, and the critic (relation -10 toward poor) for poor.
            Assert.Equal((8f, -3f, -3f), (Merit(first, first), Merit(other, first), Merit(critic, poor)));
        }

        [Fact]
        public void ElectionFallsBackToMilitaryOrToTheGamesOwnCandidates()
        {
            Host.Start();
            // An aserai kingdom whose ruling clan has by far the most troops.
            Kingdom hereditary = Host.Kingdom("hereditary", "aserai");
            Host.Clan(hereditary, "ruling", 300);
            Clan[] clans = { Host.Clan(hereditary, "a", 10), Host.Clan(hereditary, "b", 20), Host.Clan(hereditary, "c", 30) };
            // While the ruling clan stands, it is expected to be the only candidate.
            Assert.Equal(new[] { hereditary.RulingClan }, Candidates(hereditary));
            hereditary.RulingClan.IsEliminated = true;
            // Once it is eliminated, the remaining clans are expected in descending troop order:
            // c, then b, then a.
            Assert.Equal(clans.Reverse(), Candidates(hereditary));

            Kingdom lawless = Host.Kingdom("lawless", "nord");
            clans = new[] { Host.Clan(lawless, "d", 10), Host.Clan(lawless, "e", 20), Host.Clan(lawless, "f", 30), Host.Clan(lawless, "g", 40) };
            List<Clan> candidates = null;
            // Building candidates for a nord kingdom is expected to print the not-found message.
            // Host.Output captures console output and restores the previous writer even if the
            // lambda throws.
            Assert.Contains("Didn't find stringID!", Host.Output(() => candidates = Candidates(lawless)));
            // All four clans come back in creation order, not ranked by troops and not cut to
            // three.
            Assert.Equal(clans, candidates);
        }

        [Fact]
        public void EachLawRanksAndAdmitsClansByItsOwnRule()
        {
            Host.Start();
            Kingdom kingdom = Host.Kingdom("laws");
            // Ruling has 100 troops, rich 20 and landless none; below, only ruling owns a town and
            // only rich owns a village.
            Clan ruling = Host.Clan(kingdom, "ruling", 100), rich = Host.Clan(kingdom, "rich", 20), landless = Host.Clan(kingdom, "landless");
            // Ruling's morale is set to half of the 1 that Host gives every party.
            ruling.Leader.PartyBelongedTo.Morale = 0.5f;
            ruling.Gold = 1000; rich.Gold = 5000;
            ruling.Influence = 100; rich.Influence = 50;
            ruling.Leader.SetRelation(rich.Leader, 20);
            new Settlement("town", ruling) { Town = new Town { Loyalty = 50, Prosperity = 2000 } };
            // A notable with power 100 who likes the rich leader and dislikes the ruling leader,
            // placed in rich's village.
            var notable = new Hero("notable", "notable", null, 50) { Power = 100 };
            notable.SetRelation(rich.Leader, 10);
            notable.SetRelation(ruling.Leader, -10);
            new Settlement("village", rich) { Village = new Village { Hearth = 300 }, Notables = { notable } };

            // Each eligibility check takes the ruling clan as its second argument. Inheritance
            // admits the ruling clan itself, while Hereditary rejects rich.
            Assert.Equal((100f, 20f, true, false), (new Hereditary().Strength(ruling), new Inheritance().Strength(rich), new Inheritance().Elegibility(ruling, ruling), new Hereditary().Elegibility(rich, ruling)));
            Assert.Equal((50f, 20f, true), (new Military().Strength(ruling), new Military().Strength(rich), new Military().Elegibility(landless, ruling)));
            Assert.Equal((3000f, 5000f, true, false), (new Oligarchical().Strength(ruling), new Oligarchical().Strength(rich), new Oligarchical().Elegibility(ruling, ruling), new Oligarchical().Elegibility(rich, ruling)));
            // Landowning expects zero strength for the town-owning ruling clan and 1000 for rich,
            // and it rejects the landless clan.
            Assert.Equal((0f, 1000f, true, false), (new LandowningElective().Strength(ruling), new LandowningElective().Strength(rich), new LandowningElective().Elegibility(rich, ruling), new LandowningElective().Elegibility(landless, ruling)));
            // Senate strength can be negative, as for rich, yet the landless clan is still
            // admitted.
            Assert.Equal((0f, -1000f, true), (new SenateElective().Strength(ruling), new SenateElective().Strength(rich), new SenateElective().Elegibility(landless, ruling)));
            // The expected rich strength is the float expression 100000f / 3 + 300, compared
            // exactly.
            Assert.Equal((100100f, 100000f / 3 + 300, true), (new PlebianElective().Strength(ruling), new PlebianElective().Strength(rich), new PlebianElective().Elegibility(landless, ruling)));
        }

        [Fact]
        public void InheritanceHandsTheThroneToTheEldestAdultChild()
        {
            Campaign campaign = Host.Start();
            Kingdom kingdom = Host.Kingdom("vlandia", "vlandia");
            // Royal is the ruling clan; other has more troops.
            Clan royal = Host.Clan(kingdom, "royal", 100), other = Host.Clan(kingdom, "other", 200);
            // Creates a hero of the given age in the given clan and adds them to the current
            // ruler's children.
            Hero Child(string id, Clan clan, float age) { var child = new Hero(id, id, clan, age); kingdom.Ruler.Children.Add(child); return child; }
            Child("young", royal, 12); Child("son", royal, 20);
            Hero daughter = Child("daughter", royal, 25);
            // The oldest child belongs to another clan and two royal children are younger, so the
            // expected heir is the 25-year-old daughter.
            Child("married", other, 30);

            // Death by old age is expected to make the daughter leader of royal at once, before
            // any decision resolves.
            KillCharacterAction.ApplyByOldAge(kingdom.Ruler);
            Assert.Equal(daughter, royal.Leader);
            campaign.ResolveDecisions();
            Assert.Equal(daughter, kingdom.Ruler);

            // The new ruler's only child, 18, is in the other clan. Her death is expected to move
            // the ruling clan to other.
            daughter.Children.Add(new Hero("grandson", "grandson", other, 18));
            KillCharacterAction.ApplyByOldAge(daughter);
            Assert.Equal(other, kingdom.RulingClan);
            campaign.ResolveDecisions();
            Assert.Equal(other.Leader, kingdom.Ruler);
        }

        [Fact]
        public void TermLimitsCallAnElectionWhenTheTermRunsOut()
        {
            Campaign campaign = Host.Start();
            Kingdom empire = Host.Kingdom("empire");
            campaign.PlayerClan = Host.Clan(empire, "term", 10);
            string dat = SuccessionDefines._dat_path + "term leader.dat";
            // Removes any file from an earlier run so the term count starts from nothing. The name
            // comes from the player leader, "term leader".
            File.Delete(dat);

            // Twelve weekly ticks stay within the term, so no decision may open.
            for (int week = 1; week <= 12; week++)
            {
                CampaignEvents.WeeklyTickEvent.Invoke();
                Assert.Empty(empire.UnresolvedDecisions);
            }
            // The file holds the kingdom id and a fractional value, compared as exact text.
            Assert.Equal("empire,0.08333333333333325\n", File.ReadAllText(dat));
            // The thirteenth tick is expected to open exactly one election and to store 1.
            CampaignEvents.WeeklyTickEvent.Invoke();
            Assert.Single(empire.UnresolvedDecisions);
            Assert.Equal("empire,1\n", File.ReadAllText(dat));
        }

        [Fact]
        public void DiscontentClansRebelPastTheThreshold()
        {
            Campaign campaign = Host.Start();
            Kingdom kingdom = Host.Kingdom("banu", "aserai");   //  Hereditary: rebel_discontent 30
            // Troops: ruling 100, strong 80, weak 20, and the player clan 10.
            Clan ruling = Host.Clan(kingdom, "ruling", 100), strong = Host.Clan(kingdom, "strong", 80), weak = Host.Clan(kingdom, "weak", 20);
            campaign.PlayerClan = Host.Clan(kingdom, "player", 10);
            // Sets the strong, weak and player leaders' relation to the ruling leader. The ruling
            // clan then calls a king election, and it is resolved.
            void Election(int relation)
            {
                strong.Leader.SetRelation(ruling.Leader, relation);
                weak.Leader.SetRelation(ruling.Leader, relation);
                campaign.PlayerClan.Leader.SetRelation(ruling.Leader, relation);
                kingdom.AddDecision(new KingSelectionKingdomDecision(ruling), true);
                campaign.ResolveDecisions();
            }

            Election(-10);
            // Single requires Kingdom.All to hold only this campaign's kingdom.
            Assert.Single(Kingdom.All);
            Assert.Null(InformationManager.OpenInquiry);

            // At -20 the strong and weak clans are expected to split off as "Banu Rebels", named
            // after the kingdom.
            Election(-20);
            Kingdom rebels = Kingdom.All.Single(k => k.Name.ToString() == "Banu Rebels");
            Assert.Equal(strong, rebels.RulingClan);
            // The player clan stays out of the rebel kingdom until it answers the inquiry.
            Assert.Equal(new[] { strong, weak }, rebels.Clans);
            Assert.True(rebels.IsAtWarWith(kingdom));
            Assert.Equal("Rebels with a Cause", InformationManager.OpenInquiry.TitleText);
            // Accepting the inquiry moves the player clan into the rebels.
            InformationManager.AnswerInquiry(true);
            Assert.Equal(rebels, campaign.PlayerClan.Kingdom);
        }

        [Fact]
        public void ConsoleCommandTriggersSuccession()
        {
            Campaign campaign = Host.Start();
            Kingdom kingdom = Host.Kingdom("empire_w");
            Host.Clan(kingdom, "ruling", 10);
            Clan strongest = Host.Clan(kingdom, "strongest", 100);
            // Finds the command by its attribute across all types of the mod's assembly. Single
            // fails if no method, or more than one, carries that parent and name.
            MethodInfo command = typeof(SubModule).Assembly.GetTypes().SelectMany(t => t.GetMethods())
                .Single(m => m.GetCustomAttribute<CommandLineFunctionality.CommandLineArgumentFunction>() is { ParentName: "succession", Name: "trigger_succession" });
            // Invokes the static command with its arguments as a List<string> and returns its
            // reply string.
            string Run(params string[] args) => (string)command.Invoke(null, new object[] { args.ToList() });

            Assert.Equal("Usage: trigger_election [kingdom stringID]", Run());
            Assert.Equal("Usage: trigger_election [kingdom stringID]", Run("help"));
            Assert.Equal("Invalid kingdom stringID", Run("nowhere"));
            // The reply uses the display name, which Host.Kingdom builds by capitalising the id.
            Assert.Equal("Succession triggered for Empire_w", Run("empire_w"));
            // The command only starts the succession; resolving it is expected to crown the clan
            // with the most troops.
            campaign.ResolveDecisions();
            Assert.Equal(strongest, kingdom.RulingClan);
        }
    }
}
