/*
 * Draws the ability artwork cards for four mechs, using SpecterAbilityHUD for the shared drawing
 * and display state. Each texture is loaded from Resources into a static field, either ahead of
 * time by the Preload coroutine or synchronously by the first draw that finds it missing. The
 * *State methods map raw ability values to a DisplayState, and the Draw* methods pair that state
 * with the texture. Relevo also darkens its spent drones and prints cooldown and charge labels on
 * top.
 */
using UnityEngine;
using System.Collections;

// Ability portraits, separate from weapon cards.
public static class MechAbilityArtworkHUD {
	static readonly Color ActiveBlue = new Color(0.05f, 0.8f, 1f);
	/// <summary>
	/// Indexed by the clamped charge count 0 to 3.
	/// </summary>
	static readonly string[] RepairCounts = {"0/3", "1/3", "2/3", "3/3"};
	/// <summary>
	/// Drone areas as fractions of the Relevo artwork, measured from its top-left corner; one entry
	/// per drone.
	/// </summary>
	static readonly Rect[] RepairDroneRegions = {
		new Rect(0.29f, 0.115f, 0.40f, 0.215f),
		new Rect(0.095f, 0.515f, 0.315f, 0.225f),
		new Rect(0.565f, 0.515f, 0.315f, 0.225f)
	};
	/// <summary>
	/// Cached textures; a null entry means not loaded yet.
	/// </summary>
	static Texture2D depredador, rock, pionero, relevo;

	public static IEnumerator Preload () {
		// With effects rendering off, nothing is preloaded, so the Draw methods load their texture
		// synchronously on first use.
		if (!ForjaProjectile.RenderEffects) yield break;
		// Each texture is requested only if still missing, so running Preload again is cheap.
		if (depredador == null) { var request = Resources.LoadAsync<Texture2D>("AbilityHUD/Depredador"); yield return request; depredador = request.asset as Texture2D; }
		if (rock == null) { var request = Resources.LoadAsync<Texture2D>("AbilityHUD/Rock"); yield return request; rock = request.asset as Texture2D; }
		if (pionero == null) { var request = Resources.LoadAsync<Texture2D>("AbilityHUD/Pionero"); yield return request; pionero = request.asset as Texture2D; }
		if (relevo == null) { var request = Resources.LoadAsync<Texture2D>("AbilityHUD/Relevo"); yield return request; relevo = request.asset as Texture2D; }
		yield return WeaponHudArtwork.Preload();
	}

