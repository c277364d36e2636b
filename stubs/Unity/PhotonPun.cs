// Stand-in for Photon PUN (the game's networking): the info an RPC arrives with, and whether we are the master.
namespace Photon.Pun
{
    public struct PhotonMessageInfo
    {
        // False (the default) when the master client sent it, as in singleplayer.
        public bool SentByGuest;
    }

    public static class PhotonNetwork
    {
        // Host: false to play as a guest.
        public static bool IsMasterClient = true;
    }
}
