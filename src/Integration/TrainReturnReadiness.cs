/*
 * Checks whether a return can proceed: a start must have been notified, no session may be ending,
 * and at least the expected number of distinct non-zero members must all be ready and loaded.
 */
using System;
using System.Collections.Generic;

namespace MimesisPowerUps.Integration
{
    internal static class TrainReturnReadiness
    {
        internal static bool AreAllMembersReady(int expected,
            ICollection<ulong>? loaded,
            IEnumerable<KeyValuePair<ulong, bool>>? members,
            bool startNotified,
            bool sessionEnding)
        {
            if (!startNotified || sessionEnding || expected <= 0 || loaded == null || members == null)
                return false;

            var ready = new HashSet<ulong>();
            foreach (var member in members)
            {
                // Zero keys are skipped and never counted.
                if (member.Key == 0)
                    continue;
                if (!member.Value || !loaded.Contains(member.Key))
                    return false;
                ready.Add(member.Key);
            }
            // The set counts duplicate keys once, so expected 3 with members 5, 5, 7 gives 2 and
            // returns false.
            return ready.Count >= expected;
        }
    }
}
