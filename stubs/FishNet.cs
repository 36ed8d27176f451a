// Stand-in for FishNet's NetworkObject, the one FishNet type this plugin reads; not FishNet.
using UnityEngine;

namespace FishNet.Object
{
    /// <summary>A networked object; OwnerId is the owning client's id, -1 for none.</summary>
    public class NetworkObject : MonoBehaviour
    {
        public int OwnerId = -1;
    }
}
