/*
 * Checks two parsers without building a scene. The message parser is tested on a missing type and
 * on payloads that are nested, not objects or absent. The muscle animation parser is tested on
 * duration, loop and each keyframe's muscle indices and values.
 */
using DigitalHuman.App;
using DigitalHuman.Core;
using Xunit;

namespace DigitalHuman.Tests
{
    public class RulesTests
    {
        [Fact]
        public void MessageParserReadsTheTypeAndTheWholeNestedPayload()
        {
            Assert.Equal("", WSMessageParser.ParseType("""{"ts":5}"""));
            // Braces inside the payload must not end it early; name is read after the nested inner
            // object.
            var nested = WSMessageParser.ParsePayload<PlayAnimationPayload>("""{"type":"x","payload":{"inner":{"k":{}},"name":"wave"},"ts":1}""");
            Assert.Equal("wave", nested.name);
            // A payload that is a number yields null, and so does a missing payload.
            Assert.Null(WSMessageParser.ParsePayload<PlayAnimationPayload>("""{"type":"x","payload":5}"""));
            Assert.Null(WSMessageParser.ParsePayload<PlayAnimationPayload>("""{"type":"x"}"""));
        }

        [Fact]
        public void MuscleAnimationParserReadsLoopDurationAndEachKeyframesMuscles()
        {
            // Muscle keys are strings that become integer indices, kept in the order written.
            var anim = MuscleAnimPlayer.ParseAnimation("""{"format":"muscles","duration":2.5,"loop":true,"keyframes":[{"time":0,"muscles":{"1":0.5,"7":-0.25}},{"time":1.5,"muscles":{}}]}""");
            Assert.Equal(2.5f, anim.duration);
            Assert.True(anim.loop);
            Assert.Equal(2, anim.keyframes.Length);
            Assert.Equal(new[] { 1, 7 }, anim.keyframes[0].muscleIndices);
            Assert.Equal(new[] { 0.5f, -0.25f }, anim.keyframes[0].muscleValues);
            Assert.Equal(1.5f, anim.keyframes[1].time);
        }
    }
}
