/*
 * Builds the hangar catalogue card for one mech slot. For converts the slot to a mech identity,
 * looks up the economy offer, and fills the shared price, energy, HP, speed and rank fields from
 * the offer and the profile. Identity 9 is returned from its own branch. All other identities get
 * the shared fields, then a switch adds role, ability text, effect and timings per identity, with
 * a default case for identities not listed. Entry.PriceLabel turns the price into the displayed
 * label.
 */
using UnityEngine;
using System.Globalization;

// Catalog texts and figures shown for each mech in the hangar.
public static class MechCatalogInfo {
	public sealed class Entry {
		public string Name, Rarity, Currency, Role, Ability, Description, Effect, Rank;
		public int Price, Energy, HP;
		public float Speed, Recharge, Duration;
		/// <summary>
		/// Nullable: only identity 0 sets a value, so a null Power marks cards without one.
		/// </summary>
		public int? Power;

		public string PriceLabel {
			get {
				// A negative price means no price is known yet, and zero means free. Otherwise the
				// price is grouped Spanish-style with the currency name, so 12500 becomes "12.500"
				// plus the name.
				if (Price < 0) return "PRECIO PENDIENTE";
				if (Price == 0) return "GRATIS";
				return Price.ToString("N0", CultureInfo.GetCultureInfo("es-ES")) + " " + EquipmentEconomy.CurrencyName(Currency);
			}
		}
	}

	static string RankLabel (int stars, bool maxed) {
		// One star per rank point, plus a suffix when maxed. For example, 3 and true give "★★★ ·
		// MÁXIMO".
		return new string('★', stars) + (maxed ? " · MÁXIMO" : "");
	}

