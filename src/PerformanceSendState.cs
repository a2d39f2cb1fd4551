/*
 * Holds serializable send state, with two checks that allow a new report or attempt only after at
 * least one full day since the stored tick values.
 */
using System;
using System.Runtime.Serialization;

namespace TorriTec.Launcher {
    [DataContract]
    internal sealed class PerformanceSendState {
        [DataMember(Order = 0)] internal long LastReportTicks;
        [DataMember(Order = 1)] internal long LastAttemptTicks;
        [DataMember(Order = 2)] internal string Secret;
        [DataMember(Order = 3)] internal string ZipSha;
        [DataMember(Order = 4)] internal bool Acknowledged;
        [DataMember(Order = 5)] internal bool AttemptUnknown;
        /// <summary>
        /// EmitDefaultValue false omits a null hash or zero byte count from the serialized output.
        /// </summary>
        [DataMember(Order = 6, EmitDefaultValue = false)] internal string ObservationSha;
        [DataMember(Order = 7, EmitDefaultValue = false)] internal long ObservationBytes;

        /// <summary>
        /// Needs an acknowledged or unknown prior attempt, a day since the last report and a day
        /// since the last attempt; a clock earlier than either stored time gives false.
        /// </summary>
        internal bool MayCreate(long now) {
            return (Acknowledged || AttemptUnknown) &&
                   now >= LastReportTicks && now - LastReportTicks >= TimeSpan.FromDays(1).Ticks &&
                   MayAttempt(now);
        }

        internal bool MayAttempt(long now) {
            return now >= LastAttemptTicks && now - LastAttemptTicks >= TimeSpan.FromDays(1).Ticks;
        }
    }
}
