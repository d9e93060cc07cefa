using UnityEngine;

/// <summary>
/// Heal text: which pools a heal definition or live beam heals, at what scale,
/// in which order, and the one sentence saying so.
/// </summary>
public static class HealText
{
	public struct Pools
	{
		public bool Health;
		public bool Shields;
		public bool PriorityShields;   // the shields come off first
		public bool PayFromShields;
		public float HealthMult;
		public float ShieldMult;
	}

	/// A heal definition's pools.
	public static Pools Resolve(HealDef def)
	{
		// An empty canHeal falls back to the older pool field, and anything but "shield" there
		// means health.
		string c = (def.canHeal ?? "").Trim().ToLowerInvariant();
		if (c.Length == 0)
		{
			c = string.Equals(def.pool, "shield", System.StringComparison.OrdinalIgnoreCase) ? "shield" : "health";
		}
		Pools t = new Pools
		{
			Health = (c == "health" || c == "both") && def.healthPct > 0f,
			Shields = (c == "shield" || c == "both") && def.shieldPct > 0f,
			HealthMult = Mathf.Max(0f, def.healthPct) / 100f,
			ShieldMult = Mathf.Max(0f, def.shieldPct) / 100f
		};
		// A shield-only heal always counts as shields-first; with both pools, priority "shield"
		// decides.
		t.PriorityShields = t.Shields && (!t.Health || string.Equals(def.priority, "shield", System.StringComparison.OrdinalIgnoreCase));
		string d = (def.payFrom ?? "").Trim().ToLowerInvariant();
		// An explicit payFrom wins; otherwise the cost comes from shields only when shields alone
		// are healed.
		t.PayFromShields = d.Length > 0 ? d == "shield" : t.Shields && !t.Health;
		return t;
	}

	/// The one sentence.
	public static string Describe(bool health, bool shields, bool priorityShields,
		float healthMult, float shieldMult)
	{
		string h = Part("health", healthMult);
		string s = Part("shields", shieldMult);
		if (health && shields)
		{
			// Order follows priority: shields 50% and health 100% with shields first reads
			// "shields at 50%, then health".
			return priorityShields ? s + ", then " + h : h + ", then " + s;
		}
		// When neither pool heals, this still returns the health part.
		return shields ? s : h;
	}

	public static string Describe(HealBeam b)
	{
		return Describe(b.HealsHealth, b.HealsShields, b.PriorityShields,
			b.HealthMult.ToFloat(), b.ShieldMult.ToFloat());
	}

	/// The same sentence for a definition, through its resolved pools.
	public static string Describe(HealDef d)
	{
		Pools t = Resolve(d);
		return Describe(t.Health, t.Shields, t.PriorityShields, t.HealthMult, t.ShieldMult);
	}

	private static string Part(string name, float mult)
	{
		int pct = Mathf.RoundToInt(mult * 100f);
		// Exactly 100% omits the percentage: 1.0 gives "health", 0.755 gives "health at 76%".
		return pct == 100 ? name : name + " at " + pct + "%";
	}
}
