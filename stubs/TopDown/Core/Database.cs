// Stand-in for the outside library TopDown, written from its callers in src/.
namespace TopDown.Database
{
    public class ProteinEntry
    {
        public string AccessionNumber { get; set; }

        public string UniProtId { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// A new isoform of this entry under the given accession number.
        /// </summary>
        public ProteinIsoform CreateIsoform(string accessionNumber)
        {
            return new ProteinIsoform { ProteinEntry = this, AccessionNumber = accessionNumber };
        }
    }

    public class ProteinIsoform
    {
        public int Id { get; set; }

        public string AccessionNumber { get; set; }

        public string Sequence { get; set; }

        public string Description { get; set; }

        public ProteinEntry ProteinEntry { get; set; }

        /// <summary>
        /// True when the isoform's accession differs from its entry's, as for a splice variant.
        /// </summary>
        public bool IsAlternateIsoform => ProteinEntry != null && AccessionNumber != ProteinEntry.AccessionNumber;

        /// <summary>
        /// Whether the proteoform it was added to holds the isoform's first residue.
        /// </summary>
        public bool ContainsNTerminus { get; set; }

        /// <summary>
        /// Whether the proteoform it was added to holds the isoform's last residue.
        /// </summary>
        public bool ContainsCTerminus { get; set; }
    }

    /// <summary>
    /// One protein form of a gene as a warehouse stores it: RESID sequence and masses.
    /// </summary>
    public class ProteinForm
    {
        public string Sequence { get; set; }

        public double MonoMass { get; set; }

        public double AverageMass { get; set; }
    }
}
