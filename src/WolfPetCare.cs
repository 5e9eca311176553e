/*
 * Runs care systems for a tamed pet wolf: zombie infection, item treatment, a bond-raising treat,
 * one-time rarity genes and a fur tint applied to its textures. AfterDamage starts an infection at
 * 1 only when reflection ties the damage to a living zombie. Tick grows it toward 100, and at 100
 * TransformIntoZombie swaps the pet for a hostile dire wolf. Treat and Give use up an owner's item
 * and are rate-limited per entityId. Ensure rolls rarity, health and fur once, and Apply recolours
 * materials from that fur. Every per-wolf dictionary is keyed by entityId, and the Forget methods
 * clear those entries.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

// Infection from verified zombie attacks and item-based treatment.
public static class WolfPetZombieInfection {
	const float RatePerSecond = 0.05f;
	const int ChancePercent = 20;
	/// <summary>
	/// Maps each wolf's entityId to the Time.time before which a new treatment is silently ignored.
	/// </summary>
	static readonly Dictionary<int, float> TreatmentCooldown = new Dictionary<int, float>();
	/// <summary>
	/// Holds damage-source type names already warned about, so each type logs its warning at most
	/// once.
	/// </summary>
	static readonly HashSet<string> SourceWarnings = new HashSet<string>();
		/// <summary>
		/// System.Random is not thread-safe, so every draw from this instance happens inside lock
		/// (Chance).
		/// </summary>
		static readonly System.Random Chance = new System.Random();
		/// <summary>
		/// Holds ids whose conversion has already started. HashSet.Add returning false stops a
		/// second transform on later ticks.
		/// </summary>
		static readonly HashSet<int> ConversionAttempted = new HashSet<int>();

	public static void Forget(int id) { TreatmentCooldown.Remove(id); ConversionAttempted.Remove(id); }

	static EntityZombie SourceZombie(DamageSource damage) {
		if (damage == null) return null;
		World world = GameManager.Instance == null ? null : GameManager.Instance.World;
		if (world == null) return null;
		System.Type type = damage.GetType();
		// Each name is tried as a parameterless int method, then as an int field, then as a
		// parameterless int property. The first id that resolves to a living EntityZombie is
		// returned.
		string[] names = { "ownerEntityId", "CreatorEntityId", "getEntityId", "GetEntityId",
			"getAttackerEntityId", "GetAttackerEntityId", "getSourceEntityId", "GetSourceEntityId",
			"entityId", "EntityId", "entityIdAttacker", "attackerEntityId", "AttackerEntityId",
			"sourceEntityId", "SourceEntityId", "entityIdSource" };
		foreach (string name in names) {
			try {
				object value = null;
				MethodInfo method = type.GetMethod(name,
					BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
					null, Type.EmptyTypes, null);
				if (method != null && method.ReturnType == typeof(int)) value = method.Invoke(damage, null);
				else {
					FieldInfo field = type.GetField(name,
						BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
					if (field != null && field.FieldType == typeof(int)) value = field.GetValue(damage);
					else {
						PropertyInfo property = type.GetProperty(name,
							BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
						if (property != null && property.PropertyType == typeof(int)
							&& property.GetIndexParameters().Length == 0) value = property.GetValue(damage, null);
					}
				}
				// A missing member leaves value null, and this moves on to the next name. An id of
				// a non-zombie or dead entity also falls through to the next name.
				if (!(value is int)) continue;
				EntityZombie zombie = world.GetEntity((int)value) as EntityZombie;
				if (zombie != null && !zombie.IsDead()) return zombie;
			} catch (Exception) { }
		}
		// Reached whenever no name produced a living zombie, even if the attacker simply was not a
		// zombie. The warning still prints only the first time for each type.
		if (SourceWarnings.Add(type.FullName))
			Debug.LogWarning("[WolfPet K5] DAMAGE_SOURCE_ZOMBIE_ID_UNRESOLVED type="
				+ type.FullName + "; infection disabled for unverified attacks");
		return null;
	}

	public static void AfterDamage(EntityAnimal animal, int before, DamageSource source) {
		EntityWolfPetK23G1C pet = animal as EntityWolfPetK23G1C;
		// Runs only for a local, owned, living, not-downed pet that is not already infected. It
		// also needs health to have really dropped below the pre-damage value; for example, before
		// 80 and Health 80 means the hit did no harm and returns here.
		if (pet == null || pet.isEntityRemote || pet.WolfPetDowned || pet.IsDead()
			|| string.IsNullOrEmpty(pet.WolfPetOwnerKey) || pet.WolfPetInfection > 0f
			|| pet.Health >= before || before <= 0) return;
		EntityZombie attacker = SourceZombie(source);
		if (attacker == null) return;
		bool roll;
		// Next(100) yields 0 to 99, so values 0 to 19 hit: a 20% chance per verified zombie hit.
		lock (Chance) roll = Chance.Next(100) < ChancePercent;
		if (!roll) return;
		pet.WolfPetInfection = 1f;
		WolfPetCareToast.Show("Wolf infected! Treat with honey or antibiotics", false);
	}

	public static void Tick(EntityWolfPetK23G1C pet, float delta) {
		// The delta above 10 seconds is skipped entirely rather than clamped, so a long frame or
		// hitch adds no infection. Downed or remote pets do not progress.
		if (pet == null || pet.isEntityRemote || pet.IsDead() || pet.WolfPetDowned
			|| string.IsNullOrEmpty(pet.WolfPetOwnerKey) || delta <= 0f || delta > 10f
			|| pet.WolfPetInfection <= 0f) return;
		float before = pet.WolfPetInfection;
		// Growth is linear at 0.05 per second. Two seconds add 0.1, and climbing from the starting
		// 1 to 100 takes 99 / 0.05 = 1980 seconds of ticks.
		pet.WolfPetInfection = Mathf.Min(100f, before + delta * RatePerSecond);
		if (pet.WolfPetInfection >= 100f) TransformIntoZombie(pet);
	}


		static void TransformIntoZombie(EntityWolfPetK23G1C pet)
		{
			if (pet == null || !ConversionAttempted.Add(pet.entityId)) return;
			World world = GameManager.Instance == null ? null : GameManager.Instance.World;
			// The id is freed again here so a later tick can retry once the world is available and
			// the pet is still registered.
			if (world == null || world.GetEntity(pet.entityId) != pet) { ConversionAttempted.Remove(pet.entityId); return; }
			try
			{
				int zombieClass = EntityClass.FromString("animalDireWolf");
				if (zombieClass < 0) { Debug.LogError("[WolfPet K5] TRANSFORM_CLASS_UNAVAILABLE animalDireWolf; original wolf preserved"); return; }
				// The hostile is created and spawn-confirmed before anything about the pet is
				// touched. Any failure up to here returns with the pet still in the world.
				EntityAlive zombie = EntityFactory.CreateEntity(zombieClass, pet.position) as EntityAlive;
				if (zombie == null) { Debug.LogError("[WolfPet K5] TRANSFORM_CREATE_FAILED; original preserved"); return; }
				world.SpawnEntityInWorld(zombie);
				if (world.GetEntity(zombie.entityId) != zombie)
				{ Debug.LogError("[WolfPet K5] TRANSFORM_SPAWN_UNCONFIRMED; original preserved"); return; }
				int oldId = pet.entityId;
				EntityPlayerLocal owner = WolfPetK23G1C.FindOwner(pet) as EntityPlayerLocal;
				if (owner != null) WolfPetLastKnown.Forget(pet, owner, "infection_transformation");
				// Clears this wolf's order and survival state under the old id before the entity
				// is removed.
				WolfPetOrders.Cancel(oldId); WolfPetSurvival.Forget(oldId);
				world.RemoveEntity(oldId, WolfPetK23G1C.SafeRemovalReasonForInfection());
				// If the pet survived removal, the new hostile is removed so the world never holds
				// both.
				if (world.GetEntity(oldId) != null)
				{			world.RemoveEntity(zombie.entityId, WolfPetK23G1C.SafeRemovalReasonForInfection());
					Debug.LogError("[WolfPet K5] TRANSFORM_ROLLBACK original pet still present; hostile removed");
					return;
				}
			}
			catch (Exception ex) { Debug.LogError("[WolfPet K5] TRANSFORM_FAILED original wolf preserved if removal not reached: " + ex); }
		}
	public static void Treat(EntityWolfPetK23G1C pet, EntityPlayerLocal owner, string kind) {
		if (pet == null || owner == null || pet.isEntityRemote || pet.IsDead()
			|| !WolfPetK23G1C.IsOwner(pet, owner)) return;
		if (pet.WolfPetInfection <= 0f) { WolfPetCareToast.Show("Wolf is not infected", false); return; }
		float cooldown;
		// A treatment within 0.75 seconds of the last one is dropped without a message.
		if (TreatmentCooldown.TryGetValue(pet.entityId, out cooldown) && Time.time < cooldown) return;
		// Only "honey", "herbal" and "antibiotic" map to an item. Any other kind gives amount 0
		// and returns before an item is consumed.
		string item = kind == "honey" ? "foodHoney" : kind == "herbal" ? "drugHerbalAntibiotics" : kind == "antibiotic" ? "drugAntibiotics" : "";
		float amount = kind == "honey" ? 5f : kind == "herbal" ? 10f : kind == "antibiotic" ? 25f : 0f;
		if (amount <= 0f) return;
		if (!WolfPetK23G1C.TryConsumeCareItem(owner, item)) {
			WolfPetCareToast.Show("Missing: " + item + " x1", false);
			return;
		}
		// The cooldown is set only after the item was actually consumed, so a missing item does
		// not block the next attempt.
		TreatmentCooldown[pet.entityId] = Time.time + 0.75f;
		float before = pet.WolfPetInfection;
		// Clamped at zero. For example, infection 12 treated with antibiotics (25) becomes 0, and
		// Tick then stops growing it.
		pet.WolfPetInfection = Mathf.Max(0f, before - amount);
		WolfPetCareToast.Show("Wolf infection " + pet.WolfPetInfection.ToString("F1") + "% (" + item + " -1)", true);
	}
}

// Consumable bond restoration.
public static class WolfPetTreat {
	public const string ItemName = "wolfpetChewBone";
	const float Increase = 10f;
	const float CooldownSeconds = 1800f;
	/// <summary>
	/// Maps wolf entityId to the Time.time when the next chew bone may be given. The cooldown is 30
	/// minutes.
	/// </summary>
	static readonly Dictionary<int, float> NextUse = new Dictionary<int, float>();

	public static void Forget(int wolfId) {
		NextUse.Remove(wolfId);
	}

	public static void Give(EntityWolfPetK23G1C pet, EntityPlayerLocal owner) {
		if (pet == null || owner == null || pet.WolfPetDowned || !WolfPetK23G1C.IsOwner(pet, owner)) return;
		float until;
		if (NextUse.TryGetValue(pet.entityId, out until) && Time.time < until) {
			WolfPetCareToast.Show("Wolf Treat cooling down", false);
			return;
		}
		// A full bond is refused before the item check, so no bone is spent for nothing.
		if (pet.WolfPetBond >= 100f) { WolfPetCareToast.Show("Wolf Bond already full", false); return; }
		if (!WolfPetK23G1C.TryConsumeCareItem(owner, ItemName)) {
			WolfPetCareToast.Show("Missing: Wolf Chew Bone x1", false);
			return;
		}
		float before = pet.WolfPetBond;
		// Capped at 100. Bond 95 plus 10 becomes 100, and the toast shows the real gain, "+5".
		pet.WolfPetBond = Mathf.Min(100f, before + Increase);
		NextUse[pet.entityId] = Time.time + CooldownSeconds;
		WolfPetLoyalty.OnContact(pet);
		WolfPetCareToast.Show("Wolf Treat -1  |  Bond +" + (pet.WolfPetBond - before).ToString("0") + "!", true);
	}
}

// Rarity genes rolled once per wolf.
public static class WolfPetGenetics {
	static readonly System.Random Rng = new System.Random();

	public static string RarityName(byte rarity) {
		switch (rarity) { case 1: return "Common *"; case 2: return "Uncommon **";
			case 3: return "Rare ***"; case 4: return "Legendary ****"; default: return "Unrolled"; }
	}

	public static string RarityShort(byte rarity) {
		switch (rarity) { case 1: return "COMMON"; case 2: return "UNCOMMON";
			case 3: return "RARE"; case 4: return "LEGENDARY"; default: return "UNKNOWN"; }
	}

	public static string StarGrade(byte rarity) {
		switch (rarity) { case 1: return "*"; case 2: return "**";
			case 3: return "***"; case 4: return "****"; default: return ""; }
	}

	public static void Ensure(EntityWolfPetK23G1C pet, string reason) {
		if (pet == null || pet.isEntityRemote || pet.IsDead() || pet.WolfPetRarity > 0) return;
		int roll, furRoll;
		lock (Rng) { roll = Rng.Next(100); furRoll = Rng.Next(1, 6); }
		// Thresholds over 0 to 99 give Common 60%, Uncommon 25% (60 to 84), Rare 12% (85 to 96)
		// and Legendary 3% (97 to 99). furRoll is 1 to 5, matching the named furs.
		byte rarity = (byte)(roll < 60 ? 1 : roll < 85 ? 2 : roll < 97 ? 3 : 4);
		int baseMax = WolfPetK23G1C.ResolveFixedMaxForSave(pet);
		// An out-of-range base max returns with rarity still 0, so a later Ensure call rolls
		// again.
		if (baseMax < 1 || baseMax > 100000) return;
		int beforeHealth = pet.Health;
		float bonus = rarity == 1 ? .05f : rarity == 2 ? .12f : rarity == 3 ? .22f : .35f;
		// Base max 200 at Rare (+22%) gives round(244.0) = 244. The floor of 1 keeps the target
		// valid.
		int target = Mathf.Max(1, Mathf.RoundToInt(baseMax * (1f + bonus)));
		// Nothing on the pet is written unless the native stat accepted the new maximum. A failure
		// leaves the wolf unrolled for a retry.
		if (!WolfPetK23G1C.SyncNativeHealthStat(pet, target, "k8_initial_gene")) return;
		pet.WolfPetFixedMaxHealth = target;
		// Current health is scaled by the same ratio. Health 150 of 200 becomes round(150 × 244 /
		// 200) = 183, clamped to 1..target.
		pet.Health = Mathf.Clamp(Mathf.RoundToInt(beforeHealth * (float)target / baseMax), 1, target);
		// Each rarity step above Common adds 5% speed and attack speed and 8% damage. Legendary
		// gives 1.15, 1.24 and 1.15.
		pet.WolfPetGeneSpeed = 1f + (rarity - 1) * 0.05f;
		pet.WolfPetGeneDamage = 1f + (rarity - 1) * 0.08f;
		pet.WolfPetGeneAttackSpeed = 1f + (rarity - 1) * 0.05f;
		pet.WolfPetFur = (byte)furRoll;
		// Rarity is written last. It is the flag that makes later Ensure calls return immediately.
		pet.WolfPetRarity = rarity;
		WolfPetHealthIntegrity.NoteHeal(pet);
	}
}

public static class WolfPetFurTint {
	public static string FurName(byte fur) {
		switch (fur) {
			case 1: return "Grey"; case 2: return "Charcoal"; case 3: return "Brown";
			case 4: return "Sand"; case 5: return "Pale"; default: return "Original";
		}
	}
	/// <summary>
	/// Holds the fur each wolf currently shows, so Apply skips wolves whose materials already
	/// match.
	/// </summary>
	static readonly Dictionary<int, byte> AppliedFur = new Dictionary<int, byte>();
	/// <summary>
	/// Holds the earliest time of the next Apply attempt for each wolf, spacing retries 8 seconds
	/// apart.
	/// </summary>
	static readonly Dictionary<int, float> RetryAt = new Dictionary<int, float>();
	static readonly Dictionary<int, List<RenderState>> PerWolf = new Dictionary<int, List<RenderState>>();
	/// <summary>
	/// Recoloured textures are shared across wolves by source texture and fur. Forget destroys only
	/// cloned materials, never these.
	/// </summary>
	static readonly Dictionary<string, Texture2D> Textures = new Dictionary<string, Texture2D>();
	static readonly HashSet<int> Warned = new HashSet<int>();
	sealed class RenderState { public SkinnedMeshRenderer Renderer; public Material[] Original; public Material[] Applied; }

	public static void Forget(int id) {
		List<RenderState> states;
		if (PerWolf.TryGetValue(id, out states)) {
			foreach (RenderState state in states) {
				if (state.Renderer != null && state.Original != null) {
					// Puts the renderer's own materials back before the clones are destroyed, so
					// the mesh never points at destroyed materials.
					try { state.Renderer.sharedMaterials = state.Original; } catch { }
				}
				if (state.Applied != null) {
					foreach (Material material in state.Applied) {
						// Only clones are destroyed. Slots that kept a material from the
						// renderer's own array are left alone.
						if (material != null && Array.IndexOf(state.Original, material) < 0)
							UnityEngine.Object.Destroy(material);
					}
				}
			}
			PerWolf.Remove(id);
		}
		AppliedFur.Remove(id); RetryAt.Remove(id); Warned.Remove(id);
	}

	static Color Target(byte fur) {
		switch (fur) {
			case 1: return new Color(0.70f, 0.73f, 0.77f, 1f);
			case 2: return new Color(0.28f, 0.33f, 0.40f, 1f);
			case 3: return new Color(0.65f, 0.39f, 0.24f, 1f);
			case 4: return new Color(0.88f, 0.72f, 0.43f, 1f);
			case 5: return new Color(0.96f, 0.94f, 0.83f, 1f);
			default: return Color.white;
		}
	}

	static string TextureProperty(Material material, out Texture source) {
		source = null;
		// Common Unity and mod shader properties. No reflection needed.
		string[] names = { "_MainTex", "_BaseMap", "_BaseColorMap", "_DiffuseMap", "_Diffuse",
			"_Albedo", "_AlbedoMap", "_Tex", "_MainTexture", "_ColorMap" };
		foreach (string name in names) {
			// The first listed property that holds a non-null texture wins, and its name is reused
			// to set the recoloured texture on the clone.
			if (!material.HasProperty(name)) continue;
			Texture candidate = material.GetTexture(name);
			if (candidate == null) continue;
			source = candidate; return name;
		}
		try {
			source = material.mainTexture;
			// The fallback reports "_MainTex". Apply falls back to mainTexture if the clone lacks
			// that property.
			if (source != null) return "_MainTex";
		} catch { }
		return null;
	}

	static Texture2D Recolor(Texture src, byte fur) {
		// Textures larger than 4096 on either side are skipped, and that slot keeps its material.
		if (src == null || src.width < 1 || src.height < 1 || src.width > 4096 || src.height > 4096) return null;
		string key = "K8_Masked2_" + src.GetInstanceID() + "_" + fur;
		Texture2D cached;
		if (Textures.TryGetValue(key, out cached) && cached != null) return cached;
		RenderTexture tmp = null;
		RenderTexture previous = RenderTexture.active;
		try {
			// Copying through a temporary RenderTexture and ReadPixels lets pixels be read even
			// when the source texture is not CPU-readable.
			tmp = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGB32);
			Graphics.Blit(src, tmp);
			RenderTexture.active = tmp;
			Texture2D result = new Texture2D(src.width, src.height, TextureFormat.RGBA32, true);
			result.ReadPixels(new Rect(0, 0, src.width, src.height), 0, 0, false);
			Color32[] pixels = result.GetPixels32();
			Color tint = Target(fur);
			for (int i = 0; i < pixels.Length; i++) {
				Color32 px = pixels[i];
				// Rec. 601 luma in 0..1. A mid-grey pixel of 128,128,128 gives about 0.502.
				float lum = (0.299f * px.r + 0.587f * px.g + 0.114f * px.b) / 255f;
				// Low-luma eyes/teeth/claws/emblem stay protected. Grey/skin/red tissue
				// receives a narrow fur gate; mostly-red pixels are deliberately attenuated.
				float furWeight = Mathf.Clamp01((lum - 0.14f) / 0.22f);
				// furWeight rises from 0 at luma 0.14 to 1 at 0.36. protect falls from 1 at 0.87
				// to 0 at 0.98, so very bright pixels keep their colour too.
				float protect = 1f - Mathf.Clamp01((lum - 0.87f) / 0.11f);
				// Pixel 200,60,60 has r above 1.3 times g and b and above 65, so its mask drops to
				// 0.81 × 0.16 ≈ 0.13. Its luma of about 0.40 stays under the 0.42 saturation gate.
				float red = (px.r > px.g * 1.30f && px.r > px.b * 1.30f && px.r > 65) ? 0.16f : 1f;
				float maxChannel = Mathf.Max(px.r, Mathf.Max(px.g, px.b)) / 255f;
				float minChannel = Mathf.Min(px.r, Mathf.Min(px.g, px.b)) / 255f;
				float chroma = maxChannel > 0f ? (maxChannel - minChannel) / maxChannel : 0f;
				// Saturated bright pixels keep most of their source colour.
				float saturatedRedMagenta = chroma > 0.40f && lum > 0.42f ? 0.22f : 1f;
				// For the mid-grey pixel, every factor is 1 and the mask is 0.81. The result is
				// then 81% of the way from the source colour to the tint.
				float mask = 0.81f * furWeight * protect * red * saturatedRedMagenta;
				// Preserve original highlight/shadow structure instead of flattening it.
				float luminance = 0.33f + 0.92f * lum;
				Color original = new Color(px.r / 255f, px.g / 255f, px.b / 255f, px.a / 255f);
				Color toned = new Color(Mathf.Clamp01(tint.r * luminance), Mathf.Clamp01(tint.g * luminance),
					Mathf.Clamp01(tint.b * luminance), px.a / 255f);
				pixels[i] = Color.Lerp(original, toned, mask);
			}
			result.SetPixels32(pixels); result.Apply(true, false);
			result.wrapMode = src.wrapMode; result.filterMode = src.filterMode;
			result.name = "wolfpet_fur_" + FurName(fur) + "_" + src.name;
			Textures[key] = result;
			return result;
		} finally {
			// The active RenderTexture is restored and the temporary one released even if reading
			// pixels throws.
			RenderTexture.active = previous;
			if (tmp != null) RenderTexture.ReleaseTemporary(tmp);
		}
	}

	public static void Apply(EntityWolfPetK23G1C pet, float now) {
		if (pet == null || pet.isEntityRemote || pet.WolfPetFur < 1) return;
		int id = pet.entityId;
		byte already;
		// Returns when the shown fur already matches. A changed WolfPetFur falls through and
		// reapplies.
		if (AppliedFur.TryGetValue(id, out already) && already == pet.WolfPetFur) return;
		float retry;
		if (RetryAt.TryGetValue(id, out retry) && now < retry) return;
		// Forget restores any earlier tint and also clears RetryAt and Warned, so the new retry
		// time and the once-only warning flag must be set again after it.
		bool warned = Warned.Contains(id);
		Forget(id); RetryAt[id] = now + 8f;
		if (warned) Warned.Add(id);
		try {
			SkinnedMeshRenderer[] renderers = pet.transform.GetComponentsInChildren<SkinnedMeshRenderer>(true);
			List<RenderState> states = new List<RenderState>();
			int changed = 0, slots = 0;
			foreach (SkinnedMeshRenderer renderer in renderers) {
				if (renderer == null) continue;
				Material[] original = renderer.sharedMaterials;
				Material[] next = (Material[])original.Clone(); bool any = false;
				for (int i = 0; i < next.Length; i++) {
					Material material = original[i]; if (material == null) continue;
					string label = (renderer.name + " " + material.name).ToLowerInvariant();
					// Material and renderer names containing these words are left untinted and are
					// not counted as slots.
					if (label.Contains("eye") || label.Contains("tooth") || label.Contains("teeth")
						|| label.Contains("tongue") || label.Contains("nose") || label.Contains("claw")) continue;
					slots++; Texture source; string property = TextureProperty(material, out source);
					if (property == null || source == null) continue;
					Texture2D recolored = Recolor(source, pet.WolfPetFur);
					if (recolored == null) continue;
					// Each slot gets its own clone, so a shared material used by other entities is
					// not recoloured.
					Material clone = new Material(material);
					clone.name = material.name + " WolfPet " + FurName(pet.WolfPetFur);
					if (clone.HasProperty(property)) clone.SetTexture(property, recolored);
					else clone.mainTexture = recolored;
					next[i] = clone; any = true; changed++; Warned.Add(id);
				}
				if (any) {
					renderer.sharedMaterials = next;
					states.Add(new RenderState { Renderer = renderer, Original = original, Applied = next });
				}
			}
			// If nothing changed, AppliedFur stays unset and Apply tries again after the 8-second
			// retry delay.
			if (changed > 0) { PerWolf[id] = states; AppliedFur[id] = pet.WolfPetFur; }
			else if (Warned.Add(id)) Debug.LogWarning("[WolfPet K8FIX] FUR_NO_ALBEDO wolf=" + id
				+ " renderers=" + renderers.Length + " slots=" + slots
				+ " original shader uses unidentified texture property");
		} catch (Exception ex) {
			if (Warned.Add(id)) Debug.LogWarning("[WolfPet K8FIX] FUR_TEXTURE_ERROR wolf="
				+ id + " " + ex);
		}
	}
}
