/*
 * Scores fingerprint difference in the same way as FingerprintComparer, but tolerates noise. Two
 * values count as similar when at most nBitsTreshold bits differ, and the alignment may drift by
 * up to two positions per step. BuildMap lists, for each short position, the similar long
 * positions. FindMaxLengthSimilarityBlocks tries offsets of the short array against the long one,
 * first coarsely and then finely, and keeps the best match count through GetMaxSimilarityForIndex.
 * Compare scales the result by fGoodValuesKoeffNeeded, so it can exceed 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using taltarex.Downloader.Infrastructure.Abstract;

namespace taltarex.Downloader.YoutubeContentSearcher.Fingerprints
{
    /*
        This type optimized for cases when fingerprints are similar but with small difference in some indices
    */

    public class MsbdFingerprintComparer : IFingerprintsComparer
    {
        #region - - - - - - Fields - - - - - -

        /// <summary>
        /// These public fields are read on every call, so changing them affects later comparisons.
        /// fGoodValuesKoeffNeeded is both the divisor in Compare and a bound of the offset range,
        /// and a value of 0 makes Compare return infinity or NaN.
        /// </summary>
        public float fGoodValuesKoeffNeeded = 0.6f;
        public int nBitsTreshold = 5;

        #endregion

        #region - - - - - - Interface implementation - - - - - -

        /*
            O(n^3) - ?
        */ 
        public float Compare(object firstFingerprint, object secondFingerprint)
        {
            if (firstFingerprint == null)
            {
                throw new ArgumentNullException("firstFingerprint");
            }

            if (secondFingerprint == null)
            {
                throw new ArgumentNullException("secondFingerprint");
            }

            var fp1 = firstFingerprint as int[];
            var fp2 = secondFingerprint as int[];

            // A non-null argument that is not an int array gives an InvalidCastException whose
            // message is the parameter name.
            if (fp1 == null)
            {
                throw new InvalidCastException("firstFingerprint");
            }

            if (fp2 == null)
            {
                throw new InvalidCastException("secondFingerprint");
            }

            int[] longFp;
            int[] shortFp;

            if (fp1.Length >= fp2.Length)
            {
                longFp = fp1;
                shortFp = fp2;
            }
            else
            {
                longFp = fp2;
                shortFp = fp1;
            }

            var map = BuildMap(longFp, shortFp);
            int maxLength = FindMaxLengthSimilarityBlocks(map, shortFp.Length, longFp.Length);
            float currentDifference = 1 - (float)maxLength / shortFp.Length;

            // Example: 60 of 100 short values matched gives (1 - 0.6) / 0.6 ≈ 0.667. An empty
            // shorter array gives NaN.
            return currentDifference / fGoodValuesKoeffNeeded;
        }

        #endregion

        #region - - - - - - Private methods - - - - - -

        //O(n) n = longLength
        private int GetMaxSimilarityForIndex(int[][] map, int longIndex, int longLength)
        {
            int res = 0;
            int startIndex = 0;
            // Short position i is aligned to long position longIndex + i. A negative offset skips
            // the short positions that would fall before the long array; for offset -3, short
            // position 3 pairs with long position 0.
            if (longIndex < 0)
            {
                startIndex = longIndex * -1;
            }
            int endIndex = map.Length;
            // The end is bounded so that, at the starting offset, no short position passes the
            // long array's end.
            if ((endIndex + longIndex) > longLength)
            {
                endIndex = longLength - longIndex;
            }

            for (int i = startIndex; i < endIndex; i++)
            {
                // Candidates are tried in the order exact, +1, -1, +2, -2. A shifted hit changes
                // longIndex for the rest of the scan, which lets the alignment drift. After
                // drifting, positions past the long end simply find no match.
                if (map[i].Contains(longIndex + i))
                {
                    res++;
                    continue;
                }

                if (map[i].Contains(longIndex + i + 1))
                {
                    res++;
                    longIndex++;
                    continue;
                }

                if (map[i].Contains(longIndex + i - 1))
                {
                    res++;
                    longIndex--;
                    continue;
                }

                if (map[i].Contains(longIndex + i + 2))
                {
                    res++;
                    longIndex += 2;
                    continue;
                }

                if (map[i].Contains(longIndex + i - 2))
                {
                    res++;
                    longIndex -= 2;
                    continue;
                }
            }

            return res;
        }

        /*
            We start iteration at point -(1 - fGoodValuesKoeffNeeded) * SmallLength and go it to (BigLength - fGoodValuesKoeffNeeded * SmallLength)
            // notation here SmallLength = ShortLength, BigLength = LongLength
        */
        public int FindMaxLengthSimilarityBlocks(int[][] map, int shortLength = 100, int longLength = 100)
        {
            int maxRes = 0;
            int maxIndex = 0;
            // Offsets run from -(1 - koeff) × shortLength to longLength - koeff × shortLength.
            // Example with koeff 0.5, shortLength 100 and longLength 150: offsets run from -50 to
            // 99.
            int startIndex = -1 * (int)((1 - fGoodValuesKoeffNeeded) * shortLength);
            int endIndex = (longLength) - (int)(fGoodValuesKoeffNeeded * shortLength);

            //First iteration with step 10
            for (int i = startIndex; i < endIndex; i += 10)
            {
                int res = GetMaxSimilarityForIndex(map, i, longLength);

                if (maxRes < res)
                {
                    maxRes = res;
                    maxIndex = i;
                }
            }

            //Second iteration step 1
            startIndex = maxIndex - (maxIndex - startIndex) % 10 - 10;
            endIndex = startIndex + 20;
            for (int i = startIndex; i < endIndex; i++)
            {
                int res = GetMaxSimilarityForIndex(map, i, longLength);

                // maxRes carries over from the coarse pass, so only a strictly better offset
                // replaces it.
                if (maxRes < res)
                {
                    maxRes = res;
                    maxIndex = i;
                }
            }

            return maxRes;
        }

        /*
            O(n^2) complexity
        */ 
        private int[][] BuildMap(int[] longFingerprint, int[] shortFingerprint)
        {
            // Costs short length × long length similarity checks, and each row lists long
            // positions in ascending order.
            var map = new int[shortFingerprint.Length][];

            for (int i = 0; i < map.Length; i++)
            {
                var currentCoincidenceIndices = new List<int>();
                for (int j = 0; j < longFingerprint.Length; j++)
                {
                    if (CheckIsSimilar(longFingerprint[j], shortFingerprint[i]))
                    {
                        currentCoincidenceIndices.Add(j);
                    }
                }

                map[i] = currentCoincidenceIndices.ToArray();
            }

            return map;
        }

        private int ComputeBitsDifference(int value1, int value2)
        {
            uint res = (uint)(value1 ^ value2);

            uint v = res;
            v = v - ((v >> 1) & 0x55555555);                    // reuse input as temporary
            v = (v & 0x33333333) + ((v >> 2) & 0x33333333);     // temp
            // This counts set bits without branches: bit pairs, then nibbles, then bytes are
            // summed. Multiplying by 0x1010101 adds all byte counts into the top byte, and the
            // shift by 24 reads that byte out. Because + binds tighter than &, the mask applies to
            // the sum. Example: 0b1011 gives 3.
            return (int)(((v + (v >> 4) & 0xF0F0F0F) * 0x1010101) >> 24); // count
        }

        private bool CheckIsSimilar(int value1, int value2)
        {
            int currentDifference = ComputeBitsDifference(value1, value2);
            // With the default threshold of 5, values differing in up to 5 of their 32 bits count
            // as similar.
            return currentDifference <= nBitsTreshold;
        }

        #endregion
    }
}
