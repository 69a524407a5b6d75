/*
 * Builds a two-bone, three-frame animation with two callback points, writes it with GetBytes and
 * checks that parsing gives back the same bytes and values. Other tests check that bones with
 * uneven frame counts cannot be written, that damaged header bytes and counts make Parse throw
 * ArgumentException, and that callback point text parses back.
 */
using System;
using System.Linq;
using TQ.Animation;
using Xunit;

namespace Tests
{
    public class AnimationTests
    {
        static Animation MakeAnimation()
        {
            // frame(i) holds the 14 values i*0.5 to (i+13)*0.5, so frame(4) runs from 2.0 to 8.5.
            Func<int, BoneAnimationFrame> frame = i => new BoneAnimationFrame(Enumerable.Range(i, 14).Select(x => x * 0.5f).ToArray());
            return new Animation(
                new[]
                {
                    new BoneAnimation("Bip01", new[] { frame(0), frame(1), frame(2) }),
                    new BoneAnimation("Bip01 Head", new[] { new BoneAnimationFrame(), frame(3), frame(4) })
                },
                new[] { new CallbackPoint("footstep", 1), new CallbackPoint("attack hit", 2) },
                24);
        }

        [Fact]
        public void AnimationParsesBackEqual()
        {
            var bytes = MakeAnimation().GetBytes();

            var animation = Animation.Parse(bytes);

            Assert.Equal(bytes, animation.GetBytes());
            Assert.Equal(24, animation.Fps);
            Assert.Equal(new[] { "Bip01", "Bip01 Head" }, animation.BoneAnimations.Select(x => x.BoneName));
            Assert.All(animation.BoneAnimations, x => Assert.Equal(3, x.BoneAnimationFrames.Length));
            // The second bone's first frame comes from the parameterless constructor, which gives
            // ScaleZ 1.
            Assert.Equal(1f, animation.BoneAnimations[1].BoneAnimationFrames[0].ScaleZ);
            // 4.5 is the sixth value of frame(4), (4 + 5) * 0.5, so Rotation1Z is read from index
            // 5.
            Assert.Equal(4.5f, animation.BoneAnimations[1].BoneAnimationFrames[2].Rotation1Z);
            Assert.Equal(new[] { "footstep", "attack hit" }, animation.CallbackPoints.Select(x => x.Identifier));
            Assert.Equal(new[] { 1, 2 }, animation.CallbackPoints.Select(x => x.Frame));
        }

        [Fact]
        public void BonesWithDifferentFrameCountsCannotBeWritten()
        {
            var animation = MakeAnimation();
            // The first bone keeps three frames while this one now has one.
            animation.BoneAnimations[1].BoneAnimationFrames = new BoneAnimationFrame[1];

            Assert.Throws<InvalidOperationException>(() => animation.GetBytes());
        }

        [Fact]
        public void BadHeadersAndCountsAreRejected()
        {
            var bytes = MakeAnimation().GetBytes();
            Func<int, int, byte[]> withInt = (offset, value) =>
            {
                var copy = (byte[])bytes.Clone();
                BitConverter.GetBytes(value).CopyTo(copy, offset);
                return copy;
            };
            var wrongHeader = (byte[])bytes.Clone();
            wrongHeader[3] = 3;

            Assert.Throws<ArgumentException>(() => Animation.Parse(wrongHeader));
            // Only the ints at offsets 4 and 8 change. -1 at either offset, 3 at offset 4 and 1000
            // at offset 8 must each be refused.
            Assert.Throws<ArgumentException>(() => Animation.Parse(withInt(4, -1)));
            Assert.Throws<ArgumentException>(() => Animation.Parse(withInt(8, -1)));
            Assert.Throws<ArgumentException>(() => Animation.Parse(withInt(4, 3)));
            Assert.Throws<ArgumentException>(() => Animation.Parse(withInt(8, 1000)));
        }

        [Fact]
        public void CallbackPointsParseFromTheTextTheyWrite()
        {
            var text = new CallbackPoint("swing", 12).GetString() + new CallbackPoint("", 0).GetString();

            var points = CallbackPoint.ParseMany(text);

            Assert.Equal(new[] { "swing", "" }, points.Select(x => x.Identifier));
            Assert.Equal(new[] { 12, 0 }, points.Select(x => x.Frame));
            // Text with a name but no frame still parses, with Frame -1.
            Assert.Equal(-1, CallbackPoint.Parse("name = \"x\"").Frame);
        }
    }
}
