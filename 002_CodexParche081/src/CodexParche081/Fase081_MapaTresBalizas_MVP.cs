/*
 * Holds marker data on a Unity GameObject as public serialized fields (kind, Id, Equipo, Radio,
 * RumboGrados), with no behaviour.
 */
using UnityEngine;

namespace MapaTresBalizas081
{
    public class MarcadorMapa081 : MonoBehaviour
    {
        public TipoMarcador Tipo;
        public string Id;
        public string Equipo;
        public float Radio;
        public float RumboGrados;
    }

    public enum TipoMarcador
    {
        Baliza,
        AparicionAzul,
        AparicionRoja
    }
}
