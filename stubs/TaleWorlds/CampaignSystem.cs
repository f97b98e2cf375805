//  Stand-in for the game's TaleWorlds.CampaignSystem (with .Actions and .Election): the campaign world that
//  the mod reads and changes, its events and its king elections, plus what the host needs to build and drive it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TaleWorlds.Core;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Election;

namespace TaleWorlds.CampaignSystem
{
    //  holds the world: a new Campaign is a clean one
    public class Campaign : GameType
    {
        public static Campaign Current { get; private set; }
        public GameModels Models { get; } = new GameModels();
        public KingdomManager KingdomManager { get; } = new KingdomManager();
        public Clan PlayerClan;
        public double Hours = 12;   //  the clock, which the host advances
        internal readonly List<Kingdom> Kingdoms = new();
        internal readonly List<Clan> Clans = new();
        internal readonly List<Hero> Heroes = new();
        internal readonly List<Settlement> Settlements = new();
        internal readonly Dictionary<(Hero, Hero), int> Relations = new();
        internal readonly HashSet<(Kingdom, Kingdom)> Wars = new();

        public Campaign()
        {
            Current = this;
            CampaignEvents.Reset();
        }

        //  host side: the game runs an election for each unresolved decision
        public void ResolveDecisions()
        {
            // Only the host calls this. Each queued decision is settled at once by the highest
            // merit summed over clans that are neither mercenaries nor eliminated, and the first
            // candidate wins ties. In the game, an election instead has clans back outcomes and
            // spend influence, and the player can vote.
            foreach (Kingdom kingdom in Kingdoms.ToList())
            {
                while (kingdom.UnresolvedDecisions.Count > 0)
                {
                    KingdomDecision decision = kingdom.UnresolvedDecisions[0];
                    kingdom.UnresolvedDecisions.RemoveAt(0);
                    List<Clan> voters = decision.Kingdom.Clans.Where(c => !c.IsUnderMercenaryService && !c.IsEliminated).ToList();
                    DecisionOutcome chosen = decision.DetermineInitialCandidates().ToList()
                        .OrderByDescending(o => voters.Sum(c => decision.CalculateMeritOfOutcomeForClan(c, o))).FirstOrDefault();
                    if (chosen == null)
                        continue;
                    decision.ApplyChosenOutcome(chosen);
                    CampaignEvents.KingdomDecisionConcluded.Invoke(decision, chosen, Clan.PlayerClan?.Kingdom == decision.Kingdom);
                }
            }
        }
    }

    public class GameModels
    {
        public DiplomacyModel DiplomacyModel { get; } = new DiplomacyModel();
    }

    public class DiplomacyModel
    {
        //  the troops in the parties that the clan's heroes lead
        public float GetClanStrength(Clan clan) => clan.Heroes.Where(h => h.IsPartyLeader).Sum(h => h.PartyBelongedTo.MemberRoster.Count);
    }

    public class KingdomManager
    {
        public void CreateKingdom(TextObject kingdomName, TextObject informalName, CultureObject culture, Clan founder, List<PolicyObject> initialPolicies = null)
        {
            Kingdom kingdom = new Kingdom(kingdomName.ToString().ToLower().Replace(' ', '_'), kingdomName.ToString(), culture) { RulingClan = founder };
            kingdom.ActivePolicies.AddRange(initialPolicies ?? new List<PolicyObject>());
            founder.Kingdom = kingdom;
        }
    }

    public class CultureObject : MBObjectBase
    {
        public CultureObject(string stringId) { StringId = stringId; }
    }

    public class PolicyObject : MBObjectBase { }

    public class TraitObject : MBObjectBase { }

    public static class DefaultTraits
    {
        public static readonly TraitObject Authoritarian = new TraitObject { StringId = "Authoritarian" }, Oligarchic = new TraitObject { StringId = "Oligarchic" };
    }

    public class Kingdom : MBObjectBase
    {
        public static List<Kingdom> All => Campaign.Current.Kingdoms;
        public TextObject Name;
        public CultureObject Culture;
        public Clan RulingClan { get; set; }
        public Hero Ruler => RulingClan?.Leader;
        public List<Clan> Clans => Campaign.Current.Clans.Where(c => c.Kingdom == this).ToList();
        public List<Settlement> Settlements => Clans.SelectMany(c => c.Settlements).ToList();
        public List<PolicyObject> ActivePolicies = new();
        public List<KingdomDecision> UnresolvedDecisions = new();

