/*
 * Extends the MySQL standard information provider so it satisfies the extended ProSight contract.
 * Two PSI-MOD ids are answered with terms built in code, and every other modification request goes
 * to the base lookup. Amino acid lookups go to an assigned amino acid provider when one is set,
 * and otherwise to the base class. The explicit interface members only forward to the inherited
 * methods of the same name.
 */
using System;
using System.Collections.Generic;
using TopDown;
using TopDown.Biochemistry;
using TopDown.Chemistry;
using TopDown.Database.MySql;
using TopDown.Interfaces;

namespace ProSightPC.Shared.Retriever
{
  public class WrappedMySqlStandardInformationProvider : MySqlStandardInformationProvider, IProSightExtendedCoreInformationProvider
  {
    /// <summary>
    /// Shared set object for the terms built in code. Its Id equals the string that GetModification
    /// compares against.
    /// </summary>
    private static readonly ModificationSet PsiMod = new ModificationSet{Id="PSI-MOD"};
    /// <summary>
    /// Null by default, so amino acid lookups use the base class until the setter assigns a
    /// provider.
    /// </summary>
    private IAminoAcidProvider _aminoAcidProvider;

    #region constructors

    /// <summary>
    /// The server defaults to the loopback address when none is given.
    /// </summary>
    public WrappedMySqlStandardInformationProvider(string userName, string password, string serverName = "127.0.0.1")
      :base(userName, password, serverName)
    {
    }

    #endregion

    #region static methods

    /// <summary>
    /// Quick and dirty way to create a MySql Provider with all caches pre-loaded
    /// </summary>
    /// <param name="userName">MySQL User Name.</param>
    /// <param name="password">MySQL Password.</param>
    /// <param name="serverName">Server name or IP address of MySQL database.</param>
    /// <returns>provider</returns>
    public static WrappedMySqlStandardInformationProvider GetAndFillCaches(string userName, string password, string serverName = "127.0.0.1")
    {
      var provider = new WrappedMySqlStandardInformationProvider(userName, password, serverName);
      provider.FillAllArrays();
      return provider;
    }

    #endregion

    /// <summary>
    /// Setting this back to null restores the base class amino acid lookups.
    /// </summary>
    public IAminoAcidProvider AminoAcidProvider
    {
      get { return _aminoAcidProvider; }
      set { _aminoAcidProvider = value; }
    }

    public override IModification GetModification(string modificationSetId, int id)
    {
      // Uses an exact, case-sensitive string match, so any other set id goes straight to the base
      // lookup.
      if(modificationSetId == "PSI-MOD")
      {
        if(id == 1458)
        {
          // Builds the term with an N-terminal terminus, origin 'M', formula diff C 2 H 2 N 0 O 1
          // and a mono diff of 42.010565. Zero is given for the full masses.
          var ptm = new TopDown.IO.PsiModTerm{DiffMono = 42.010565, DiffAvg = 42.04, Comment = null, Definition = "A protein modification that effectively replaces a residue alpha-amino- or alpha-imino-hydrogen with an acetyl group.", DiffFormula = "C 2 H 2 N 0 O 1", Formula = "none", Id = 1458, MassAvg = 0, MassMono = 0, Name = "alpha-amino acetylated residue", Origin = 'M', IsObsolete = false, Source = ModificationSource.UnImod, Terminus = Terminus.N};
          return Modification.CreateFromPsiModTerm(PsiMod, ptm);
        }
        if(id == 1643)
        {
          // Uses negative diffs because the term is a removal (mono -131.040485), and sets no
          // terminus.
          var ptm = new TopDown.IO.PsiModTerm{DiffMono = -131.040485, DiffAvg = -131.19, Comment = "This represents the loss or replacement of an L-methionine residue in a polypeptide, including initiator methionine removal in eukaryotes. It may be combined with the formula or mass of another entry that is the replacement residue to represent a mutation or substitution [JSG].", Definition = "A protein modification that effectively removes or replaces an L-methionine.", DiffFormula = "C -5 H -9 N -1 O -1 S -1", Formula = "none", Id = 1643, MassAvg = 0, MassMono = 0, Name = "L-methionine removal", Origin = 'M', IsObsolete = false, Source = ModificationSource.UnImod, Terminus = null};
          return Modification.CreateFromPsiModTerm(PsiMod, ptm);
        }
      }
      // Any other id within PSI-MOD also falls through to here.
      return base.GetModification(modificationSetId, id);
    }

    public override IResidue GetAminoAcid(char symbol)
    {
      // The provider is checked on each call, so assigning one after construction takes effect
      // immediately.
      if(_aminoAcidProvider == null)
        return base.GetAminoAcid(symbol);
      return _aminoAcidProvider.GetAminoAcid(symbol);
    }

    public override IEnumerable<IResidue> GetAminoAcids()
    {
      if(_aminoAcidProvider == null)
        return base.GetAminoAcids();
      return _aminoAcidProvider.GetAminoAcids();
    }

    #region IProSightExtendedCoreInformationProvider

    /// <summary>
    /// These explicit implementations are reachable only through the interface type and simply
    /// return the base result.
    /// </summary>
    IEnumerable<FixedModification> IProSightExtendedCoreInformationProvider.GetFixedModifications()
    {
      return base.GetFixedModifications();
    }

    IEnumerable<IModificationIdentifier> IProSightExtendedCoreInformationProvider.GetModificationsFromDescription(string description)
    {
      return base.GetModificationsFromDescription(description);
    }

    Tuple<string, string> IProSightExtendedCoreInformationProvider.GetInternalNameDescriptionFromModification(IModificationIdentifier modification)
    {
      return base.GetInternalNameDescriptionFromModification(modification);
    }

    PtmGroup IPtmGroupProvider.GetPtmGroupForResid(int residId)
    {
      return base.GetPtmGroupForResid(residId);
    }

    #endregion
  }
}
