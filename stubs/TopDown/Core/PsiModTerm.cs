// Stand-in for the outside library TopDown, written from its callers in src/.
using TopDown.Biochemistry;

namespace TopDown.IO
{
    /// <summary>
    /// One term of the PSI-MOD ontology.
    /// </summary>
    public class PsiModTerm
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public string Definition { get; set; }

        public string Comment { get; set; }

        public string Formula { get; set; }

        public string DiffFormula { get; set; }

        public double DiffMono { get; set; }

        public double DiffAvg { get; set; }

        public double MassMono { get; set; }

        public double MassAvg { get; set; }

        /// <summary>
        /// The one-letter code of the residue the modification starts from.
        /// </summary>
        public char Origin { get; set; }

        public bool IsObsolete { get; set; }

        public ModificationSource Source { get; set; }

        /// <summary>
        /// The terminus the modification is restricted to, or null.
        /// </summary>
        public Terminus? Terminus { get; set; }
    }
}
