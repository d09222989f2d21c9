/*
 * Drives play-rule types from the preview namespace directly with fixed inputs, without starting
 * the example. Each fact feeds chosen values and checks the resulting flags, counters or returned
 * value.
 */
using System;
using EvsaVel.Stage3Preview;
using Xunit;

namespace EvsaVel.Tests
{
    public class PlayRuleTests
    {
        [Fact]
        public void ScriptMachineRunsAFunctionOnItsArgument()
        {
            // Begin(1 argument, 1 local); push local 0; push 2; multiply; return the expression.
            var code = new byte[] { 0x02, 0, 1, 0, 1, 0x80 | 11, 0, 0, 0, 0x80 | 10, 0, 0, 0, 2, 0x80 | 16, 6 };
            // The program is built from the byte code at offset 0; Run(0, {21}) must return 42.
            var machine = new OriginalMscMachine(new OriginalMscProgram(DecodingTests.Program(code, 0)));
            Assert.Equal(42, machine.Run(0, new uint[] { 21 }));
        }

        [Fact]
        public void AimStartupGateOpensOnlyWhenTheBindBlendHasRunOut()
        {
            // Only this set of inputs passes; each later line changes one argument (second flag,
            // count 2, 0.5, 12 below 13, first flag) and must fail.
            Assert.True(OriginalAimStartupReady.Evaluate(true, false, 1f, 1, 13f, 13f));
            Assert.False(OriginalAimStartupReady.Evaluate(true, false, 1f, 1, 12f, 13f));
            Assert.False(OriginalAimStartupReady.Evaluate(true, true, 1f, 1, 13f, 13f));
            Assert.False(OriginalAimStartupReady.Evaluate(true, false, 1f, 2, 13f, 13f));
            Assert.False(OriginalAimStartupReady.Evaluate(true, false, 0.5f, 1, 13f, 13f));
            Assert.False(OriginalAimStartupReady.Evaluate(false, false, 1f, 1, 13f, 13f));
        }

        [Fact]
        public void MainPoseClockHoldsLoopsAndRecovers()
        {
            var clock = new DraratixMainPoseClock(0.56666666f);
            int rebinds = 0, steps = 0;
            Action rebind = () => rebinds++, step = () => steps++;
            for (int i = 0; i < 15; i++) clock.Step(rebind, step);
            Assert.Equal(15, clock.StartupFrames);
            Assert.Equal(10f / 60f, clock.Seconds, 5);
            Assert.Equal(0, rebinds);
            // Setting Fired makes the next Step rebind once and reset Seconds, while the step
            // action still runs on every call, 16 in all.
            clock.Fired = true;
            clock.Step(rebind, step);
            Assert.Equal(1, clock.LoopBinds);
            Assert.Equal(1, rebinds);
            Assert.Equal(0f, clock.Seconds);
            Assert.Equal(16, steps);
            clock.BeginRecovery();
            // After BeginRecovery, 23 steps leave it incomplete and the 24th completes it.
            for (int i = 0; i < 23; i++) clock.Step(null, null);
            Assert.False(clock.Complete);
            clock.Step(null, null);
            Assert.True(clock.Complete);
            var partitioned = new DraratixMainPoseClock(1f);
            // Twenty pairs of 0.01 s and 0.04 s add up to 1 s and must give 60 ticks, however the
            // time is split.
            for (int i = 0; i < 20; i++) { partitioned.Advance(0.01f, null, null); partitioned.Advance(0.04f, null, null); }
            Assert.Equal(60, partitioned.Tick);
        }

        [Fact]
        public void BoostDashReleaseSelectorEndsOnlyWhenTheBoostButtonIsReleased()
        {
            var selector = new DraratixBDInputSelector();
            // The two calls differ only in the third flag and the 128 bit of the last argument;
            // only the second call ends the selector.
            selector.Select(29, 1, false, 100, 128 | 4);
            Assert.False(selector.IsEnd);
            selector.Select(29, 1, true, 100, 4);
            Assert.True(selector.IsEnd);
        }
    }
}
