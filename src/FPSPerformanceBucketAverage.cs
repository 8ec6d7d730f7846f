/*
 * Sorts timing samples into fixed-width count buckets so their distribution can be reported. The
 * base class builds the labelled buckets, and two subclasses feed it: FPSPerformanceBucketAverage
 * turns a frame time into frames per second, and PingPerformanceBucketAverage buckets an integer
 * time directly. Init must run before any update, because it sets NumBuckets and BucketStep and
 * creates the array that the update methods index into. The subclasses differ only in the digit
 * formats used for labels and in which samples they accept.
 */
using UnityEngine;

public class PerformanceBucketAverage : Lib.Core.SyviTia
{
    public struct Bucket
    {
        public string Range;
        public int Count; // number in this particular bucket

    }

    public int BucketStep; // how many numbers in each bucket - ie: fps buckets will be 10, so my step will be 10
    public int NumBuckets; // the number of buckets to use.
    /// <summary>
    /// There is one entry per bucket. Entry i covers values from i*BucketStep to
    /// (i+1)*BucketStep-1, and the last entry also takes every larger value.
    /// </summary>
    public Bucket[] Buckets;

    public int TotalNumberOfBucketSamples = 0; // number of numbers we have all through all buckets, should equal # of updates
    public float TotalDurationOfBucketSamples = 0f; // how much time the numbers encompass in this set of buckets (added in when we update).

	public PerformanceBucketAverage() {}

    protected const string RANGE_TWO_DIGITS = "00";
    protected const string RANGE_FOUR_DIGITS = "0000";

    protected const string GREATER_THAN_RANGE_TWO_DIGITS = "_XX";
    protected const string GREATER_THAN_RANGE_FOUR_DIGITS = "_XXXX";

    public virtual string RangeFormatString { get { return RANGE_TWO_DIGITS; } }
    public virtual string GreaterThanRangeFormatString { get { return GREATER_THAN_RANGE_TWO_DIGITS; } }

    /// <summary>
    /// Integer division drops any remainder. For example, maxTracked 65 with step 10 gives 6
    /// buckets, labelled "00_09" through "40_49" plus a final "50_XX" with the two-digit formats.
    /// </summary>
    public void Init(int maxTracked, int step)
    {
        this.NumBuckets = maxTracked / step;
        this.BucketStep = step;

        // The array is created only when none exists, so a later call reuses the existing array
        // and rewrites its first NumBuckets entries.
        if (Buckets == null)
        {
            Buckets = new Bucket[NumBuckets];
        }

        // Initialize buckets, ranges
        int currentStart = 0;
        for (int i = 0; i < NumBuckets; i++)
        {
            Buckets[i] = new Bucket
                          {
                              Count = 0,
                              Range = (i == NumBuckets - 1)
                                          ? currentStart.ToString(RangeFormatString) + GreaterThanRangeFormatString
                                          : currentStart.ToString(RangeFormatString) + "_" +
                                            (currentStart + BucketStep - 1).ToString(RangeFormatString)
                          };
            currentStart += BucketStep;
        }
    }

    // resets all the buckers - clears the data.
    public void ResetBuckets()
    {
		// Only the counts and totals are cleared. The range labels built by Init stay, so Init
		// need not be called again.
		TotalNumberOfBucketSamples = 0;
		TotalDurationOfBucketSamples = 0f;
	        
        // This is skipped when Init has never created the array.
        if (Buckets != null)
        {
            for(int i=0;i<NumBuckets;i++)
                Buckets[i].Count = 0;
        }
    }
}

public class FPSPerformanceBucketAverage : PerformanceBucketAverage {

    public FPSPerformanceBucketAverage() {}

    public override string RangeFormatString
    {
        get { return RANGE_TWO_DIGITS; }
    }

    public override string GreaterThanRangeFormatString
    {
        get { return GREATER_THAN_RANGE_TWO_DIGITS; }
    }

    public void UpdatePerformanceBuckets(float dt)
    {
        // Frames longer than one second (below 1 fps) are dropped and count toward neither the
        // buckets nor the totals.
        if(dt > 1f)
        {
            return;
        }

        var fps = 1f / dt;
        var bucketindex = 0;

        // Truncation picks the bucket. For example, dt 0.016 gives 62.5 fps, and 62.5 / 10 = 6.25
        // gives index 6. With 6 buckets, the upper bound of NumBuckets - 1 passed to iClamp puts
        // it in bucket 5, the open-ended one.
        bucketindex = Lib.Core.Math.MathUtils.iClamp((int)(fps / BucketStep), 0, NumBuckets - 1);

        Buckets[bucketindex].Count++;
        TotalNumberOfBucketSamples++;

        // Summing dt keeps the elapsed time covered by the samples, so TotalNumberOfBucketSamples
        // / TotalDurationOfBucketSamples is samples per second.
        TotalDurationOfBucketSamples += dt;
    }
}

public class PingPerformanceBucketAverage : PerformanceBucketAverage {

	public PingPerformanceBucketAverage() {}

    public override string RangeFormatString
    {
        get { return RANGE_FOUR_DIGITS; }
    }

    public override string GreaterThanRangeFormatString
    {
        get { return GREATER_THAN_RANGE_FOUR_DIGITS; }
    }


    public void UpdatePerformanceBuckets(int t)
    {
        // Zero and negative times are ignored, which also keeps the index computed below
        // non-negative.
        if (t <= 0)
        {
            return;
        }

        // Integer division picks the bucket: with step 50, t 120 gives index 2. The index is
        // bounded by iClamp to 0..NumBuckets-1.
        int bucketindex = Lib.Core.Math.MathUtils.iClamp(t / BucketStep, 0, NumBuckets - 1);

        Buckets[bucketindex].Count++;
        TotalNumberOfBucketSamples++;

        // Here the total adds the raw integer times, not seconds.
        TotalDurationOfBucketSamples += t;
    }
}
