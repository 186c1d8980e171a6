/*
 * A bulk gene submitter that changes each protein form just before it is inserted. If the sequence
 * contains a parenthesis, every parenthesised run of digits is stripped and both masses are
 * recomputed from the bare sequence through InfoProvider. Every form's sequence is then shuffled,
 * whether or not it was stripped.
 */
using System;
using System.Linq;
using TopDown;
using TopDown.Database;
using TopDown.Interfaces;

namespace ProSightPC.Shared
{
    public class SQLiteShuffledBulkGeneSubmitter : SQLiteBulkGeneSubmitter
    {
        public SQLiteShuffledBulkGeneSubmitter(string directory, string databaseName, ICoreInformationProvider infoProvider)
            : base(directory, databaseName)
        {
            // InfoProvider must be set before any insert, because the mass recomputation below
            // reads it.
            this.InfoProvider = infoProvider;
        }

        public ICoreInformationProvider InfoProvider { get; set; }

        protected override void ProcessFormBeforeInsert(ProteinForm isoform)
        {
            base.ProcessFormBeforeInsert(isoform);

            if (isoform.Sequence.Contains("("))
            {
                // Example: "PEP(21)TIDE" becomes "PEPTIDE" before its masses are computed. A "("
                // not followed by digits and ")" is left as is, but the masses are still
                // recomputed.
                string unmodifiedSequence = System.Text.RegularExpressions.Regex.Replace(isoform.Sequence, @"\(\d+\)", string.Empty);
                MassPair newMasses = TopDown.Tools.Utility.GetUnmodifiedSequenceMass(unmodifiedSequence, InfoProvider);

                isoform.Sequence = unmodifiedSequence;
                isoform.MonoMass = newMasses.MonoisotopicMass;
                isoform.AverageMass = newMasses.AverageMass;
            }

            // The shuffle runs after the masses are set, so the stored masses are those of the
            // unshuffled sequence.
            isoform.Sequence = TopDown.Tools.RandomUtility.Shuffle(isoform.Sequence);
        }
    }
}