        public Kingdom(string stringId, string name, CultureObject culture)
        {
            StringId = stringId; Name = new TextObject(name); Culture = culture;
            All.Add(this);
        }

        /// <summary>
        /// ignoreInfluenceCost is ignored and nothing is charged: the decision only waits for
        /// ResolveDecisions, whereas the game takes the proposing clan's influence cost unless that
        /// flag is set.
        /// </summary>
        public void AddDecision(KingdomDecision kingdomDecision, bool ignoreInfluenceCost = false) => UnresolvedDecisions.Add(kingdomDecision);

        public bool IsAtWarWith(Kingdom other) => Campaign.Current.Wars.Contains((this, other)) || Campaign.Current.Wars.Contains((other, this));
    }

    public class Clan : MBObjectBase
    {
        public static Clan PlayerClan => Campaign.Current.PlayerClan;
        public TextObject Name;
        public Hero Leader;
        public Kingdom Kingdom;
        public bool IsUnderMercenaryService, IsEliminated;
        public int Gold;
        public float Influence;
        public List<Hero> Heroes => Campaign.Current.Heroes.Where(h => h.Clan == this).ToList();
        public List<Settlement> Settlements => Campaign.Current.Settlements.Where(s => s.OwnerClan == this).ToList();

        public Clan(string stringId, string name, Kingdom kingdom)
        {
            StringId = stringId; Name = new TextObject(name); Kingdom = kingdom;
            Campaign.Current.Clans.Add(this);
        }

        public int GetRelationWithClan(Clan other) => Leader == null || other?.Leader == null ? 0 : Leader.GetRelation(other.Leader);
    }

    public class Hero : MBObjectBase
    {
        public static Hero MainHero => Clan.PlayerClan.Leader;
        public TextObject Name;
        public Clan Clan;
        public bool IsAlive = true;
        public float Age, Power;
        public List<Hero> Children = new();
        public MobileParty PartyBelongedTo;
        public bool IsPartyLeader => PartyBelongedTo != null;
        public Dictionary<TraitObject, int> Traits = new();

        public Hero(string stringId, string name, Clan clan, float age)
        {
            StringId = stringId; Name = new TextObject(name); Clan = clan; Age = age;
            Campaign.Current.Heroes.Add(this);
        }

        public int GetRelation(Hero otherHero) => Campaign.Current.Relations.TryGetValue((this, otherHero), out int relation) ? relation : 0;

        //  host side, and ChangeRelationAction: relations are symmetric, -100..100
        public void SetRelation(Hero otherHero, int value) =>
            Campaign.Current.Relations[(this, otherHero)] = Campaign.Current.Relations[(otherHero, this)] = Math.Max(-100, Math.Min(100, value));

        public int GetTraitLevel(TraitObject trait) => Traits.TryGetValue(trait, out int level) ? level : 0;
    }

    public class TroopRoster
    {
        public int Count;
    }

    public class MobileParty
    {
        public TroopRoster MemberRoster = new();
        public float Morale;
    }

    public class Settlement : MBObjectBase
    {
        public Clan OwnerClan;
        public Town Town;
        public Village Village;
        public List<Hero> Notables = new();
        public bool IsTown => Town != null;
        public bool IsVillage => Village != null;
        public float Prosperity => Town?.Prosperity ?? 0;

        public Settlement(string stringId, Clan ownerClan)
        {
            StringId = stringId; OwnerClan = ownerClan;
            Campaign.Current.Settlements.Add(this);
        }
    }

    public class Town
    {
        public float Loyalty, Prosperity;
    }

    public class Village
    {
        public float Hearth;
    }

    public struct CampaignTime
    {
        readonly double _hours;
        CampaignTime(double hours) { _hours = hours; }
        public static CampaignTime Now => new CampaignTime(Campaign.Current.Hours);
        public bool IsNightTime => _hours % 24 < 6 || _hours % 24 >= 20;
    }

    //  listeners, and Invoke for the host to fire the event
    public class MbEvent<TAction> where TAction : Delegate
    {
        readonly List<TAction> _listeners = new();
        public void AddNonSerializedListener(object owner, TAction action) => _listeners.Add(action);
        public void Invoke(params object[] args) => _listeners.ToList().ForEach(l => l.DynamicInvoke(args));
    }

