/*
 * Traces PerformanceSendState's rules for creating and sending a report, using whole days counted
 * in DateTime ticks.
 */
using System;
using Xunit;

namespace TorriTec.Launcher.Tests {
    public class PerformanceSendStateTests {
        [Fact]
        public void NewReportNeedsAnAnswerADaySinceReportAndAttemptAndAClockNotBehind() {
            long day = TimeSpan.FromDays(1).Ticks;
            PerformanceSendState state = new PerformanceSendState { LastReportTicks = 10 * day, LastAttemptTicks = 10 * day };
            // At day 12, with neither an acknowledgement nor an unknown attempt, no new report is
            // allowed. Setting either flag allows one.
            Assert.False(state.MayCreate(12 * day));
            state.AttemptUnknown = true;
            Assert.True(state.MayCreate(12 * day));
            state.AttemptUnknown = false;
            state.Acknowledged = true;
            // With an acknowledgement, exactly one day after the report at day 10 is allowed, and
            // one tick earlier is not.
            Assert.True(state.MayCreate(11 * day));
            Assert.False(state.MayCreate(11 * day - 1));
            state.LastReportTicks = 5 * day;
            state.LastAttemptTicks = 11 * day;
            // The report is old, but the attempt at day 11 is less than a day back. Creation must
            // wait, while a further attempt is allowed at day 12.
            Assert.False(state.MayCreate(12 * day - 1));
            Assert.True(state.MayAttempt(12 * day));
            state.LastAttemptTicks = 30 * day;
            // A clock at day 20 is behind the attempt at day 30, so neither creating nor sending
            // is allowed.
            Assert.False(state.MayAttempt(20 * day));
            Assert.False(state.MayCreate(20 * day));
        }
    }
}
