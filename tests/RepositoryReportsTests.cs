/*
 * Exercises the graph classes that decide hit merges. IonCollection gathers one vertex per ion
 * name and mass with the hits that matched it. It links neighbours within a ppm tolerance through
 * DrawEdges, and Condense collapses linked runs. HitCollection maps hit ids to DataView row
 * indexes and takes shared ions from ConnectIons. Connect then applies the fragment-count rule
 * against ionDiff, and its results are read from FinalGraph and GetRepHits. MergeHitComparer ranks
 * the view rows that decide which hit represents a merge.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using QuikGraph;
using RepositoryReports;
using Xunit;

namespace ProSightPC.Shared.Tests
{
    public class IonCollectionTests
    {
        /// <summary>
        /// Flattens the hits of every ion and sorts them, so assertions ignore ion order.
        /// </summary>
        private static List<long> HitsOf(IonCollection ions)
        {
            return ions.GetIons().SelectMany(i => i.Hits).OrderBy(h => h).ToList();
        }

        [Fact]
        public void CondenseCollapsesOnlyNeighboursInInsertionOrderIntoTheirRepresentative()
        {
            var sorted = new IonCollection();
            sorted.AddVertex(IonType.BIon, "B5", 1000.000, 1);
            sorted.AddVertex(IonType.BIon, "B5", 1000.001, 2);
            sorted.AddVertex(IonType.BIon, "B5", 1000.002, 3);
            sorted.AddVertex(IonType.BIon, "B9", 2000.000, 4);
            // At 10 ppm, neighbours 0.001 Da apart at 1000 Da (1 ppm) are linked into one run,
            // while B9 at 2000 Da stays apart.
            sorted.DrawEdges(10);
            IonCollection condensed = sorted.Condense();
            Assert.Equal(2, condensed.GetIons().Count());
            IonVertex run = condensed.GetIons().Single(i => i.Mass < 1500);
            Assert.Equal(new long[] { 1, 2, 3 }, run.Hits.OrderBy(h => h));
            // The condensed ion keeps one member's mass, not a mean.
            Assert.Contains(run.Mass, new[] { 1000.000, 1000.001, 1000.002 });

            var unsorted = new IonCollection();
            unsorted.AddVertex(IonType.YIon, "Y5", 1000.000, 1);
            unsorted.AddVertex(IonType.YIon, "Y9", 2000.000, 2);
            unsorted.AddVertex(IonType.YIon, "Y5", 1000.001, 3);
            unsorted.DrawEdges(10);
            // Y9 sits between the two Y5 vertices in insertion order, so they are never neighbours
            // and all three stay.
            Assert.Equal(3, unsorted.Condense().GetIons().Count());
        }

        [Fact]
        public void PpmRuleIsTakenAgainstTheLowerMass()
        {
            // 100 Da apart: 1e8 against 100000 ppm of 1000 (not below), but below 100000 ppm of 1100.
            var atLimit = new IonCollection();
            atLimit.AddVertex(IonType.CIon, "C3", 1000, 1);
            atLimit.AddVertex(IonType.CIon, "C4", 1100, 2);
            atLimit.DrawEdges(100000);
            Assert.Equal(2, atLimit.Condense().GetIons().Count());

            var within = new IonCollection();
            within.AddVertex(IonType.ZIon, "Z3", 1000, 1);
            within.AddVertex(IonType.ZIon, "Z4", 1100, 2);
            // 100001 ppm of 1000 is 1.00001e8, just above the 1e8 difference, so the pair
            // condenses into one ion.
            within.DrawEdges(100001);
            Assert.Single(within.Condense().GetIons());
        }

        [Fact]
        public void SameNameAndMassIsOneIonAndAAndXIonsAreLeftOut()
        {
            var ions = new IonCollection();
            ions.AddVertex(IonType.BIon, "B2", 250.5, 1);
            // Equal name and mass fold into one ion holding hits 1 and 2.
            ions.AddVertex(IonType.BIon, "B2", 250.5, 2);
            ions.AddVertex(IonType.AIon, "A2", 222.5, 3);
            ions.AddVertex(IonType.XIon, "X2", 300.5, new List<long> { 4, 5 });
            Assert.Single(ions.GetIons());
            Assert.Equal(new long[] { 1, 2 }, HitsOf(ions));
            // Assert.Throws matches the exact type, so the generic Exception itself is what an
            // unknown ion type raises.
            Assert.Throws<Exception>(() => ions.AddVertex((IonType)42, "Q1", 1, 1));
        }
    }

    public class HitCollectionTests
    {
        internal static DataView Hits(params object[][] fragmentsAndPpm)
        {
            var table = new DataTable();
            table.Columns.Add("Number of Matching Fragments", typeof(int));
            table.Columns.Add("Mass Diff ppm", typeof(double));
            foreach (object[] row in fragmentsAndPpm)
            {
                table.Rows.Add(row);
            }

            return table.DefaultView;
        }

        private static HitCollection Connected(DataView view, int sharedIons, int ionDiff)
        {
            var ions = new IonCollection();
            for (int i = 0; i < sharedIons; i++)
            {
                // For each i both hits get the same name and mass, so each shared ion holds hits
                // 10 and 20. The map ties hit 10 to view row 0 and hit 20 to row 1.
                ions.AddVertex(IonType.BIon, "B" + i, 100 * (i + 1), 10);
                ions.AddVertex(IonType.BIon, "B" + i, 100 * (i + 1), 20);
            }

            var hits = new HitCollection(new Dictionary<long, int> { { 10, 0 }, { 20, 1 } });
            hits.ConnectIons(ions);
            hits.Connect(ionDiff, view);
            return hits;
        }

        [Fact]
        public void MergeRuleComparesTheSmallerFragmentCountLessSharedIonsWithIonDiff()
        {
            DataView view = Hits(new object[] { 10, 5.0 }, new object[] { 8, 1.0 });
            // min(10, 8) - 3 shared = 5: merged below 6, not at 5.
            HitCollection merged = Connected(view, 3, 6);
            SEdge<long> edge = Assert.Single(merged.FinalGraph.Edges);
            // The edge runs from hit 20 (8 fragments) to hit 10 (10), the hit it merges into, so
            // GetRepHits returns row 0 alone.
            Assert.Equal(20, edge.Source);
            Assert.Equal(10, edge.Target);
            Assert.Equal(new[] { 0 }, merged.GetRepHits(view));

            HitCollection apart = Connected(view, 3, 5);
            // 5 is not below an ionDiff of 5, so no edge forms and both rows stay representative.
            Assert.Empty(apart.FinalGraph.Edges);
            Assert.Equal(new[] { 0, 1 }, apart.GetRepHits(view).OrderBy(r => r));
        }

        [Fact]
        public void TiedFragmentsMergeIntoTheHitWithSmallerAbsolutePpm()
        {
            DataView view = Hits(new object[] { 6, -7.0 }, new object[] { DBNull.Value, 1.0 }, new object[] { 6, 2.0 });
            var ions = new IonCollection();
            ions.AddVertex(IonType.YIon, "Y1", 150, new List<long> { 1, 2, 3 });
            // Hits 1, 2 and 3 map to rows 0, 1 and 2, and the single Y1 ion is shared by all
            // three. Hits 1 and 3 give min(6, 6) - 1 = 5 < 6 and merge too, with their tie on
            // count settled by |ppm|.
            var hits = new HitCollection(new Dictionary<long, int> { { 1, 0 }, { 2, 1 }, { 3, 2 } });
            hits.ConnectIons(ions);
            hits.Connect(6, view);
            // Hit 2 has no fragments (0 - 1 < 6 merges it away); hit 1 loses to hit 3 on |ppm|.
            Assert.Equal(new[] { 2 }, hits.GetRepHits(view));
        }
    }

    public class MergeHitComparerTests
    {
        private static KeyValuePair<long, DataRow> Row(DataView view, int index)
        {
            // The key is the row index and the value the view row, as the comparer receives them.
            return new KeyValuePair<long, DataRow>(index, view[index].Row);
        }

        [Fact]
        public void MoreFragmentsThenSmallerAbsolutePpmIsBetter()
        {
            DataView view = HitCollectionTests.Hits(new object[] { 9, 50.0 }, new object[] { 8, 0.0 },
                new object[] { 8, -2.0 }, new object[] { 8, 5.0 }, new object[] { DBNull.Value, 0.0 });
            var comparer = new MergeHitComparer();
            // 9 fragments beat 8 even at 50 ppm against 0. With 8 each, |-2| beats |5|, and a
            // DBNull count loses to 8.
            Assert.True(comparer.Compare(Row(view, 0), Row(view, 1)) > 0);
            Assert.True(comparer.Compare(Row(view, 2), Row(view, 3)) > 0);
            Assert.True(comparer.Compare(Row(view, 4), Row(view, 1)) < 0);
        }

        [Fact]
        public void DetermineRepHitComparesTotalsThenSignedPpm()
        {
            DataView view = HitCollectionTests.Hits(new object[] { 1, -9.0 }, new object[] { 1, 3.0 });
            var comparer = new MergeHitComparer();
            // Totals 5 and 4 give 1. Equal totals of 4 fall to signed ppm, where -9 below 3 gives
            // -1, the reverse of what |ppm| (9 against 3) would give.
            Assert.Equal(1, comparer.DetermineRepHit(0, 1, 5, 4, view));
            Assert.Equal(-1, comparer.DetermineRepHit(0, 1, 4, 4, view));
        }
    }
}
