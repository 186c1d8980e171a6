/*
 * Combines the core information, amino acid, element and PTM group lookups into one contract. It
 * adds fixed modification listing, description-based modification lookup, and a settable amino
 * acid provider that hides the inherited one.
 */
using System;
using System.Collections.Generic;
using TopDown.Biochemistry;
using TopDown.Chemistry;
using TopDown.Database.MySql;
using TopDown.Interfaces;

namespace ProSightPC.Shared
{
  public interface IProSightExtendedCoreInformationProvider : ICoreInformationProvider
    , IAminoAcidProvider
    , IElementProvider
    , IPtmGroupProvider
  {
    IEnumerable<FixedModification> GetFixedModifications();

    IEnumerable<IModificationIdentifier> GetModificationsFromDescription(string description);

    new IAminoAcidProvider AminoAcidProvider { get;set; }

    Tuple<string, string> GetInternalNameDescriptionFromModification(IModificationIdentifier modification);
  }
}
