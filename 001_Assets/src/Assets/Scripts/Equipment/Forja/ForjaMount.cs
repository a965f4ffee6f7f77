using UnityEngine;

/// <summary>
/// Alinea el misil Forja con el anclaje de cada chasis.
/// La alineación puede ejecutarse varias veces sin acumular giros.
/// </summary>
[DefaultExecutionOrder(280)]
public sealed class ForjaMount : MonoBehaviour
{
    int slot, side;
    Transform socket, oppositeSocket;
    PracticeTarget owner;
    /// <summary>
    /// World distance the Cometa missile is pushed from its socket toward the opposite socket.
    /// </summary>
    internal const float CometaInsertion=.075f;
    public void Initialize(int id,int index)
    {
        slot=id; side=index; owner=GetComponentInParent<PracticeTarget>();
        // Los misiles conservan su escala original.
        transform.localScale=Vector3.one;
        if(slot==9)
        {
            socket=RelevoShoulderBases.Bearing(owner.transform,side);
            // A missing socket on slots 9, 12 or 11 is a hard error rather than a silent
            // misplacement.
            if(socket==null) throw new System.InvalidOperationException("Falta anclaje Forja en Relevo");
        }
        else if(slot==12)
        {
            socket=owner.GetComponentInChildren<VoladorFlight>(true)?.Socket(side);
            if(socket==null) throw new System.InvalidOperationException("Falta anclaje Forja del Volador");
        }
        else if(slot==11)
        {
            socket=VerticeDrive.Socket(owner.transform,side);
            if(socket==null) throw new System.InvalidOperationException("Falta balero Forja de Vértice");
            var parentScale=transform.parent.lossyScale;
            // Cancels the parent's world scale: a parent scale of 2 gives a local scale of 0.5,
            // keeping the missile at unit size.
            transform.localScale=new Vector3(1/parentScale.x,1/parentScale.y,1/parentScale.z);
        }
        else if(slot==2)
        {
            // Roca: asiento fijo del arma sobre el modelo.
            transform.localPosition=BallVisual.WeaponSeat(side);
            // Slots 2 and 0 leave the socket null, so Sync only resets rotation and the added
            // component positions the weapon.
            gameObject.AddComponent<RockWeaponSeat>().Initialize(side);
        }
        else if(slot==0)
        {
            // Ángel R7: asiento del modelo bajado 2.25.
            transform.localPosition=AngelEspectroR7Model.Socket(side)-Vector3.up*2.25f;
            gameObject.AddComponent<AngelR7MountFollow>().Side=side;
        }
        else socket=StarterWeaponMount.ShoulderSocket(transform,slot,side);
        // Only slot 10 needs the opposite socket, for its inward direction.
        if(slot==10) oppositeSocket=StarterWeaponMount.FindSocket(transform,slot,1-side);
        Sync();
    }
    public void Sync()
    {
        // Without a socket or owner only the local rotation is set and position is left alone.
        if(socket==null || owner==null) { transform.localRotation=GuidedMissileMountPolicy.Rotation; return; }
        if(slot==10)
        {
            // Cometa: se inserta hacia el anclaje opuesto y toma la rotación del padre.
            var parent=transform.parent;
            // Falls back to the owner's right axis, mirrored for side 1.
            Vector3 inward=oppositeSocket!=null
                ?(oppositeSocket.position-socket.position).normalized
                :owner.transform.right*(side==0?1:-1);
            transform.position=socket.position+inward*CometaInsertion;
            transform.rotation=parent.rotation*GuidedMissileMountPolicy.Rotation;
            return;
        }
        // The pose is rebuilt from the socket each call, so repeated calls never accumulate
        // rotation.
        transform.SetPositionAndRotation(socket.position,socket.rotation*GuidedMissileMountPolicy.Rotation);
    }
    /// <summary>
    /// Runs every LateUpdate, after this frame's socket movement; the execution order puts it after
    /// default-order scripts.
    /// </summary>
    void LateUpdate() => Sync();
}
