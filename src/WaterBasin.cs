using UnityEngine;

namespace Torrinex
{
    // Cools any ember that stays inside the trigger.
    public sealed class WaterBasin : MonoBehaviour
    {
        /// <summary>
        /// Called every physics step while overlapping; colliders without an Ember are skipped.
        /// </summary>
        void OnTriggerStay(Collider other) { var ember = other.GetComponent<Ember>(); if (ember) ember.Cool(); }
    }
}
