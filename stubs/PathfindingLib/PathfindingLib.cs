// Stand-in for PathfindingLib: on the flat NavMesh stand-in every path is the straight line, so a SmartPathTask
// answers at once (complete, succeeded, length = straight distance).
using System.Linq;

namespace PathfindingLib.API.SmartPathfinding
{
    public interface ISmartAI { }

    public struct SmartPathDestination
    {
        public Vector3 Position { get; set; }
    }

    public static class SmartPathfinding
    {
        static readonly HashSet<NavMeshAgent> agents = new HashSet<NavMeshAgent>();
        public static void RegisterSmartAgent(NavMeshAgent agent) => agents.Add(agent);
        public static void UnregisterSmartAgent(NavMeshAgent agent) => agents.Remove(agent);
    }

    public class SmartPathTask : IDisposable
    {
        Vector3 origin;
        List<Vector3> destinations = new List<Vector3>();
        public SmartPathTask() { }
        public bool IsStarted { get; private set; }
        public bool IsComplete => IsStarted;
        public void StartPathTask(NavMeshAgent agent, Vector3 origin, Vector3 destination) =>
            StartPathTask(agent, origin, new List<Vector3> { destination });
        public void StartPathTask(NavMeshAgent agent, Vector3 origin, List<Vector3> destinations)
        {
            this.origin = origin;
            this.destinations = destinations.ToList();
            IsStarted = true;
        }
        public bool PathSucceeded(int index) => IsComplete && index >= 0 && index < destinations.Count;
        public float GetPathLength(int index) => PathSucceeded(index) ? Vector3.Distance(origin, destinations[index]) : float.PositiveInfinity;
        public SmartPathDestination? GetResult(int index) =>
            PathSucceeded(index) ? new SmartPathDestination { Position = destinations[index] } : (SmartPathDestination?)null;
        public void Dispose() { IsStarted = false; destinations.Clear(); }
    }
}

namespace PathfindingLib.Utilities
{
    public static class AgentExtensions
    {
        public static Vector3 GetPathOrigin(this NavMeshAgent agent) => agent.transform.position;
    }
}
