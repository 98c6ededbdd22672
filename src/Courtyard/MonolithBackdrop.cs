using UnityEngine;

namespace Torrinex
{
    /// Under the monolith look a court room stands against its own backdrop: the world's distant
    /// scenery is hidden while the room lives and shown again when it goes.
    public sealed class MonolithBackdrop : MonoBehaviour
    {
        GameObject hidden;

        public void Hide(Courtyard world)
        {
            if (world == null || world.DistantTowers == null || !world.DistantTowers.activeSelf) return;
            hidden = world.DistantTowers;
            hidden.SetActive(false);
        }

        void OnDestroy()
        {
            if (hidden != null) hidden.SetActive(true);
        }
    }
}
