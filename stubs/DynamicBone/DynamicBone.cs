// Stand-in for the game's DynamicBone component, from a paid asset that is not to be had: the
// fields that DynamicBoneJobDriver reads, the weight, and the messages that the plug-in's hooks
// take over. The asset's own simulation is not rebuilt.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class DynamicBone : MonoBehaviour
{
    public enum UpdateMode
    {
        Normal,
        AnimatePhysics,
    }

    // Cast to BoneFreezeAxis by number, so the order must match it.
    public enum FreezeAxis
    {
        None,
        X,
        Y,
        Z,
    }

    public Transform m_Root;
    public float m_UpdateRate;
    public UpdateMode m_UpdateMode;
    public float m_Damping;
    public AnimationCurve m_DampingDistrib;
    public float m_Elasticity;
    public AnimationCurve m_ElasticityDistrib;
    public float m_Stiffness;
    public AnimationCurve m_StiffnessDistrib;
    public float m_Inert;
    public AnimationCurve m_InertDistrib;
    public float m_Radius;
    public AnimationCurve m_RadiusDistrib;
    public float m_EndLength;
    public Vector3 m_EndOffset;
    public Vector3 m_Gravity;
    public Vector3 m_Force;
    public List<DynamicBoneCollider> m_Colliders;
    public List<Transform> m_Exclusions;
    public FreezeAxis m_FreezeAxis;
    public bool m_DistantDisable;
    public Transform m_ReferenceObject;
    public float m_DistanceToObject;

    private float m_Weight = 1f;

    // The plug-in's hooks replace Start, OnEnable and OnDisable, where the asset sets up and
    // resets its own simulation.
    private void Start()
    {
    }

    private void OnEnable()
    {
    }

    private void OnDisable()
    {
    }

    // Not inlined, so the hooks patched into these bodies see every call.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetWeight(float weight)
    {
        m_Weight = weight;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetWeight()
    {
        return m_Weight;
    }
}
