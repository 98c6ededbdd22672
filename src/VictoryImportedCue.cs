/*
 * Serializable record of an imported celebration cue; Copy also copies its permission and leaves a
 * null permission null.
 */
using System;

namespace Torrinex
{
    [Serializable]
    internal sealed class VictoryImportedCue
    {
        public int actor;
        public double startedAt;
        public CelebrationPermission permission;

        public VictoryImportedCue Copy() => new VictoryImportedCue {
            actor = actor, startedAt = startedAt, permission = permission?.Copy() };
    }
}
