/*
 * Wraps another candidate proteoform provider and passes every forward/decoy pair it yields
 * through, but clears the forward proteoform's sequence when that proteoform carries a
 * modification outside the allowed set. Filtering is lazy and happens as the caller enumerates.
 * The count queries go straight to the wrapped provider.
 */
using System.Collections.Generic;
using TopDown;
using TopDown.Biochemistry;
using TopDown.Interfaces;
using TopDown.Results;

namespace ProSightPC.Shared.Retriever
{
    public class CandidateProteoformFilter : ICandidateProteoformProvider
    {
        private readonly ICandidateProteoformProvider _candidateProteoformProvider;
        private readonly ICollection<IModificationIdentifier> _modificationsToInclude;

        public CandidateProteoformFilter(ICandidateProteoformProvider candidateProteoformProvider, ICollection<IModificationIdentifier> modificationsToInclude)
        {
            _candidateProteoformProvider = candidateProteoformProvider;
            _modificationsToInclude = modificationsToInclude;
        }

        public IEnumerable<IModificationIdentifier> GetModificationsToInclude()
        {
            return _modificationsToInclude;
        }

        public IEnumerable<ICandidateProteoformForwardDecoyPair> GetCandidateProteoforms()
        {
            foreach (var proteoformForwardDecoy in _candidateProteoformProvider.GetCandidateProteoforms())
            {
                // Rejected pairs are still yielded, so the caller sees the same number of pairs
                // either way.
                if (KeepProteoform(proteoformForwardDecoy.Forward.Proteoform))
                    yield return proteoformForwardDecoy;
                else
                {
                    // This changes the object the wrapped provider returned, and the decoy side is
                    // left as it is.
                    proteoformForwardDecoy.Forward.Proteoform.Sequence = null;
                    yield return proteoformForwardDecoy;
                }
            }
        }

        /// <summary>
        /// A null set keeps everything. An empty set rejects any modified proteoform but keeps
        /// unmodified ones. Example: with allowed {(1,5)}, mods (1,5),(2,3) fail on (2,3).
        /// </summary>
        private bool KeepProteoform(IChemicalProteoform proteoform)
        {
            if (_modificationsToInclude == null)
                return true;

            foreach (IIndexedModification mod in proteoform.Modifications)
            {
                var found = false;
                foreach (IModification id in _modificationsToInclude)
                {
                    // Two modifications match only when both ModificationSetId and ModificationId
                    // are equal.
                    if (((IModificationIdentifier)mod).ModificationSetId != ((IModificationIdentifier)id).ModificationSetId || ((IModificationIdentifier)mod).ModificationId != ((IModificationIdentifier)id).ModificationId)
                        continue;

                    found = true;
                    break;
                }

                if (!found)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// These counts are not reduced by the filter.
        /// </summary>
        public int GetProteoformsSearchedCount()
        {
            return _candidateProteoformProvider.GetProteoformsSearchedCount();
        }
        
        public int GetNumProteoformsInDatabase()
        {
            return _candidateProteoformProvider.GetNumProteoformsInDatabase();
        }
    }
}
