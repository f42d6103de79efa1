/*
 * Services implementing this let callers stop or restart them, notify the user, broadcast JSON
 * events and report their mode, id and public key.
 */
namespace CompanionService
{
    public interface ICompanionServiceBase
    {
        void StopRequest(string reason, bool restart);
        void NotifyUser(int timeout, string title, string text, string icon);
        void BroadcastEventMessage(string json_data);
        string GetMode();
        string GetUniqueId();
        string GetPublicKey();
    }
}
