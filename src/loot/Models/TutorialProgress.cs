/*
 * Tracks tutorial settings and shown steps. A step can show only in round 1, while enabled, not
 * skipped or completed, and not shown before.
 */
using System.Collections.Generic;

namespace loot.Models
{
    public class TutorialProgress
    {
        public bool Enabled { get; set; }
        public bool Skipped { get; set; }
        public bool Completed { get; set; }
        public HashSet<TutorialStep> Shown { get; set; } = [];
        public bool CanShow(TutorialStep step, int round) => Enabled && !Skipped && !Completed && round == 1 && !Shown.Contains(step);
    }
}
