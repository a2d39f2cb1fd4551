using System;

namespace TorriTec.Launcher {
    [System.Runtime.Serialization.DataContractAttribute]
    internal sealed class PerformanceSendState {
        [System.Runtime.Serialization.DataMemberAttribute(Order = 0)] internal long LastReportTicks;
        [System.Runtime.Serialization.DataMemberAttribute(Order = 1)] internal long LastAttemptTicks;
        [System.Runtime.Serialization.DataMemberAttribute(Order = 2)] internal string Secret;
        [System.Runtime.Serialization.DataMemberAttribute(Order = 3)] internal string ZipSha;
        [System.Runtime.Serialization.DataMemberAttribute(Order = 4)] internal bool Acknowledged;
        [System.Runtime.Serialization.DataMemberAttribute(Order = 5)] internal bool AttemptUnknown;
        /// <summary>
        /// Null or zero values here are left out when serialized.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(Order = 6, EmitDefaultValue = false)] internal string ObservationSha;
        [System.Runtime.Serialization.DataMemberAttribute(Order = 7, EmitDefaultValue = false)] internal long ObservationBytes;

        /// <summary>
        /// A new report needs the previous one confirmed or its send outcome unknown, one day since
        /// the last report, and an allowed attempt.
        /// </summary>
        internal bool MayCreate(long now) {
            return (Acknowledged || AttemptUnknown) &&
                   now >= LastReportTicks && now - LastReportTicks >= TimeSpan.FromDays(1).Ticks &&
                   MayAttempt(now);
        }

        internal bool MayAttempt(long now) {
            // A clock behind the stored time blocks sending. Otherwise sending opens
            // 864,000,000,000 ticks (one day) after the last attempt.
            return now >= LastAttemptTicks && now - LastAttemptTicks >= TimeSpan.FromDays(1).Ticks;
        }
    }
}
