namespace NorvaLor.Online.Matchmaking
{
    /// <summary>Datagrams to everyone listening and from anyone: what LanMatchmaker hears and says its adverts over.</summary>
    public interface IDatagramLink
    {
        void Broadcast(byte[] data, int count);
        bool TryReceive(byte[] buffer, out int count, out string from);
        void Close();
    }
}
