/*
 * Stand-in for Photon PUN with one client: an RPC to RpcTarget.All runs at once, here, on every
 * component of the PhotonView's GameObject that has the named method, as PUN does for the local
 * client.
 */
using UnityEngine;

namespace Photon.Pun;

public enum RpcTarget { All }

public class PhotonView : MonoBehaviour
{
    public void RPC(string methodName, RpcTarget target, params object[] parameters) =>
        gameObject.SendMessage(methodName, parameters);
}

public class MonoBehaviourPun : MonoBehaviour
{
    /// <summary>The PhotonView on the same GameObject, null when there is none.</summary>
    public PhotonView photonView => GetComponent<PhotonView>();
}
