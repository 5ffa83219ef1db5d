/*
 * Tags a chest with its choice category, last interactor and captured reward batch.
 */
using RoR2;
using UnityEngine;

namespace ThreeChoiceChests
{
    public class ThreeChoiceChestMarker : MonoBehaviour
    {
        public ThreeChoiceChestCategory category;
        public Interactor lastInteractor;
        internal ChestRewardCapture.Batch rewardBatch;
    }
}
