/*
 * Exposes the creature personality axes to other code by handing a live creature to
 * WireBridge.Mind and returning its result unchanged.
 */
using UnityEngine;

namespace MinoLor
{
    // The single sanctioned reference surface. External profiles and mods read
    // this, so its shape is versioned and must not change incompatibly: add
    // fields rather than editing them; bump Version only for a breaking one.
    public static class TacticsApi
    {
        public const int Version = 1;

        // Per-creature personality axes, in this order:
        //   Aggression, Courage, Tactics, Retaliation, Cohesion.
        // Null when absent or disabled.
        public static float[] Mind(Character creature)
        {
            // Unity's boolean test also rejects a destroyed creature, not only null.
            if (!creature) return null;
            return WireBridge.Mind(creature);
        }
    }
}
