/*
 * Checks the Timeline's firing rules without the engine. A timed entry fires once, at the first
 * check after its timecode. A lerp entry fires on each check strictly inside its bounds. Finished
 * entries leave the list.
 */
using System.Collections.Generic;
using Timed;
using Xunit;

namespace IsoTests
{
    public class TimedTests
    {
        [Fact]
        public void TimedOperationFiresOnceStrictlyAfterItsTimecodeThenIsDropped()
        {
            var fired = new List<uint>();
            var timeline = new Timeline();
            // The callback adds the param 7 to the timecode, so the one expected firing records
            // 100 + 7 = 108.
            timeline.operations.Add(new TimedOperation(100, (s, e) => fired.Add(e.timecode + (uint)(int)e.param[0]), 7));

            timeline.Check(99);
            timeline.Check(100);
            Assert.Empty(fired);
            Assert.Single(timeline.operations);

            timeline.Check(101);
            timeline.Check(102);
            Assert.Equal(new uint[] { 108 }, fired);
            Assert.Empty(timeline.operations);
        }

        [Fact]
        public void LerpOperationFiresOnlyStrictlyBetweenItsBoundsAndEndsOnlyAfterEnd()
        {
            var fired = new List<string>();
            var timeline = new Timeline();
            timeline.operations.Add(new LerpOperation(100, 200, (s, e) => fired.Add(e.begin + "<" + e.current + "<" + e.end + ":" + e.param[0]), "p"));

            foreach (uint t in new uint[] { 50, 100, 150, 199, 200 })
                timeline.Check(t);
            // Only 150 and 199 lie strictly between 100 and 200. At 200 the entry neither fires
            // nor ends.
            Assert.Equal(new[] { "100<150<200:p", "100<199<200:p" }, fired);
            Assert.Single(timeline.operations);

            timeline.Check(201);
            Assert.Empty(timeline.operations);
            // A later check back inside the old range fires nothing, since the entry was dropped
            // at 201.
            timeline.Check(150);
            Assert.Equal(2, fired.Count);
        }

        [Fact]
        public void CheckRemovesFinishedEntriesWithoutSkippingTheNextOne()
        {
            var fired = new List<string>();
            var timeline = new Timeline();
            timeline.operations.Add(new TimedOperation(10, (s, e) => fired.Add("a")));
            timeline.operations.Add(new TimedOperation(10, (s, e) => fired.Add("b")));
            timeline.operations.Add(new LerpOperation(0, 20, (s, e) => fired.Add("c")));
            timeline.operations.Add(new TimedOperation(30, (s, e) => fired.Add("d")));

            // At 11 both entries due at 10 fire and are dropped. The lerp from 0 to 20 fires and
            // stays, and d waits, so two entries remain.
            timeline.Check(11);

            Assert.Equal(new[] { "a", "b", "c" }, fired);
            Assert.Equal(2, timeline.operations.Count);
        }
    }
}
