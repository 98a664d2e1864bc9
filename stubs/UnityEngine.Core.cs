// Stand-in for the game engine's core (UnityEngine): objects, math, time, physics, input and data loading,
// written from the plugin's calls so that its own code runs outside the engine. Nothing is drawn.
namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }
}
