// Does the host's part and no more: loads the plug-in as BepInEx does, builds one small scene and
// plays frames on the engine stand-in, printing where the chain's tip is.
using System;
using System.Collections.Generic;
using DynamicBoneBurst.BepInExExample;
using UnityEngine;
using Object = UnityEngine.Object;

// BepInEx adds each plug-in as a component of its own GameObject, kept across scenes.
var loader = new GameObject("BepInEx_Manager");
Object.DontDestroyOnLoad(loader);
loader.AddComponent<DynamicBoneBurstPlugin>();

var camera = new GameObject("Main Camera");
camera.transform.localPosition = new Vector3(0f, 1f, -10f);
camera.AddComponent<Camera>();

// A tail of four bones along +X, one unit apart, a metre above the ground.
var character = new GameObject("Character");
character.transform.localPosition = new Vector3(0f, 1f, 0f);
Transform parent = character.transform;
Transform tip = null;
for (int i = 0; i < 4; i++)
{
    tip = new GameObject("Tail" + i).transform;
    tip.SetParent(parent, false);
    tip.localPosition = i == 0 ? Vector3.zero : new Vector3(1f, 0f, 0f);
    parent = tip;
}

// A sphere wide enough to be a mound of ground under the tail, its top half a metre up.
var ground = new GameObject("Ground");
ground.transform.localPosition = new Vector3(2f, -19.5f, 0f);
var collider = ground.AddComponent<DynamicBoneCollider>();
collider.m_Radius = 20f;

var bone = character.AddComponent<DynamicBone>();
bone.m_Root = character.transform.GetChild(0);
bone.m_Damping = 0.2f;
bone.m_Radius = 0.05f;
bone.m_EndLength = 0.5f;
bone.m_Gravity = new Vector3(0f, -0.01f, 0f);
bone.m_Colliders = new List<DynamicBoneCollider> { collider };

for (int frame = 1; frame <= 60; frame++)
{
    FrameRunner.RunFrame(1f / 60f);
    if (frame == 1)
    {
        // Gravity in the pose the bone was set up in is cancelled, so the character rolls onto
        // its side, about the tail's own axis, and the tail meets gravity in full.
        character.transform.localRotation = Quaternion.AngleAxis(90f, new Vector3(1f, 0f, 0f));
        Console.WriteLine("frame 1: the character rolls onto its side");
    }
    if (frame % 5 == 0)
    {
        Console.WriteLine($"frame {frame}: tip {tip.position}");
    }
}
