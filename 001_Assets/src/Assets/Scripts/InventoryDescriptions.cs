/// <summary>Historias del inventario: una por mech y una por familia de armas.</summary>
public static class InventoryDescriptions
{
    /// <summary>
    /// The slot is first mapped through HangarProfile.MechIdentity, and the text is chosen by that
    /// identity rather than by the slot number. Identity 4, and any value not listed, gets the
    /// generic hangar text.
    /// </summary>
    public static string Mech(int slot)
    {
        // Each case returns the full in-game text, so changing a description means editing only
        // its string here.
        switch (HangarProfile.MechIdentity(slot))
        {
            case 0: return "Ángel de la Muerte. Chasis R7 de JalvaTec con un espectro que acompaña al piloto: avisa al primer atacante y castiga con lava al que insiste.";
            case 1: return "Tesla. Mech de apoyo que despliega un campo de curación y dirige nanobots hacia el compañero seleccionado.";
            case 2: return "Rock. Esfera blindada que se lanza hacia el objetivo y desata una lluvia de piedras; recupera vida con el daño que causa.";
            case 3: return "Guardián. Defensor lento y resistente que levanta una barrera de energía para cubrir el avance del equipo.";
            case 5: return "Pionero. Explorador ligero con propulsores de talón: mantén Espacio para volar y dirige el empuje con WASD.";
            case 6: return "Vigía. Reconocimiento con el Espectro de Condena: marca al enemigo visible para que reciba más daño y se ralentice.";
            case 7: return "Depredador. Infiltrador que se oculta del radar enemigo. Llega al hangar con su Rocket Luncher de serie.";
            case 8: return "Arácnido. Cuatro patas articuladas, dos armas intercambiables y la Cúpula de Seda que protege al equipo.";
            case 9: return "Relevo. Mech de rescate: su dron se acopla a un aliado y libera nanobots que reparan a los compañeros cercanos.";
            case 10: return "Cometa. Despega con Espacio, maniobra en el aire y frena en vuelo para caer sobre la baliza.";
            case 11: return "Vértice. Sube diez metros con un escudo aéreo y dispara desde lo alto.";
            case 12: return "Volador ligero. Vuelo corto para cruzar el mapa sin soltar las armas.";
            default: return "Mech del hangar.";
        }
    }

    /// <summary>
    /// Every family without its own case falls to the default, which is written for Arco. Any enum
    /// value without a case therefore shows the Arco description.
    /// </summary>
    public static string Weapon(ArmoryFamily family)
    {
        switch (family)
        {
            case ArmoryFamily.StarBreaker: return "Star Breaker. Batería de misiles explosivos que vacía el cargador en ráfaga; cada misil sigue el punto de mira mientras vuela.";
            case ArmoryFamily.Gemelas: return "Gemelas. Dos estrellas de plasma guiadas que persiguen al objetivo fijado; pueden duplicar su daño.";
            case ArmoryFamily.RocketLuncher: return "Rocket Luncher. Doce cohetes de hielo y fuego con alcance de 100 m; el arma de serie del Depredador.";
            case ArmoryFamily.Shotgun: return "Shotgun. Escopeta de dos cañones para el cuerpo a cuerpo: mucho daño a poca distancia.";
            case ArmoryFamily.Legion: return "Legión. Ametralladora automática de 200 balas; el cañón se calienta con el fuego continuo.";
            // This is the text the inventory shows for the Némesis family, whatever the weapon's
            // energy or stars.
            case ArmoryFamily.Nemesis: return "Némesis. Seis dardos guiados que se clavan y explotan; al completar el ciclo libera un pulso que inhabilita.";
            case ArmoryFamily.Forja: return "Forja. Fabrica misiles solares de plasma H / He que necesitan objetivo fijado; el plasma sigue quemando tras el impacto.";
            case ArmoryFamily.Prisma: return "Prisma. Láser de nanobots que reparte su daño durante el haz y sobrecalienta al enemigo.";
            case ArmoryFamily.Bastion: return "Bastión. Onda de nanobots que se expande alrededor del mech y empuja a los enemigos que alcanza.";
            default: return "Arco. Tres nubes de nanobots eléctricos que se lanzan al objetivo y lo envuelven.";
        }
    }
}
