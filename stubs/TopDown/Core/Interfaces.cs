// Stand-in for the outside library TopDown, written from its callers in src/.
using System.Collections.Generic;
using TopDown.Biochemistry;
using TopDown.Database;
using TopDown.Digestion;

namespace TopDown.Interfaces
{
    /// <summary>
    /// An amino acid residue (or a residue with a modification) and its masses.
    /// </summary>
    public interface IResidue
    {
        char Symbol { get; }

        double MonoisotopicMass { get; }

        double AverageMass { get; }
    }

    public interface IElement
    {
        string Symbol { get; }

        int AtomicNumber { get; }

        double MonoisotopicMass { get; }

        double AverageMass { get; }
    }

    public interface IAminoAcidProvider
    {
        /// <summary>
        /// The residue of the symbol, or null for a symbol it does not know.
        /// </summary>
        IResidue GetAminoAcid(char symbol);

        IEnumerable<IResidue> GetAminoAcids();
    }

    public interface IElementProvider
    {
        IElement GetElement(int atomicNumber);

        IElement GetElement(string symbol);

        IEnumerable<IElement> GetElements();
    }

    /// <summary>
    /// A catalogued modification: its set and id, name, type (internal name and description) and
    /// mass differences.
    /// </summary>
    public interface IModification : IModificationIdentifier
    {
        string Name { get; }

        string ModificationTypeName { get; }

        string ModificationTypeDescription { get; }

        double MonoisotopicMass { get; }

        double AverageMass { get; }
    }

    /// <summary>
    /// Chemistry reference data, modifications, ion types, fragmentation methods and cleavage rules.
    /// </summary>
    public interface ICoreInformationProvider : IAminoAcidProvider, IElementProvider
    {
        /// <summary>
        /// The modification, or null when the set holds no such id.
        /// </summary>
        IModification GetModification(string modificationSetId, int id);

        IModification GetModification(IModificationIdentifier modification);

        IEnumerable<IModification> GetModifications();

        IEnumerable<ModificationRole> GetModificationRoles();

        IEnumerable<IModification> GetModificationsByRole(ModificationRole role);

        IEnumerable<ModificationSet> GetModificationSets();

        IonType GetIonType(IonPair pair, Terminus terminus);

        IEnumerable<IonType> GetIonTypes();

        FragmentationMethod GetFragmentationMethod(string id);

        IEnumerable<FragmentationMethod> GetFragmentationMethods();

        IEnumerable<IonType> GetIonTypesByFragmentationMethodId(string fragmentationMethodId);

        IEnumerable<CleavageRule> GetCleavageRules();

        double GetWaterMass(MassType massType);

        double GetHydrogenMass(MassType massType);

        double GetProtonMass();

        double GetElectronMass();

        double GetNeutronMass();

        double GetIsotopeDifferenceMass();
    }

    /// <summary>
    /// A catalogued modification at a residue index (0-based) of a proteoform.
    /// </summary>
    public interface IIndexedModification : IModificationIdentifier
    {
        int Index { get; }
    }

    /// <summary>
    /// A proteoform: its residues as letters, its catalogued modifications, masses and isoforms.
    /// </summary>
    public interface IChemicalProteoform
    {
        int Id { get; }

        string Sequence { get; set; }

        IEnumerable<IIndexedModification> Modifications { get; }

        double GetMass(MassType massType);

        IEnumerable<ProteinIsoform> GetIsoforms();

        /// <summary>
        /// Adds an isoform the proteoform comes from, starting at residue startIndex of the
        /// isoform's sequence (null: where the proteoform's sequence first occurs in it).
        /// </summary>
        void AddIsoform(ProteinIsoform isoform, int? startIndex = null);
    }

    /// <summary>
    /// A proteoform with its residues resolved for searching.
    /// </summary>
    public interface ICandidateProteoform
    {
        IChemicalProteoform Proteoform { get; }

        int Length { get; }

        /// <summary>
        /// One residue per position with its modification; null where the symbol is unknown.
        /// </summary>
        IList<IResidue> FullLengthAminoAcids { get; }
    }

    public interface ICandidateProteoformForwardDecoyPair
    {
        ICandidateProteoform Forward { get; }
    }

    public interface ICandidateProteoformProvider
    {
        IEnumerable<ICandidateProteoformForwardDecoyPair> GetCandidateProteoforms();

        int GetProteoformsSearchedCount();

        int GetNumProteoformsInDatabase();
    }

    public interface ICandidateProteoformProviderFactory
    {
        ICandidateProteoformProvider GetProvider(MassType precursorMassType);

        ICandidateProteoformProvider GetProvider(double precursorMass, MassType precursorMassType, Tolerance precursorTolerance);
    }
}
