using OpenCVForUnity.CoreModule;
using Xunit;

namespace Tests
{
    public class ArrowCandidateTests
    {
        private static ArrowCandidate Strip(double x, double y) => new ArrowCandidate(new MatOfPoint(
            new Point(x, y), new Point(x + 40, y), new Point(x + 40, y + 4), new Point(x, y + 4)));

        // Detection keeps only candidates: a new outline is one, a merged child or a discarded
        // outline is not, and the parent takes the child's area.
        [Fact]
        public void NewOutlineIsACandidateUntilMergedOrDiscarded()
        {
            ArrowCandidate shaft = Strip(10, 10), tail = Strip(50, 10);
            Assert.True(shaft.IsCandidate);
            Assert.True(tail.IsCandidate);

            shaft.MergeChild(tail);
            Assert.True(shaft.IsCandidate);
            Assert.False(tail.IsCandidate);
            Assert.Equal(320, shaft.Area, 3);

            shaft.Discard();
            Assert.False(shaft.IsCandidate);
        }
    }
}
