namespace LanneFen.Cortana
{
    /// <summary>Sesion del dueno autenticado por un IAuthProvider.</summary>
    public sealed class OwnerSession
    {
    }
}
