/*
 * Scores how different two int-array fingerprints are, where 0 means every value of the shorter
 * array found a match. BuildMap lists, for each position of the shorter array, the positions in
 * the longer array that hold exactly the same value. FindMaxLengthSimilarityBlocks then walks that
 * map and counts how many short positions can be matched to long positions in increasing order.
 * Compare returns one minus that count divided by the shorter length.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace taltarex.Downloader.YoutubeContentSearcher.Fingerprints
{
    public class FingerprintComparer : IFingerprintsComparer
    {
        #region - - - - - - Interface implementation - - - - - -

        public float Compare(object firstFingerprint, object secondFingerprint)
        {
            var fp1 = firstFingerprint as int[];
            var fp2 = secondFingerprint as int[];

            // A null argument or any object that is not an int array gives an ArgumentException
            // with no message.
            if (fp1 == null || fp2 == null)
            {
                throw new ArgumentException();
            }

            int[] longFp;
            int[] shortFp;

            // With equal lengths the first fingerprint is treated as the long one.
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

            // Only Item1 is read, and it holds a single value, so the Sum is just the best match
            // count.
            var tuple = FindMaxLengthSimilarityBlocks(shortFp.Length, map);
            int maxLength = tuple.Item1.Sum();
            // Example: short [5,7,9] against long [1,5,7,2,9] matches all three values, giving 1 -
            // 3/3 = 0. An empty shorter array gives 0/0, so the result is NaN.
            float currentDifference = 1 - (float)maxLength/shortFp.Length;

            return currentDifference;
        }

        #endregion

        #region - - - - - - Private methods - - - - - -

        /*
            Begin with iteration start index 0
            We find in map first value, than in line with low index next (we can also step next) and so on 
            If we don't have enough steps we repeat it with next start index
            O(n^2) complexity
        */ 
        private Tuple<int[], int[]> FindMaxLengthSimilarityBlocks(int shortLength, int[][] map)
        {
            int currentMisses = 0;
            int maxMatchedLength = 0;

            // Each start position i gives one greedy count, and the best count over all starts is
            // kept.
            for (int i = 0; i < shortLength; i++)
            {
                int currentMatchedLength = 0;
                int lastMatchedIndex = -1;
                bool firstValueSetted = false;

                for (int j = i; j < shortLength; j++)
                {
                    // An empty row is skipped without breaking the current chain, so the next
                    // non-empty row must still continue from lastMatchedIndex + 1.
                    if (map[j].Length == 0)
                    {
                        continue;
                    }

                    if (!firstValueSetted)
                    {
                        for (int k = 0; k < map[j].Length; k++)
                        {
                            // lastMatchedIndex is not reset after a break, so a new chain may only
                            // start at a long position after the previous match. This keeps the
                            // alignment monotonic.
                            if (lastMatchedIndex >= map[j][k])
                            {
                                continue;
                            }

                            lastMatchedIndex = map[j][k];
                            currentMatchedLength++;
                            firstValueSetted = true;
                            break;
                        }
                    }
                    else
                    {
                        // Trace for the example above: rows map to [1], [2] and [4]. Values 5 and
                        // 7 chain as 1 then 2. Row 9 lacks 3, so the chain breaks and 9 restarts
                        // at 4, giving a count of 3.
                        if (map[j].Contains(lastMatchedIndex + 1))
                        {
                            lastMatchedIndex++;
                            currentMatchedLength++;
                        }
                        else
                        {
                            firstValueSetted = false;
                            // Stepping back makes the next pass re-read the same row as a fresh
                            // start. currentMatchedLength keeps its count across the break, and j
                            // still advances on that pass.
                            j--;
                        }
                    }
                }

                if (currentMatchedLength > maxMatchedLength)
                {
                    maxMatchedLength = currentMatchedLength;
                }
            }

            currentMisses = shortLength - maxMatchedLength;

            var lengths = new int[]
            {
                maxMatchedLength
            };

            var misses = new int[] { currentMisses };
            return Tuple.Create(lengths, misses);
        }

        //O(n^2) complexity
        private int[][] BuildMap(int[] longFingerprint, int[] shortFingerprint)
        {
            // Costs short length × long length comparisons. Rows are ordered by short position,
            // and each row lists long positions in ascending order.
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

        //O(k) k - is count of bits in int (32)
        private int ComputeBitsDifference(int value1, int value2)
        {
            // XOR marks the differing bits. The value is cast to uint so that >>= shifts in zeros;
            // an arithmetic shift of a negative int would never reach 0.
            uint res = (uint)(value1 ^ value2);
            int numBitsDif = 0;
            while (res != 0)
            {
                if ((res & 1) != 0)
                {
                    numBitsDif++;
                }

                res >>= 1;
            }

            return numBitsDif;
        }

        private bool CheckIsSimilar(int value1, int value2)
        {
            int currentDifference = ComputeBitsDifference(value1, value2);
            // Zero differing bits means only exact equality counts as similar.
            return currentDifference == 0;
        }

        #endregion
    }
}
