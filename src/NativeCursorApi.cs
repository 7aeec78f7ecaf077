/*
 * Marks game objects for the hand cursor by adding a PointerHand component at most once, and
 * removes it again; both methods ignore null objects.
 */
using UnityEngine;

namespace WiresNativeCursorSupport
{
    public static class NativeCursorApi
    {
        public static void SetHand(GameObject go)
        {
            if (go != null && go.GetComponent<PointerHand>() == null)
                go.AddComponent<PointerHand>();
        }

        public static void Clear(GameObject go)
        {
            var hand = go != null ? go.GetComponent<PointerHand>() : null;
            if (hand != null)
                UnityEngine.Object.Destroy(hand);
        }
    }
}
