/*
 * Exercises client UI pieces without the running game: the doll compositor, the match timeline and
 * the store's section filter. Build composes a doll from the text Registry and the one-pixel mask
 * Art, and Px slices single RGBA pixels out of the result. Segment makes frame feeds whose snap[0]
 * is the tick times ten, so a pose reveals which tick, or fraction of one, the timeline is
 * rendering. StoreUi is reached by reflection, and its static Present field is put back to null in
 * a finally block so later tests do not inherit it.
 */
using System.Collections.Generic;
using EVTATRO.Client.UI;
using Game.Contracts;
using Xunit;

namespace Tests
{
    public class UiPartsTests
    {
        // An 8x12 canvas: neck at row 4, hips at row 8, head box at (2,0) 4x4.
        const string Registry =
            "G male 8 12 4 8 2 0 4 4\nG female 8 12 4 8 2 0 4 4\n" +
            "I male body 0 - body 0 0 8 12\nI male shirt 0 - shirt 0 4 8 4\n" +
            "I male headskin 1 - head 2 0 4 4\nI male face 1 - face 2 1 4 2\nI male hair 1 - hair 2 0 4 2\n";

        // Mask art: red = first colour, green = second, blue = plain white.
        static Decoded Art(string gender, string file) => file switch
        {
            "shirt" => new Decoded { W = 1, H = 2, Rgba = new byte[] { 255, 0, 0, 255, 0, 255, 0, 255 } },
            "face" => new Decoded { W = 1, H = 1, Rgba = new byte[] { 0, 0, 255, 255 } },
            _ => new Decoded { W = 1, H = 1, Rgba = new byte[] { 255, 0, 0, 255 } },
        };

        /// <summary>
        /// Skin is a mid grey of 0.5, which comes out as 127 per channel in the asserts; the
        /// shirt's first colour is green and its second blue, and the hair is red.
        /// </summary>
        static DollPixels Build(out Doll doll)
        {
            doll = new Doll(DollRegistry.Parse(Registry), Art);
            var spec = new DollSpec
            {
                Skin = new[] { 0.5f, 0.5f, 0.5f }, HairColor = new[] { 1f, 0f, 0f },
                Shirt = new DollGarment(0, new[] { 0f, 1f, 0f }, new[] { 0f, 0f, 1f })
            };
            return doll.Build(spec, false);
        }

        /// <summary>
        /// The offset is (y * w + x) * 4, so pixel (0,5) on the 8-wide canvas is bytes 160 to 163.
        /// </summary>
        static byte[] Px(byte[] buf, int w, int x, int y) => buf[((y * w + x) * 4)..((y * w + x) * 4 + 4)];

        [Fact]
        public void DollLaysItemsTintedWithTheSpecColours()
        {
            var px = Build(out _);
            // The shirt sits at row 4, 4 rows high, over 1x2 art, so rows 4-5 take the red mask
            // (first colour) and rows 6-7 the green one (second colour).
            Assert.Equal(new byte[] { 0, 255, 0, 255 }, Px(px.Body, 8, 0, 5));      // shirt, first colour
            Assert.Equal(new byte[] { 0, 0, 255, 255 }, Px(px.Body, 8, 0, 7));      // shirt, second colour
            Assert.Equal(new byte[] { 127, 127, 127, 255 }, Px(px.Body, 8, 0, 10)); // skin below it
            // The face item covers rows 1-2 of the head with blue art, which stays white; row 3
            // lies outside it and shows the head skin.
            Assert.Equal(new byte[] { 255, 255, 255, 255 }, Px(px.HeadTop, 8, 3, 1)); // face over head skin
            Assert.Equal(new byte[] { 127, 127, 127, 255 }, Px(px.HeadTop, 8, 3, 3));
            Assert.Equal(new byte[] { 255, 0, 0, 255 }, Px(px.HairTop, 8, 3, 1));
            // Hair covers only rows 0-1, so pixel (3,3) of the hair layer has alpha 0; the index
            // (3 * 8 + 3) * 4 + 3 is that pixel's alpha byte.
            Assert.Equal(0, px.HairTop[(3 * 8 + 3) * 4 + 3]);
            Assert.Null(px.HeadTopBlink);
        }

