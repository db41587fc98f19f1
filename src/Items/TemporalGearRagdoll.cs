/*
 * A breakable copy of the gear, spawned when the gear breaks. On Awake it registers in a static
 * set and caches its child audio source, rigidbodies and renderers. BreakOpen plays the break
 * sound, turns each rigidbody piece into a colliding dynamic body, throws it outward from the
 * origin and starts an endless glow pulse. Clear destroys every registered ragdoll.
 */
using HatLib.Tools;
using System;
using System.Collections;
using System.Collections.Generic;
using TemporalStormWeather.Utils;
using UnityEngine;

namespace TemporalStormWeather.Items;

public class TemporalGearRagdoll : MonoBehaviour
{
    /// <summary>
    /// Registry filled in Awake and emptied in OnDestroy, so Clear can reach every live ragdoll.
    /// </summary>
    private static readonly HashSet<TemporalGearRagdoll> ActiveRagdolls = new();

    [Header("Audio")]
    [SerializeField] private AudioClip breakClip;

    private AudioSource breakAudioSource;
    private Rigidbody[] breakPieces;
    private Renderer[] materialRenderers;
    private MaterialPropertyBlock propertyBlock;

    private void Awake()
    {
        ActiveRagdolls.Add(this);
        
        breakAudioSource = GetComponentInChildren<AudioSource>();
        breakPieces = GetComponentsInChildren<Rigidbody>();
        materialRenderers = GetComponentsInChildren<Renderer>();
        propertyBlock = new MaterialPropertyBlock();
    }

    private void OnDestroy()
    {
        ActiveRagdolls.Remove(this);
    }

    public static void Clear()
    {
        // Destroy is deferred by Unity, so OnDestroy removals do not modify the set during this
        // loop; the set is cleared explicitly afterwards.
        foreach (var ragdoll in ActiveRagdolls)
        {
            if (ragdoll != null)
                Destroy(ragdoll.gameObject);
        }
        
        ActiveRagdolls.Clear();
    }

    public void BreakOpen(Vector3 origin, float glowStrength, float rustAmount)
    {
        ShowBreakGlow(glowStrength, rustAmount);
        
        breakAudioSource.pitch = 1f;
        AudioTools.PlayOneShot(breakAudioSource, breakClip);
        
        for (int i = 0; i < breakPieces.Length; i++)
        {
            Rigidbody piece = breakPieces[i];
            // The push direction uses the centre of the piece's combined renderer bounds, falling
            // back to the rigidbody's centre of mass when it has no renderers.
            Renderer[] pieceRenderers = piece.GetComponentsInChildren<Renderer>();

            Vector3 pieceCenter = piece.worldCenterOfMass;

            if (pieceRenderers.Length > 0)
            {
                Bounds bounds = pieceRenderers[0].bounds;

                for (int r = 1; r < pieceRenderers.Length; r++)
                    bounds.Encapsulate(pieceRenderers[r].bounds);

                pieceCenter = bounds.center;
            }

            Vector3 direction = pieceCenter - origin;
            // Adds a small upward bias so pieces fly up as well as outward.
            direction.y += 0.2f;
            
            // Pieces take the ragdoll's layer, and their triggers become solid colliders so they
            // hit the world.
            foreach (Transform transform in piece.GetComponentsInChildren<Transform>(true))
                transform.gameObject.layer = gameObject.layer;

            foreach (Collider collider in piece.GetComponentsInChildren<Collider>())
                collider.isTrigger = false;

            piece.isKinematic = false;
            piece.useGravity = true;
            piece.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            
            // Velocities are zeroed so each piece starts from rest before a 14-unit outward
            // impulse and a random torque impulse of up to 32.
            piece.velocity = Vector3.zero;
            piece.angularVelocity = Vector3.zero;
            
            piece.WakeUp();

            piece.AddForce(direction.normalized * 14f, ForceMode.Impulse);
            piece.AddTorque(UnityEngine.Random.insideUnitSphere * 32f, ForceMode.Impulse);
        }

        StartCoroutine(PulseGlow(glowStrength, rustAmount));
    }

    /// <summary>
    /// Never ends on its own; it stops only when the ragdoll is destroyed.
    /// </summary>
    private IEnumerator PulseGlow(float glowStrength, float rustAmount)
    {
        while (true)
        {
            // Pulse goes from 0 to 1 over a 1.4 s period, peaking at t = 0.35 s, and adds up to
            // 0.35 glow on top of the break glow.
            float pulseAmount = (Mathf.Sin((Time.time / 1.4f) * MathF.PI * 2f) * 0.5f) + 0.5f;

            ShowBreakGlow(glowStrength + 0.35f * pulseAmount, rustAmount);
            yield return null;
        }
    }

    private void ShowBreakGlow(float glowStrength, float rustAmount)
    {
        for (int i = 0; i < materialRenderers.Length; i++)
            TemporalMaterialUtils.SetTemporalState(materialRenderers[i], propertyBlock, glowStrength, rustAmount);
    }
}
