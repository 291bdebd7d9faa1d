// Stand-in for the Unity engine's navigation agent. The monster's Update moves it toward its
// destination; there is no navigation mesh, so an enabled agent is always on it.
namespace UnityEngine.AI
{
    public sealed class NavMeshAgent : Behaviour
    {
        Vector3? _destination;

        public bool isOnNavMesh { get { return enabled; } }
        public float speed { get; set; } = 3.5f;
        public Vector3 destination { get { return _destination ?? transform.position; } set { _destination = value; } }
        public bool SetDestination(Vector3 target) { destination = target; return true; }
    }
}