	public static Entry For (int slot, HangarProfile profile) {
		int identity = HangarProfile.MechIdentity(slot);
		MechOffer offer = EquipmentEconomy.Mech(identity);
		// Identity 9 also works without an offer: the currency becomes empty and the price -1,
		// which shows as pending.
		if (identity == 9) {
			return new Entry {
				Name = "RELEVO",
				Rarity = "Diferente",
				Currency = offer != null ? EquipmentEconomy.CurrencyForRarity(offer.Rarity) : "",
				Price = offer != null ? offer.Price : -1,
				Energy = profile.MechRank(identity).Energy,
				HP = profile.MechRank(identity).HP,
				Speed = profile.MechRank(identity).SpeedKmh,
				Rank = RankLabel(profile.MechStars(identity), profile.MechMaxed(identity)),
				Role = "APOYO · REPARACIÓN",
				Ability = "Baterías de rescate",
				Description = "Fija a un aliado y pulsa Espacio. El dron se acopla a su espalda y libera nanobots esmeralda que reparan a los aliados cercanos.",
				Effect = "Curación: 25% en 5 s · Diámetro: 30 m · Autocuración al lanzar: 25% · Tres baterías",
				Recharge = 12f,
				Duration = 5f
			};
		}
		// Energy here comes from EquipmentEconomy.MechCapacity, whereas the identity 9 branch
		// reads the rank's Energy.
		Entry entry = new Entry {
			Name = HangarWorkshop.MechName(identity),
			Rarity = offer.Rarity,
			Currency = EquipmentEconomy.CurrencyForRarity(offer.Rarity),
			Price = offer.Price,
			Energy = EquipmentEconomy.MechCapacity(identity, profile),
			HP = profile.MechRank(identity).HP,
			Speed = profile.MechRank(identity).SpeedKmh,
			Rank = RankLabel(profile.MechStars(identity), profile.MechMaxed(identity))
		};
		switch (identity) {
		case 12:
			entry.Role = "MOVILIDAD AÉREA";
			entry.Ability = "Vuelo corto";
			entry.Description = "Pulsa Espacio para despegar o aterrizar. Usa WASD para maniobrar y conserva el control de tus armas.";
			entry.Recharge = 10f;
			entry.Effect = "Altura de vuelo: 10 m";
			break;
		case 11:
			entry.Role = "MOVILIDAD · VUELO";
			entry.Ability = "Vuelo y escudo";
			entry.Description = "Pulsa Espacio para subir 10 m y vuelve a pulsarlo para bajar.";
			// The shield is 40 % of HP, rounded. For example, 10,000 HP gives a 4,000 HP shield.
			entry.Effect = "Escudo aéreo: " + Mathf.RoundToInt(entry.HP * 0.4f).ToString("N0") + " HP. Se rearma al volver a despegar después de recargar.";
			entry.Recharge = 10f;
			break;
		case 5:
		case 10:
			// Identities 5 and 10 share one branch, and heels picks the texts and the flight
			// duration rule.
			bool heels = identity == 5;
			entry.Role = "MOVILIDAD · VUELO";
			entry.Ability = heels ? "Propulsores de talón" : "Frenada aérea";
			entry.Description = heels
				? "Mantén Espacio para despegar y dirige el vuelo con WASD. Suelta Espacio para cortar el empuje."
				: "Pulsa Espacio para despegar. Dirige el vuelo con WASD y pulsa Espacio de nuevo para frenar.";
			entry.Effect = heels
				? "Mantén Espacio para usar el empuje. Suelta Espacio para recargar desde la carga restante."
				: "Cada frenada consume 0.6 s de carga. La recarga empieza al aterrizar.";
			// Flight duration depends on the stars and the heels flag, while recharge depends on
			// the stars only.
			entry.Duration = CometaFlight.Duration(profile.MechStars(identity), heels);
			entry.Recharge = CometaFlight.Recharge(profile.MechStars(identity));
			break;
		case 0:
			// Identity 0 replaces the shared energy, HP, speed and rank with its own AngelRank. It
			// is also the only card that sets Power.
			DeathAngelRank angel = profile.AngelRank;
			entry.Energy = angel.Energy;
			entry.HP = angel.HP;
			entry.Speed = angel.SpeedKmh;
			entry.Power = angel.Power;
			entry.Rank = RankLabel(angel.Stars, angel.Maxed);
			entry.Role = "ADVERTENCIA";
			entry.Ability = "Espectro";
			entry.Description = "Un espectro completo acompaña a Ángel. Primer acierto enemigo: aviso individual. Segundo acierto del mismo atacante tras margen de reacción: lava que lo sigue durante 5 s.";
			entry.Recharge = 15f;
			entry.Duration = 15f;
			entry.Effect = "Aviso individual a los atacantes; si insisten, lava: 30% de vida máxima en 5 s (valor de prueba).";
			break;
		case 1:
			entry.Role = "APOYO · CURACIÓN";
			entry.Ability = "Campo de curación";
			entry.Description = "Despliega un campo que recupera la vida de los aliados. Puede dirigir una curación a un compañero seleccionado.";
			entry.Recharge = 25f;
			entry.Duration = 15f;
			entry.Effect = "Radio: 16 m · Curación directa: 30% · Recuperación: 3% HP/s";
			break;
		case 2:
			entry.Role = "ASALTO · ÁREA";
			entry.Ability = "Lluvia de piedras";
			entry.Description = "Se lanza hacia el objetivo hasta chocar o terminar el recorrido. En el punto de parada provoca una lluvia de piedras que daña enemigos y recupera vida según el daño real causado.";
			entry.Recharge = 12f;
			entry.Duration = 10f;
			entry.Effect = "Avance: 30 m · Diámetro: 30 m · 450 piedras / 10 s · Curación: 30% del daño real";
			break;
		case 8:
			entry.Role = "DEFENSA · APOYO";
			entry.Ability = "Cúpula de Seda";
			entry.Description = "Cuatro patas articuladas y dos armas intercambiables del inventario. V alterna disparo conjunto e independiente; en independiente, clic izquierdo dispara el arma izquierda y clic derecho la derecha. Q/E recargan cada lado; R recarga ambas. Sin lanzadores superiores fijos.";
			entry.Duration = 10f;
			entry.Recharge = 25f;
			// The shield value follows identity 8's current stars, so the card changes with its
			// rank.
			entry.Effect = "Escudo: " + AracnidoDefinition.ShieldHP(profile.MechStars(8)).ToString("N0") + " HP (máximo 240,000 a 6★) · Diámetro: 18 m · Protección: 10 s tras desplegar · Disparos aliados atraviesan · Recarga: 25 s al terminar";
			break;
		case 6:
		case 7:
			// Identities 6 and 7 take their star-based timings from StarterMechs, and vigia picks
			// the texts.
			int stars = profile.MechStars(identity);
			bool vigia = identity == 6;
			entry.Duration = StarterMechs.Duration(identity, stars);
			entry.Recharge = StarterMechs.Recharge(identity, stars);
			entry.Role = vigia ? "APOYO · RECONOCIMIENTO" : "INFILTRACIÓN";
			entry.Ability = vigia ? "Espectro de Condena" : "Depredador";
			entry.Description = vigia
				? "Lanza un fantasma guiado al enemigo visible fijado. Durante 8 s recibe daño adicional; sus movimientos y disparos se ralentizan durante 5 s."
				: "Se oculta del radar enemigo. No puede ser fijado de nuevo mientras esta oculto.";
			entry.Effect = vigia
				? "Daño recibido: +" + Mathf.RoundToInt(VigiaSpecter.Bonus(stars) * 100f) + "% · Recarga: 20 s · Sin limite de alcance con vision"
				: "Duración: 12 s · Recarga: 8 s al terminar · Altura: 3 m";
			break;
		// Any identity not listed, including slot defaults, gets the barrier ability card.
		default:
			entry.Role = "DEFENSA";
			entry.Ability = "Barrera protectora";
			entry.Description = "Despliega una barrera de energía que bloquea proyectiles enemigos y permite cubrir al equipo.";
			entry.Recharge = 12f;
			entry.Duration = 8f;
			entry.Effect = "Recorrido de barrera: 40 m · Duración: 8 s";
			break;
		}
		return entry;
	}
}