    public static class CampaignEvents
    {
        public static MbEvent<Action<Hero, Hero, KillCharacterAction.KillCharacterActionDetail, bool>> BeforeHeroKilledEvent { get; private set; }
        public static MbEvent<Action> WeeklyTickEvent { get; private set; }
        public static MbEvent<Action<KingdomDecision, DecisionOutcome, bool>> KingdomDecisionConcluded { get; private set; }

        internal static void Reset()
        {
            BeforeHeroKilledEvent = new(); WeeklyTickEvent = new(); KingdomDecisionConcluded = new();
        }
    }

    public static class CampaignCheats
    {
        public static bool CheckParameters(List<string> strings, int parameterCount) => strings.Count == parameterCount;
        public static bool CheckHelp(List<string> strings) => strings.Count > 0 && strings[0].ToLower() == "help";
    }
}

namespace TaleWorlds.CampaignSystem.Actions
{
    public static class KillCharacterAction
    {
        public enum KillCharacterActionDetail { None, Murdered, DiedOfOldAge, DiedInBattle, Executed }

        //  host side: fires BeforeHeroKilledEvent, then the hero is dead
        public static void ApplyByOldAge(Hero victim, bool showNotification = true)
        {
            CampaignEvents.BeforeHeroKilledEvent.Invoke(victim, null, KillCharacterActionDetail.DiedOfOldAge, showNotification);
            // Only IsAlive changes here, and no event follows the death, whereas the game also
            // fires HeroKilledEvent once the hero is dead.
            victim.IsAlive = false;
        }
    }

    public static class ChangeKingdomAction
    {
        public static void ApplyByLeaveWithRebellionAgainstKingdom(Clan clan, Kingdom newKingdom, bool showNotification = true) => clan.Kingdom = null;
        public static void ApplyByJoinToKingdom(Clan clan, Kingdom newKingdom, bool showNotification = true) => clan.Kingdom = newKingdom;
    }

    public static class ChangeRelationAction
    {
        public static void ApplyRelationChangeBetweenHeroes(Hero hero, Hero gainedRelationWith, int relationChange, bool showQuickNotification = true) =>
            hero.SetRelation(gainedRelationWith, hero.GetRelation(gainedRelationWith) + relationChange);
    }

    public static class GainKingdomInfluenceAction
    {
        public static void ApplyForClanSupport(Hero hero) => hero.Clan.Influence += 10;
    }

    public static class DeclareWarAction
    {
        public static void ApplyDeclareWarForThrone(Kingdom faction1, Kingdom faction2) => Campaign.Current.Wars.Add((faction1, faction2));
    }

    public static class ChangeClanLeaderAction
    {
        public static void ApplyWithSelectedNewLeader(Clan clan, Hero newLeader) => clan.Leader = newLeader;
    }
}

namespace TaleWorlds.CampaignSystem.Election
{
    public abstract class DecisionOutcome { }

    public abstract class KingdomDecision
    {
        public Kingdom Kingdom { get; }
        protected KingdomDecision(Clan proposerClan) { Kingdom = proposerClan.Kingdom; }
        public abstract IEnumerable<DecisionOutcome> DetermineInitialCandidates();
        public abstract float CalculateMeritOfOutcomeForClan(Clan clan, DecisionOutcome candidateOutcome);
        public abstract void ApplyChosenOutcome(DecisionOutcome chosenOutcome);
    }

    public class KingSelectionKingdomDecision : KingdomDecision
    {
        readonly Clan _clanToExclude;

        public KingSelectionKingdomDecision(Clan proposerClan, Clan clanToExclude = null) : base(proposerClan) { _clanToExclude = clanToExclude; }

        //  the game's own rule: the leaders of the kingdom's clans
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override IEnumerable<DecisionOutcome> DetermineInitialCandidates() =>
            Kingdom.Clans.Where(c => c != _clanToExclude && c.Leader != null).Select(c => new KingSelectionDecisionOutcome(c.Leader)).ToList();

        //  the game's own rule: the clan's relation with the candidate's clan
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override float CalculateMeritOfOutcomeForClan(Clan clan, DecisionOutcome candidateOutcome) =>
            clan.GetRelationWithClan(((KingSelectionDecisionOutcome)candidateOutcome).King.Clan);

        public override void ApplyChosenOutcome(DecisionOutcome chosenOutcome) => Kingdom.RulingClan = ((KingSelectionDecisionOutcome)chosenOutcome).King.Clan;

        class KingSelectionDecisionOutcome : DecisionOutcome
        {
            public Hero King;
            public KingSelectionDecisionOutcome(Hero king) { King = king; }
        }
    }
}
