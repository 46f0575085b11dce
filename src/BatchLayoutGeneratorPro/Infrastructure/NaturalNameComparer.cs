using System;
using System.Collections.Generic;

namespace BatchLayoutGeneratorPro.Infrastructure
{
    /// <summary>
    /// Compares layout/page names the way an operator reads them: case-insensitively
    /// and with embedded number runs ordered by value, so A1 precedes A3 and 3) precedes 22). 
    /// On a tie—numeric or otherwise—falls back to ordinal order so the result is never contradictory.
    /// </summary>
    public sealed class NaturalNameComparer : IComparer<string>
    {
        /// <summary>
        /// This is a singleton: the class has no state, so one instance serves every sort.
        /// </summary>
        public static readonly NaturalNameComparer Ascending = new NaturalNameComparer();

        /// <summary>
        /// Same order this comparer yields, reversed.
        /// </summary>
        public static readonly IComparer<string> Descending =
            new ReverseComparer(Ascending);

        /// <summary>
        /// The private constructor forces use of Ascending or Descending.
        /// </summary>
        private NaturalNameComparer() { }

        public int Compare(string? left, string? right)
        {
            // Null compares equal to empty, so null names sort with blank ones.
            var a = left ?? string.Empty;
            var b = right ?? string.Empty;

            var ai = 0;
            var bi = 0;

            while (ai < a.Length && bi < b.Length)
            {
                // char.IsDigit is true for any Unicode decimal digit, not just 0-9.
                var aDigit = char.IsDigit(a[ai]);
                var bDigit = char.IsDigit(b[bi]);

                if (aDigit && bDigit)
                {
                    // Compare digit *runs* after skipping leading zeros;
                    // the number of leading zeros maintained as a final tiebreak.

                    var aStart = ai;
                    while (ai < a.Length && char.IsDigit(a[ai])) ai++;

                    // Each side consumes its whole digit run, so the next loop turn starts after
                    // the numbers on both sides.
                    var bStart = bi;
                    while (bi < b.Length && char.IsDigit(b[bi])) bi++;

                    // With "A3" against "A22", the runs "3" and "22" compare by length first, so 3
                    // sorts before 22.
                    var compared = CompareDigitRuns(a.Substring(aStart, ai - aStart), b.Substring(bStart, bi - bStart));
                    if (compared != 0) return compared;

                    continue;
                }

                // Comparing "A1" against "AB" puts the digit first, so "A1" sorts before "AB".
                if (aDigit != bDigit)
                {
                    // One side is a digit run, the other isn't: order a digit before a non-digit.
                    return aDigit ? -1 : 1;
                }

                // Characters that match case-insensitively count as equal here and are separated
                // only by the ordinal tiebreak at the end.
                var c = CompareTextChar(a[ai], b[bi]);
                if (c != 0) return c;

                ai++;
                bi++;
            }

            // One name is a prefix of the other; the shorter name sorts first.
            if (ai < a.Length) return 1;
            // Reaching this point means the names are equal up to the end of the shorter one.
            if (bi < b.Length) return -1;

            // Tie in value and length -> for example "File9" == "file09". Order by leading zeros.
            var zeroCompare = CountLeadingZeros(a).CompareTo(CountLeadingZeros(b));
            // "File9" and "File09" match in value; the one with fewer leading zeros, "File9",
            // comes first.
            if (zeroCompare != 0) return zeroCompare;

            // Ordinal comparison is the final tiebreak, so names that differ only in case still
            // get a stable order: "a1" and "A1" never compare as 0.
            return string.CompareOrdinal(a, b);
        }

        /// <summary>
        /// Compares two digit runs by numeric value, ignoring leading zeros so
        /// "03" == "3" == "0003".
        /// </summary>
        private static int CompareDigitRuns(string aDigits, string bDigits)
        {
            // The trim stops one short of the end so an all-zero run like "000" keeps its last "0"
            // and still compares as zero.
            var aTrimFrom = 0;
            while (aTrimFrom < aDigits.Length - 1 && aDigits[aTrimFrom] is '0') aTrimFrom++;

            var bTrimFrom = 0;
            while (bTrimFrom < bDigits.Length - 1 && bDigits[bTrimFrom] is '0') bTrimFrom++;

            var aLen = aDigits.Length - aTrimFrom;
            var bLen = bDigits.Length - bTrimFrom;

            // Once leading zeros are gone, a longer run is a larger number. This avoids parsing,
            // so runs of any length are compared without overflow.
            if (aLen != bLen) return aLen.CompareTo(bLen);

            //  Equal lengths of digit runs after trimming leading zeros
            return string.CompareOrdinal(aDigits.Substring(aTrimFrom), bDigits.Substring(bTrimFrom));
        }

        /// <summary>
        /// The culture-invariant upper case keeps the order the same on every machine locale.
        /// </summary>
        private static int CompareTextChar(char a, char b)
        {
            if (a == b) return 0;

            var upperA = char.ToUpperInvariant(a);
            var upperB = char.ToUpperInvariant(b);

            return upperA == upperB ? 0 : upperA.CompareTo(upperB);
        }

        ///  Each "number" we find (counting of the leading zeros if there is any)
        private static int CountLeadingZeros(string value)
        {
            // Only zeros that are followed by another digit in the same run are counted. "007"
            // counts 2 and "0" counts 0, matching what CompareDigitRuns trims.
            var zeros = 0;

            for (var i = 0; i < value.Length; i++)
            {
                if (!char.IsDigit(value[i])) continue;

                var startsRun = i == 0 || !char.IsDigit(value[i - 1]);
                if (!startsRun) continue;

                while (i < value.Length - 1 && value[i] is '0' && char.IsDigit(value[i + 1]))
                {
                    zeros++;
                    i++;
                }
            }

            return zeros;
        }

        /// <summary>
        /// The arguments are swapped rather than the result negated, which avoids overflow if the
        /// inner comparer ever returns int.MinValue.
        /// </summary>
        private sealed class ReverseComparer : IComparer<string>
        {
            private readonly IComparer<string> _inner;

            internal ReverseComparer(IComparer<string> inner) => _inner = inner;

            public int Compare(string? left, string? right) => _inner.Compare(right, left);
        }
    }
}
