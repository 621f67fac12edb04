// Stand-in for the game's DynamicBoneCollider component, from a paid asset that is not to be
// had: the settings that DynamicBoneJobDriver reads. The asset's own collision code is not
// rebuilt; the simulation in src/ does that work.
using UnityEngine;

public class DynamicBoneCollider : MonoBehaviour
{
    // Cast to ColliderDirection by number, so the order must match it.
    public enum Direction
    {
        X,
        Y,
        Z,
    }

    // Cast to ColliderBound by number, so the order must match it.
    public enum Bound
    {
        Outside,
        Inside,
    }

    public Vector3 m_Center;
    public float m_Radius;
    public float m_Height;
    public Direction m_Direction;
    public Bound m_Bound;
}
