// Respuesta del anfitrión a la propuesta de fijar blanco de un piloto remoto (GemelasTargetLock.RemoteProposalStatus).
public enum RemoteAcceptance
{
    None,
    OutOfRange,
    NotVisible,
    Accepted,
    Waiting
}
