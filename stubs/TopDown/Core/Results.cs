// Stand-in for the outside library TopDown, written from its callers in src/.
using System.Collections.Generic;
using System.Linq;
using TopDown.Biochemistry;
using TopDown.Interfaces;

namespace TopDown.Results
{
    public class CandidateProteoform : ICandidateProteoform
    {
        private CandidateProteoform(IChemicalProteoform proteoform, IList<IResidue> aminoAcids)
        {
            Proteoform = proteoform;
            FullLengthAminoAcids = aminoAcids;
        }

        public IChemicalProteoform Proteoform { get; }

        public int Length => FullLengthAminoAcids.Count;

        public IList<IResidue> FullLengthAminoAcids { get; }

        /// <summary>
        /// Resolves each residue through the provider (so its amino-acid override applies) and puts
        /// the proteoform's modifications and mass shifts on their residues.
        /// </summary>
        public static CandidateProteoform Create(ChemicalProteoform proteoform, ICoreInformationProvider infoProvider)
        {
            IResidue[] residues = proteoform.Sequence.Select(infoProvider.GetAminoAcid).ToArray();
            foreach (IndexedModification modification in proteoform.IndexedModifications)
            {
                residues[modification.Index] = new ModifiedAminoAcid(residues[modification.Index], modification.Modification);
            }

            foreach (var shift in proteoform.CustomModifications)
            {
                residues[shift.Key] = new CustomModifiedAminoAcid(residues[shift.Key], shift.Value);
            }

            return new CandidateProteoform(proteoform, residues);
        }
    }

    /// <summary>
    /// A candidate and its decoy; this stand-in makes no decoys.
    /// </summary>
    public class CandidateProteoformForwardDecoyPair : ICandidateProteoformForwardDecoyPair
    {
        public CandidateProteoformForwardDecoyPair(ICandidateProteoform forward)
        {
            Forward = forward;
        }

        public ICandidateProteoform Forward { get; }
    }
}
