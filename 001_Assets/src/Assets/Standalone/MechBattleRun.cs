/*
 * Holds one slot's battle results (kills, captures, damage) together with the HangarProfile its
 * equipment is read from. Better orders two runs. Stars and Maxed defer to the profile unless
 * StarsOverride is positive. The weapon properties pick rocket first, then storm, then a default
 * weapon chosen by slot number: slots 1 and 3, slot 2, or any other.
 */
using System;

// Equipment and results recorded for one slot in a battle.
public sealed class MechBattleRun {
	public int Slot;
	public int Kills, Captures, StarsOverride;
	public bool MaxedOverride;
	public long Damage;
	public HangarProfile Profile;

	public MechBattleRun Copy () {
		// The profile is duplicated through its own Copy, so the new run does not share that
		// reference.
		return new MechBattleRun { Slot = Slot, Kills = Kills, Captures = Captures, Damage = Damage, Profile = Profile.Copy(), StarsOverride = StarsOverride, MaxedOverride = MaxedOverride };
	}

	// Preference order: more kills, then more damage, then more captures.
	public static bool Better (MechBattleRun a, MechBattleRun b) {
		// A null a is never better, and a non-null a beats a null b. Runs tied on all three counts
		// give false both ways.
		return a != null && (b == null || a.Kills > b.Kills || a.Kills == b.Kills && (a.Damage > b.Damage || a.Damage == b.Damage && a.Captures > b.Captures));
	}

	public int Stars {
		// A positive override replaces both Stars and Maxed. Zero or less falls back to the
		// profile.
		get { return StarsOverride > 0 ? StarsOverride : Profile.MechStars(Slot); }
	}

	public bool Maxed {
		get { return StarsOverride > 0 ? MaxedOverride : Profile.MechMaxed(Slot); }
	}

	public string WeaponName {
		get {
			if (Profile.UsesRocket(Slot)) return "ROCKET LUNCHER";
			if (Profile.UsesStorm(Slot)) return "STAR BREAKER";
			return Slot == 1 || Slot == 3 ? "GEMELAS" : Slot == 2 ? "NÉMESIS" : "RADIOACTIVAS";
		}
	}

	public int WeaponEnergy {
		get {
			// Slot 2 without rocket or storm has a fixed energy of 12, and other slots outside 1
			// to 3 have 16.
			return Profile.UsesRocket(Slot) ? Profile.RocketEnergy(Slot) : Profile.UsesStorm(Slot) ? Profile.StormEnergy(Slot) : Slot == 1 || Slot == 3 ? Profile.GemelasEnergy(Slot) : Slot == 2 ? 12 : 16;
		}
	}

	public int WeaponStars {
		get {
			return Profile.UsesRocket(Slot) ? Profile.RocketStars(WeaponEnergy) : Profile.UsesStorm(Slot) ? Profile.StormRank(WeaponEnergy) : Slot == 1 || Slot == 3 ? Profile.GemelasStars(Slot) : Slot == 2 ? Math.Max(1, Profile.NemesisRank(12)) : 5;
		}
	}

	public bool WeaponMaxed {
		get {
			// The slot 2 and other default weapons never report maxed.
			return Profile.UsesRocket(Slot) ? Profile.RocketMaxed(WeaponEnergy) : Profile.UsesStorm(Slot) ? Profile.StormMaxed(WeaponEnergy) : (Slot == 1 || Slot == 3) && Profile.GemelasMaxed(Slot);
		}
	}

	public int WeaponCopies {
		get {
			return Profile.UsesRocket(Slot) ? Profile.RocketUnits(Slot) : Profile.UsesStorm(Slot) ? Profile.StormUnits(Slot) : Slot == 1 || Slot == 3 ? Profile.GemelasCopies(Slot) : 2;
		}
	}
}
