/*
 * Defines the succession rules as subclasses of an abstract SuccessionType. Each subclass supplies
 * a Strength score for a clan and an Elegibility test against the ruling clan. Every instance also
 * carries a term limit and a rebel discontent value; the constructors set a per-type discontent,
 * and populate_succession may overwrite both from XML. The strength formulas draw on the diplomacy
 * model's clan strength, party rosters, wealth, notable relations, influence and settlement
 * loyalty.
 */
using System;
using System.Linq;
using TaleWorlds.CampaignSystem;

namespace Succession
{
    public abstract class SuccessionType
    {
        //  =============================================================================
        public abstract float Strength(Clan c);
        /// <summary>
        /// Takes the clan being tested and the ruling clan; among the shown types, only Hereditary
        /// and Inheritance use the second argument.
        /// </summary>
        public abstract bool Elegibility(Clan c, Clan ruler);
        //  =============================================================================
        public float term_limit = -1;
        /// <summary>
        /// Base value; every subclass here except RitualCombat replaces it in its constructor.
        /// </summary>
        public float rebel_discontent = 1000;
    }
	
	//  =============================================================================
    //  =============================================================================
	public class Hereditary : SuccessionType
	{
		//  =============================================================================
        public override float Strength(Clan c)
        {
            return Campaign.Current.Models.DiplomacyModel.GetClanStrength(c);
        }
		//  =============================================================================
        public override bool Elegibility(Clan c, Clan ruler)
        {
			// Only the ruling clan itself is eligible, compared by reference.
			return c == ruler;
        }
		//  =============================================================================
		public Hereditary() { rebel_discontent = 30; }
	}

	//  =============================================================================
    //  =============================================================================
    public class Inheritance : SuccessionType
    {
		//  =============================================================================
		public override float Strength(Clan c)
        {
			return Campaign.Current.Models.DiplomacyModel.GetClanStrength(c);
        }
		//  =============================================================================
		public override bool Elegibility(Clan c, Clan ruler)
		{
			// Same strength and eligibility rules as Hereditary; HeroKilled tells the two apart
			// only by exact type.
			return c == ruler;
		}
		//  =============================================================================
		public Inheritance() { rebel_discontent = 30; }
	}

	//  =============================================================================
    //  =============================================================================
    public class Military : SuccessionType
    {
        //  =============================================================================
        public override float Strength(Clan c)
        {
            float result = 0;
			foreach (Hero hero in c.Heroes)
			{
                if (hero.IsPartyLeader)
                {
                    // Each party led by a clan hero adds its member roster's Count times the
                    // party's morale; for example, a Count of 10 at morale 50 adds 500.
                    result += hero.PartyBelongedTo.MemberRoster.Count * hero.PartyBelongedTo.Morale;
                }
			}
            return result;
        }
        //  =============================================================================
        public override bool Elegibility(Clan c, Clan ruler)
        {
            return true;
        }
		//  =============================================================================
		public Military() { rebel_discontent = 40; }
	}

	//  =============================================================================
    //  =============================================================================
    public class Oligarchical : SuccessionType
    {
        //  =============================================================================
        public override float Strength(Clan c)
        {
            float result = 0;
            // Gold plus the prosperity of every owned settlement that is not a village; for
            // example, 10000 gold and a town of prosperity 4000 give 14000.
            result += c.Gold;
            foreach (Settlement s in c.Settlements)
            {
                if (!s.IsVillage)
                {
                    result += s.Prosperity;
                }
            }
            return result;
        }
        //  =============================================================================
        public override bool Elegibility(Clan c, Clan ruler)
        {
            // A clan is eligible as soon as it owns one town; castles or villages alone are not
            // enough.
            foreach (Settlement s in c.Settlements)
            {
                if (s.IsTown)
                {
                    return true;
                }
            }
            return false;
        }
		//  =============================================================================
		public Oligarchical() { rebel_discontent = 30; }
	}

