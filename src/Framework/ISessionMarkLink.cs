namespace Solrelix.ItemMarker.Framework;

/// <summary>
/// The datagram transport that SessionMarkDispatch shares marks over.
/// </summary>
public interface ISessionMarkLink
{
    bool Send(ulong peerId, byte[] payload);

    bool TryReceive(out ulong senderId, out byte[] payload);
}
