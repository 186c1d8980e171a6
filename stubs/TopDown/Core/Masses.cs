// Stand-in for the outside library TopDown, written from its callers in src/.
using System;
using System.Collections.Generic;
using System.Linq;

namespace TopDown
{
    /// <summary>
    /// Which isotopic mass a value is; the numbers match libPUF's MassType, which callers cast from.
    /// </summary>
    public enum MassType
    {
        Monoisotopic = 0,
        Average = 1,
        Mono = Monoisotopic
    }

    /// <summary>
    /// Unit of a mass tolerance.
    /// </summary>
    public enum MassUnit
    {
        Daltons,
        PartsPerMillion,
        Ppm = PartsPerMillion
    }

    /// <summary>
    /// A mass tolerance in daltons or parts per million.
    /// </summary>
    public class Tolerance
    {
        private Tolerance(double value, MassUnit unit)
        {
            Value = value;
            Unit = unit;
        }

        public double Value { get; }

        public MassUnit Unit { get; }

        public static Tolerance Create(double value, MassUnit unit)
        {
            return new Tolerance(value, unit);
        }

        /// <summary>
        /// The tolerance in daltons at the given mass. The ppm value is divided first, so a
        /// tolerance of double.MaxValue ppm stays finite.
        /// </summary>
        public double GetTolerance(double mass)
        {
            return Unit == MassUnit.Daltons ? Value : Value / 1e6 * mass;
        }
    }

    /// <summary>
    /// A monoisotopic and an average mass of the same thing.
    /// </summary>
    public class MassPair
    {
        public MassPair(double monoisotopicMass, double averageMass)
        {
            MonoisotopicMass = monoisotopicMass;
            AverageMass = averageMass;
        }

        public double MonoisotopicMass { get; }

        public double AverageMass { get; }
    }

    /// <summary>
    /// A closed interval [Min, Max].
    /// </summary>
    public class Range
    {
        public Range(double min, double max)
        {
            Min = min;
            Max = max;
        }

        public double Min { get; }

        public double Max { get; }

        /// <summary>
        /// Merges overlapping ranges, edges inclusive, and returns them in ascending order.
        /// </summary>
        public static IEnumerable<Range> Merge(IEnumerable<Range> ranges)
        {
            Range current = null;
            foreach (Range range in ranges.OrderBy(r => r.Min))
            {
                if (current == null)
                {
                    current = range;
                }
                else if (range.Min <= current.Max)
                {
                    current = new Range(current.Min, Math.Max(current.Max, range.Max));
                }
                else
                {
                    yield return current;
                    current = range;
                }
            }

            if (current != null)
            {
                yield return current;
            }
        }
    }

    public enum Terminus
    {
        N,
        C
    }

    /// <summary>
    /// Complementary fragment ion pairs: P = b/y, Q = c/z•, R = a/x.
    /// </summary>
    public enum IonPair
    {
        P,
        Q,
        R
    }

    /// <summary>
    /// A fragment ion type. The mass shift is added to the sum of a fragment's residue masses to
    /// give its neutral mass.
    /// </summary>
    public class IonType
    {
        public IonType(char symbol, IonPair ionPair, Terminus terminus, double monoisotopicShift, double averageShift)
        {
            Symbol = symbol;
            IonPair = ionPair;
            Terminus = terminus;
            MonoisotopicShift = monoisotopicShift;
            AverageShift = averageShift;
        }

        public char Symbol { get; }

        public IonPair IonPair { get; }

        public Terminus Terminus { get; }

        public double MonoisotopicShift { get; }

        public double AverageShift { get; }
    }

    /// <summary>
    /// A fragmentation method and the ion pairs it produces.
    /// </summary>
    public class FragmentationMethod
    {
        public FragmentationMethod(string id, params IonPair[] ionPairs)
        {
            Id = id;
            IonPairs = ionPairs;
        }

        public string Id { get; }

        public IEnumerable<IonPair> IonPairs { get; }
    }
}
