/*
 * Relays Unity animation events, which the animator calls by method name, to the LocustEnemyBase
 * on this object or a parent. General events such as attack hit, hurt, idle, wake and investigate
 * go to any locust. Leap, drill and grab events act only when that component is a
 * CorruptLocustEnemyAI and do nothing otherwise. The target is looked up once in Awake, so this
 * object must already sit under the enemy when it wakes.
 */
using UnityEngine;

namespace TemporalStormWeather.Enemies;

public class LocustAnimationEvents: MonoBehaviour
{
    /// <summary>
    /// Set once in Awake; every handler below dispatches through this reference.
    /// </summary>
    private LocustEnemyBase locustEnemy;

    void Awake()
    {
        locustEnemy = GetComponentInParent<LocustEnemyBase>();
    }

    // Attack Animation Events
    public void AttackHit()
    {
        locustEnemy.AttackHitFromAnimationEvent();
    }

    public void LeapStart()
    {
        // A plain locust has no leap, so this event does nothing for it.
        if (locustEnemy is CorruptLocustEnemyAI corruptLocust)
        {
            corruptLocust.StartLeapMovement();
        }
    }

    public void AttackFinished()
    {
        locustEnemy.AttackFinishedFromAnimationEvent();
    }

    public void Saw()
    {
        locustEnemy.SawSoundFromAnimationEvent();
    }

    public void DrillStart()
    {
        if (locustEnemy is CorruptLocustEnemyAI corruptLocust)
        {
            corruptLocust.DrillStartFromAnimationEvent();
        }
    }

    public void DrillEnd()
    {
        if (locustEnemy is CorruptLocustEnemyAI corruptLocust)
        {
            // Clears the drill flag directly; no method on the corrupt locust runs for this event.
            corruptLocust.drillActive = false;
        }
    }

    public void DrillSound()
    {
        if (locustEnemy is CorruptLocustEnemyAI corruptLocust)
        {
            corruptLocust.DrillSoundFromAnimationEvent();
        }
    }

    public void GrabFinished()
    {
        if (locustEnemy is CorruptLocustEnemyAI corruptLocust)
        {
            corruptLocust.GrabFinishedFromAnimationEvent();
        }
    }

    public void GrabDetach()
    {
        if (locustEnemy is CorruptLocustEnemyAI corruptLocust)
        {
            corruptLocust.GrabDetachFromAnimationEvent();
        }
    }

    public void GrabLandFinished()
    {
        if (locustEnemy is CorruptLocustEnemyAI corruptLocust)
        {
            corruptLocust.GrabLandFinishedFromAnimationEvent();
        }
    }

    // Other Animation Events
    public void Hurt() 
    {
        locustEnemy.HurtSoundFromAnimationEvent();
    }

    public void HurtFinished()
    {
        locustEnemy.HurtFinishedFromAnimationEvent();
    }

    /// <summary>
    /// The empty body still gives the Death animation event a receiver to call.
    /// </summary>
    public void Death()
    {
        // Death animation not used
    }

    public void Idle()
    {
        locustEnemy.IdleSoundFromAnimationEvent();
    }

    public void WakeFinished()
    {
        locustEnemy.WakeFinishedFromAnimationEvent();
    }

    public void InvestigateFinished()
    {
        locustEnemy.InvestigateFinishedFromAnimationEvent();
    }
}
