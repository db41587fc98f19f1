/*
 * Relays calls from public parameterless methods, suited to animation events, to the BellEnemyAI
 * on this object or an ancestor, resolved once in Awake.
 */
using UnityEngine;

namespace TemporalStormWeather.Enemies
{
    public class BellAnimationEvents : MonoBehaviour
    {
        private BellEnemyAI bellEnemy;

        private void Awake()
        {
            // Searches this object first, then its parents; if none is found, every forwarding
            // method throws NullReferenceException.
            bellEnemy = GetComponentInParent<BellEnemyAI>();
        }

        public void Listen()
        {
            bellEnemy.ListenSoundFromAnimationEvent();
        }

        public void ListenFinished()
        {
            bellEnemy.ListenFinishedFromAnimationEvent();
        }

        public void HideFinished()
        {
            bellEnemy.HideFinishedFromAnimationEvent();
        }

        public void UnhideFinished()
        {
            bellEnemy.UnhideFinishedFromAnimationEvent();
        }
    }
}
