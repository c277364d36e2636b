// Stand-in for Photon PUN (the game's networking): the info an RPC arrives with, and whether we are the master.
namespace Photon.Pun
{
    // Every RPC here comes from the master client, as in singleplayer, so the info holds nothing.
    public struct PhotonMessageInfo { }

    public static class PhotonNetwork
    {
        // Host: false to play as a guest.
        public static bool IsMasterClient = true;
    }
}
