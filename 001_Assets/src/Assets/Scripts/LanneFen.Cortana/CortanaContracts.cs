/*
 * Contracts of the Cortana module: owner authentication from a proof string, a conversation model,
 * TOTP secret storage as bytes, a server event sink, a server action check, and state enums.
 */
namespace LanneFen.Cortana
{
    public interface IAuthProvider
    {
        string Label { get; }
        bool IsProduction { get; }
        OwnerSession Authenticate(string proof);
    }

    public interface IConversationModel
    {
        bool Available { get; }
        string Reply(string context, string userText);
    }

    public interface ISecretVault
    {
        byte[] GetTotpSecret();
        void SetTotpSecret(byte[] secret);
    }

    public interface IServerEventSink
    {
        bool Connected { get; }
        bool Submit(ServerEvent e);
    }

    public interface IServerValidator
    {
        bool IsActionPossible(string playerId, string action, string payload);
    }

    public enum IncidentState { Hypothesis, Validated }

    public enum ProposalState { Pending, Rejected, Applied, Undone, Failed }

    /// <summary>
    /// SizeRule marks a diagnosis definitive only when its reference is Approved.
    /// </summary>
    public enum RefStatus { TestPending, Approved }

    public enum Verdict { Ok, Confirmed, Suspicion, Aesthetic }
}
