/*
 * Data types for the dynamic-bone simulation: enums that take numeric casts of component settings,
 * the bundle of settings read from a bone at registration, and per-bone, per-collider and
 * per-particle state and snapshot structs built from Unity.Mathematics types.
 */
using Unity.Mathematics;
using UnityEngine;

namespace DynamicBoneBurst;

/// <summary>
/// The driver fills this by numeric cast from the bone's own freeze-axis setting, so these
/// underlying values must match that setting's values; renumbering them changes which axis is
/// frozen.
/// </summary>
public enum BoneFreezeAxis : byte
{
    None = 0,
    X = 1,
    Y = 2,
    Z = 3,
}

/// <summary>
/// Flags here and in the other structs are bytes rather than bool; byte is blittable, so the
/// structs can be copied as raw memory.
/// </summary>
public struct BoneState
{
    public int ParticleStart;
    public int ParticleCount;
    public int ColliderStart;
    public int ColliderCount;

    public int RefTransformIndex;

    public float UpdateRate;
    public float Time;
    public float Weight;
    public float DistanceToObject;
    public float ObjectScale;

    public float3 Gravity;
    public float3 LocalGravity;
    public float3 Force;
    public float3 ObjectMove;
    public float3 ObjectPrevPosition;

    public byte FreezeAxis;
    public byte DistantDisable;
    public byte DistantDisabled;
    public byte IsAnimatePhysics;
    public byte Enabled;
    public byte NeedsReset;
    public byte AppliedThisFrame;
}

/// <summary>
/// Filled by numeric cast from the collider component's bound setting, so the values must keep
/// matching it.
/// </summary>
public enum ColliderBound : byte
{
    Outside = 0,
    Inside = 1,
}

public struct ColliderConfig
{
    public float3 Center;
    public float Radius;
    public float Height;
    public byte Direction;
    public byte Bound;
    public byte Enabled;
}

/// <summary>
/// Filled by numeric cast from the collider component's direction setting, so 0, 1 and 2 must keep
/// matching it.
/// </summary>
public enum ColliderDirection : byte
{
    X = 0,
    Y = 1,
    Z = 2,
}

public struct ColliderWorldData
{
    public float3 WorldP0;
    public float3 WorldP1;
    public float WorldRadius;
    public byte IsCapsule;
    public byte Bound;
    public byte IsActive;
}

/// <summary>
/// Filled field by field from a DynamicBone and passed by in-reference to RegisterDynamicBone.
/// Transforms, curves and lists are references shared with their sources, not copies.
/// </summary>
public struct DynamicBoneRegistration
{
    public Transform OwnerTransform;
    public Transform Root;
    public float UpdateRate;
    public bool IsAnimatePhysics;
    public float Damping;
    public AnimationCurve DampingDistrib;
    public float Elasticity;
    public AnimationCurve ElasticityDistrib;
    public float Stiffness;
    public AnimationCurve StiffnessDistrib;
    public float Inert;
    public AnimationCurve InertDistrib;
    public float Radius;
    public AnimationCurve RadiusDistrib;
    public float EndLength;
    public Vector3 EndOffset;
    public Vector3 Gravity;
    public Vector3 Force;
    public BoneFreezeAxis FreezeAxis;
    public bool DistantDisable;
    public Transform ReferenceObject;
    public float DistanceToObject;
    /// <summary>
    /// Taken from GetWeight at registration; later changes arrive through OnDynamicBoneSetWeight.
    /// </summary>
    public float Weight;
    public bool Enabled;
    public System.Collections.Generic.IList<Transform>? Exclusions;
    /// <summary>
    /// The driver passes its reused scratch list here, which is cleared and refilled on the next
    /// bone registration.
    /// </summary>
    public System.Collections.Generic.IList<int>? ColliderHandles;
}

public struct OwnerTransformSnapshot
{
    public float3 WorldPosition;
    public float AbsLossyScaleX;
    public byte IsValid;
}

public struct ParticleData
{
    public int BoneIndex;
    public int ParentLocalIndex;
    public int TransformIndex;
    public int ChildCount;

    public float Damping;
    public float Elasticity;
    public float Stiffness;
    public float Inert;
    public float Radius;
    public float BoneLength;

    public float3 Position;
    public float3 PrevPosition;
    public float3 EndOffset;
    public float3 InitLocalPosition;
    public quaternion InitLocalRotation;
    public quaternion TempWorldRotation;
}

public struct ParticleOutput
{
    public float3 TargetLocalPosition;
    public quaternion TargetLocalRotation;
    public int ApplyMask;
}

public struct ParticleTransformSnapshot
{
    public float4x4 LocalToWorld;
    public float3 WorldPosition;
    public quaternion WorldRotation;
    public float3 LocalPosition;
    public quaternion LocalRotation;
    public byte IsValid;
}

public struct RefTransformSnapshot
{
    public float3 WorldPosition;
    public byte IsValid;
}
