/*
 * Turns a position into a truncated percentage of total. It returns the last result, initially -1,
 * when total or position isn't positive.
 */
namespace Asn1Codec {
    internal sealed class ProgressTracker {
        internal long total = 0;
        private int percent = -1;
        internal int ComputePercent(long current) {
            if (this.total > 0L && current > 0L)
                this.percent = (int)(100L * current / this.total);
            return this.percent;
        }
    }
}