	public static SpecterAbilityHUD.DisplayState DepredadorState (bool active, float remaining, float cooldown) {
		return SpecterAbilityHUD.EvaluateTimed(active, remaining, cooldown, 12f, 8f);
	}
	public static SpecterAbilityHUD.DisplayState RockState (bool dashing, float travelled, float rain, float cooldown) {
		// Rock is active while dashing or while rain time remains. While dashing, the remaining
		// value is distance left of a 30 m dash, and the fourth argument is 30; otherwise the
		// remaining value is the rain time and the argument is 10. For example, travelled 12 gives
		// a remaining value of 18.
		return SpecterAbilityHUD.EvaluateTimed(dashing || rain > 0f, dashing ? Mathf.Max(0f, 30f - travelled) : rain, cooldown, dashing ? 30f : 10f, 12f);
	}
	public static void DrawDepredador (Rect rect, bool active, float remaining, float cooldown) {
		if (depredador == null) depredador = Resources.Load<Texture2D>("AbilityHUD/Depredador");
		SpecterAbilityHUD.DrawArtwork(rect, depredador, DepredadorState(active, remaining, cooldown), ActiveBlue);
	}
	public static void DrawRock (Rect rect, bool dashing, float travelled, float rain, float cooldown) {
		if (rock == null) rock = Resources.Load<Texture2D>("AbilityHUD/Rock");
		SpecterAbilityHUD.DrawArtwork(rect, rock, RockState(dashing, travelled, rain, cooldown), ActiveBlue);
	}
	public static SpecterAbilityHUD.DisplayState PioneroState (bool thrusting, float fill, float refillRemaining) {
		fill = Mathf.Clamp01(fill);
		// Mandatory is shown only when the jets are idle and empty. For example, fill 0 with
		// thrusting false gives true.
		bool mandatory = !thrusting && fill <= 0.001f;
		// The refill timer appears only while idle, partly empty and still refilling. Otherwise
		// the label is the empty string.
		bool showTime = !thrusting && fill < 0.999f && refillRemaining > 0f;
		return new SpecterAbilityHUD.DisplayState(thrusting, mandatory, fill, showTime ? SpecterAbilityHUD.SecondsLabel(refillRemaining) : "");
	}
	public static void DrawPionero (Rect rect, bool thrusting, float fill, float refillRemaining) {
		if (pionero == null) pionero = Resources.Load<Texture2D>("AbilityHUD/Pionero");
		SpecterAbilityHUD.DrawArtwork(rect, pionero, PioneroState(thrusting, fill, refillRemaining), ActiveBlue);
	}
	public static bool RelevoDroneLoaded (int charges, int drone) {
		// Drones are loaded from index 0 up, for as many as the clamped charge count. For example,
		// charges 2 loads drones 0 and 1 but not drone 2, and charges 5 counts as 3.
		return drone >= 0 && drone < 3 && drone < Mathf.Clamp(charges, 0, 3);
	}
	static void DrawRepairDroneCharge (Rect rect, int charges) {
		// Nothing is drawn until the texture has been loaded by DrawRelevo or Preload.
		if (relevo == null) return;
		// Each unloaded drone is darkened by redrawing its region of the
		// ability texture with a neutral dark tint.
		Rect drawn = new Rect(rect.center - rect.size * 0.54f, rect.size * 1.08f);
		Color previous = GUI.color;
		for (int drone = 0; drone < RepairDroneRegions.Length; drone++) {
			if (RelevoDroneLoaded(charges, drone)) continue;
			Rect region = RepairDroneRegions[drone];
			GUI.color = new Color(0.15f, 0.15f, 0.15f, 1f);
			// Texture coordinates start at the bottom, so the region's v origin is 1 - yMax. For
			// region 0 that is 1 - 0.33 = 0.67.
			GUI.DrawTextureWithTexCoords(new Rect(drawn.x + region.x * drawn.width,
			                                      drawn.y + region.y * drawn.height,
			                                      region.width * drawn.width,
			                                      region.height * drawn.height), relevo,
				new Rect(region.x, 1f - region.yMax, region.width, region.height), true);
		}
		// Restores the caller's GUI tint after the dark overlays.
		GUI.color = previous;
	}
	public static void DrawRelevo (Rect rect, int charges, bool ready, float cooldown) {
		charges = Mathf.Clamp(charges, 0, 3);
		if (relevo == null) relevo = Resources.Load<Texture2D>("AbilityHUD/Relevo");
		// Full charges show a full card. Otherwise the fill follows the 12 s recharge; for
		// example, cooldown 3 gives 0.75.
		float fill = charges == 3 ? 1f : 1f - Mathf.Clamp01(cooldown / 12f);
		SpecterAbilityHUD.DrawArtwork(rect, relevo, new SpecterAbilityHUD.DisplayState(false, false, fill, ""), Color.green);
		DrawRepairDroneCharge(rect, charges);
		// The countdown is shown in the middle of the card only when no charge is left. Its font
		// size is a quarter of the card height.
		if (charges == 0 && cooldown > 0f) CombatHUD.Text(new Rect(rect.x + 4, rect.center.y - 18, rect.width - 8, 36), SpecterAbilityHUD.SecondsLabel(cooldown), Mathf.RoundToInt(rect.height * 0.25f), Color.white, TextAnchor.MiddleCenter);
		// The "n/3" count sits just above the card.
		CombatHUD.Text(new Rect(rect.x - 5, rect.y - 19, rect.width + 10, 18), RepairCounts[charges], 12, Color.white, TextAnchor.MiddleCenter);
	}
}