        [Fact]
        public void DollBandsCutTheirLayersRows()
        {
            var px = Build(out var doll);
            // The neck row 4 from the registry ends the head, so the head and hair bands are the
            // first 4 rows of 8 pixels, 128 bytes.
            Assert.Equal(4, px.HeadBottom);
            Assert.Equal(px.HeadTop[..(8 * 4 * 4)], doll.HeadBand(px, false));
            Assert.Equal(px.HairTop[..(8 * 4 * 4)], doll.HairBand(px));
            // Legs run from the hip row 8 to the height 12, again 4 rows of 128 bytes, which start
            // at byte 8 * 8 * 4 = 256 of the body.
            var legs = doll.BodyBand(px, px.HipY, px.H);
            Assert.Equal(8 * 4 * 4, legs.Length);
            Assert.Equal(px.Body[(8 * 8 * 4)..], legs);
        }

        static MatchFeedDto Segment(int from, int to)
        {
            var frames = new List<MatchStateDto>();
            for (int t = from; t <= to; t++)
            {
                var snap = new float[100];
                snap[0] = t * 10f;
                frames.Add(new MatchStateDto { tick = t, clockText = "t" + t, scoreA = t / 5, flags = new int[22], slotPart = new int[22], snap = snap });
            }
            return new MatchFeedDto { id = "m", frames = frames.ToArray() };
        }

        [Fact]
        public void TimelinePlaysBehindTheNewestTickBetweenTicks()
        {
            var tl = new MatchTimeline();
            var pose = new float[100];
            // An empty timeline has nothing to pose and answers false.
            Assert.False(tl.Pose(pose, out _));
            tl.Ingest(Segment(0, 10), 0.0, 0.1);
            Assert.Equal(10, tl.LatestTick);
            tl.Advance(0.1, 0.016);
            // Starts 0.6 s (6 ticks at the assumed 10 a second) behind the newest tick.
            Assert.True(tl.Pose(pose, out var d));
            Assert.Equal(4.0, tl.RenderTick, 3);
            Assert.Equal("t4", d.ClockText);
            // Snap values are blended between frames, so pose[0] tracks RenderTick * 10 even
            // between whole ticks, while the reported tick is the rounded one.
            tl.Advance(0.15, 0.05);
            Assert.True(tl.Pose(pose, out d));
            Assert.InRange(tl.RenderTick, 4.01, 4.99);
            Assert.Equal(tl.RenderTick * 10, pose[0], 2);
            Assert.Equal((int)System.Math.Round(tl.RenderTick), d.Tick);
        }

        [Fact]
        public void TimelineDrainsToFalseAndTakesOnlyNewerTicks()
        {
            var tl = new MatchTimeline();
            var pose = new float[100];
            tl.Ingest(Segment(0, 10), 0.0, 0.1);
            // The second segment overlaps ticks 5-10; only 11 and 12 are new, and the newest tick
            // becomes 12.
            tl.Ingest(Segment(5, 12), 0.2, 0.3);
            Assert.Equal(12, tl.LatestTick);
            tl.Advance(0.3, 0.016);
            // Twenty advances of 0.25 s outrun the buffer: rendering stops at the newest tick 12
            // and Pose turns false once drained.
            for (int i = 0; i < 20; i++) tl.Advance(0.5 + i * 0.25, 0.25);
            Assert.Equal(12.0, tl.RenderTick, 3);
            Assert.False(tl.Pose(pose, out _));
            tl.Ingest(Segment(13, 20), 6.0, 6.1);
            tl.Advance(6.2, 0.016);
            Assert.True(tl.Pose(pose, out var d));
            // scoreA is t / 5 in integer division, so 2 shows the pose comes from the new frames
            // at tick 13 or 14.
            Assert.Equal(2, d.ScoreA);
        }

        [Fact]
        public void StoreOffersOnlySectionsAndSlotsOnSale()
        {
            var ui = typeof(Doll).Assembly.GetType("EVTATRO.Client.UI.StoreUi");
            // Call invokes a static StoreUi method by name and casts its result to a string array.
            string[] Call(string m, params object[] a) => (string[])ui.GetMethod(m).Invoke(null, a);
            var present = ui.GetField("Present");
            try
            {
                // Before Present is set, all four sections are offered.
                Assert.Equal(new[] { "avatar", "outfit", "profile", "items" }, Call("ActiveSections"));
                present.SetValue(null, new HashSet<string> { "hair", "face", "kit" });
                Assert.Equal(new[] { "avatar", "items" }, Call("ActiveSections"));
                Assert.Equal(new[] { "hair", "face" }, Call("SlotsOf", "avatar"));
                Assert.Equal(new[] { "kit" }, Call("SlotsOf", "items"));
            }
            finally { present.SetValue(null, null); }
        }
    }
}