	//  =============================================================================
    //  =============================================================================
    public class LandowningElective : SuccessionType
    {
        //  =============================================================================
        public override float Strength(Clan c)
        {
            float result = 0;
            foreach (Settlement s in c.Settlements)
            {
                foreach (Hero h in s.Notables)
                {
                    // Each notable in the clan's settlements adds their relation to the clan
                    // leader times their power, so notables who dislike the leader subtract. For
                    // example, relation 20 at power 100 adds 2000, and relation -10 at power 50
                    // removes 500.
                    result += h.GetRelation(c.Leader) * h.Power;
                }
            }
            return result;
        }
        //  =============================================================================
        public override bool Elegibility(Clan c, Clan ruler)
        {
            // Owning any settlement, a village included, makes a clan eligible.
            return c.Settlements.Count > 0;
        }
		//  =============================================================================
		public LandowningElective() { rebel_discontent = 75; }
	}

	//  =============================================================================
    //  =============================================================================
    public class SenateElective : SuccessionType
    {
        //  =============================================================================
        public override float Strength(Clan c)
        {
            float result = 0;
            foreach (Clan other in c.Kingdom.Clans)
            {
                // Min caps the factor at zero, so only clans with more influence than c
                // contribute, and c itself adds zero. With c at 100 influence, a clan at 300 with
                // relation 10 gives 10 × -200 = -2000, so goodwill from more influential clans
                // lowers the score and hostility raises it.
                float overbalance = c.Influence - other.Influence;
                result += other.GetRelationWithClan(c) * Math.Min(0, overbalance);
            }
            return result;
        }
        //  =============================================================================
        public override bool Elegibility(Clan c, Clan ruler)
        {
            return true;
        }
		//  =============================================================================
		public SenateElective() { rebel_discontent = 50; }
	}

    //  =============================================================================
    //  =============================================================================
    public class PlebianElective : SuccessionType
    {
        //  =============================================================================
        public override float Strength(Clan c)
        {
			float result = 0;
			// Divides what other clans' settlements contribute, spreading their weight across all
			// clans of the kingdom.
			int num_clans = c.Kingdom.Clans.Count;

			foreach (Settlement set in c.Kingdom.Settlements)
			{
				//  Granting own clan bonus for towns loyal to them - encourage vassals to return control to sovereign
				if (set.OwnerClan == c)
				{
					// Castles are neither towns nor villages, so they add nothing in either
					// branch.
					if (set.IsTown)
					{
						// For example, loyalty 80 and prosperity 5000 add 400000.
						result += set.Town.Loyalty * set.Town.Prosperity;
					}
					else if (set.IsVillage)
					{
						foreach (Hero n in set.Notables)
						{
							//  Only add up if the notable likes the clan leader
							if (n.GetRelation(c.Leader) > 0)
							{
								// Each friendly notable adds an equal share of the village's
								// hearth; with hearth 300 and three notables, two of whom like the
								// leader, 200 is added.
								result += set.Village.Hearth / set.Notables.Count;
							}
						}
					}
				}
				//  Other clans provide bonus by opposing loyalty or favoring kingdom authorities
				else
				{
					if (set.IsTown)
					{
						// Low loyalty in another clan's town raises c's score; loyalty 60,
						// prosperity 5000 and five clans add 40 × 5000 / 5 = 40000.
						result += (100 - set.Town.Loyalty) * set.Town.Prosperity/num_clans;
					}
					else if (set.IsVillage)
					{
						foreach (Hero n in set.Notables)
						{
							if (n.GetRelation(c.Leader) < 0)
							{
								// Mirrors the owned-village rule, but counts notables who dislike
								// the leader and divides again by the clan count.
								result += set.Village.Hearth / set.Notables.Count/num_clans;
							}
						}
					}
				}
			}

			return result;
        }
        //  =============================================================================
        public override bool Elegibility(Clan c, Clan ruler)
        {
            return true;
        }
		//  =============================================================================
		public PlebianElective() { rebel_discontent = 75; }
	}
	//  =============================================================================
    //  =============================================================================
    public class RitualCombat : SuccessionType
    {
        //  =============================================================================
        public override float Strength(Clan c)
        {
            // Every clan gets the same score, so strength never separates candidates.
            return 1;
        }
        //  =============================================================================
        public override bool Elegibility(Clan c, Clan ruler)
        {
            // This class has no constructor, so rebel_discontent stays at the base value of 1000.
            return true;
        }
    }
}
