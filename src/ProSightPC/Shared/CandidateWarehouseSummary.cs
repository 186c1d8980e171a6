/*
 * Holds the figures shown for one candidate warehouse. The constructor stores its arguments
 * unchanged, with no checks, so null strings, negative counts and any size pass straight through
 * to readers such as the listing tool.
 */
using System;

namespace ProSightPC.Shared
{
    /// <summary>
    /// An immutable summary of one candidate warehouse, all set only in the constructor.
    /// </summary>
    public class CandidateWarehouseSummary
    {
        /// <summary>
        /// The arguments follow the order of the properties below. GeneCount and FormCount are
        /// adjacent ints, so swapping them still compiles and silently exchanges the two counts.
        /// </summary>
        public CandidateWarehouseSummary(string name, string description, string organism, string strain, string owner,
            int geneCount, int formCount, double size, DateTime lastUpdate)
        {
            Name = name;
            Description = description;
            Organism = organism;
            Strain = strain;
            Owner = owner;
            GeneCount = geneCount;
            FormCount = formCount;
            Size = size;
            LastUpdate = lastUpdate;
        }

        public string Name { get; private set; }

        public string Description { get; private set; }

        public string Organism { get; private set; }

        public string Strain { get; private set; }

        public string Owner { get; private set; }

        public int GeneCount { get; private set; }

        public int FormCount { get; private set; }

        /// <summary>
        /// The size in MiB.
        /// </summary>
        public double Size { get; private set; }

        /// <summary>
        /// LastUpdate is kept as passed, with its DateTimeKind unchanged; no conversion to local or
        /// universal time happens here.
        /// </summary>
        public DateTime LastUpdate { get; private set; }
    }
}
