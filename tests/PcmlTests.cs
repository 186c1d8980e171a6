/*
 * These tests check PcmlGenerator on one candidate built from a RESID string with the provider
 * backed by DB_index. GeneratePcml writes the PCML document and then hands it to the desktop's
 * opener. The first test lets that hand-off throw and reads the written file back. SaveState2
 * gives the document as objects, and the second test checks only how it fills the sequence element
 * from the hit's description.
 */
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using libPUF;
using ProSightPC.Shared.Retriever;
using TopDown.IO.Pcml;
using TopDown.Tools;
using Xunit;

namespace ProSightPC.Shared.Tests
{
    public class PcmlTests
    {
        private static double Number(XElement element, string attribute)
        {
            // Parsing with the invariant culture keeps a decimal point from being read as a
            // separator under another locale.
            return double.Parse((string)element.Attribute(attribute), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A candidate of MASDKE with RESID 37 on S (index 2) and +14.5 Da on K (index 4), from DB_index.
        /// </summary>
        private static TopDown.Interfaces.ICandidateProteoform Candidate(out WrappedMySqlStandardInformationProvider provider)
        {
            // DB_index must be loaded before the provider is created, since the candidate's
            // modification comes from it.
            MariaDb.EnsureDbIndex();
            provider = new WrappedMySqlStandardInformationProvider("root", "", "localhost");
            return LegacyUtility.CreateCandidateProteoformFromResidString(1, "MAS(37)DK[14.5]E", provider, false);
        }

        [Fact]
        public void GeneratePcmlWritesCandidateModificationsAndFragmentsThenHandsTheFileOn()
        {
            var candidate = Candidate(out WrappedMySqlStandardInformationProvider provider);
            var experiment = new Experiment(1, "spectrum");
            experiment.InstrumentData.FragmentationMethod = FragmentationMethod.ETD;
            // The third and fifth arguments come back as the fragment's mass and intensity. The
            // fragment ids are 1 and 2, in the order the fragments are added.
            experiment.InstrumentData.addFragment(new MassNode(0, 0, 500.25, 500.5, 80));
            experiment.InstrumentData.addFragment(new MassNode(0, 0, 300.125, 300.3, 100));
            using (var folder = new TempFolder())
            {
                string file = folder.File("hit.pcml");
                // Mono cannot hand a document to the desktop's opener: the file is written before that.
                Assert.Throws<Win32Exception>(() => PcmlGenerator.GeneratePcml(provider, new StandardHit(1, null),
                    new Tolerance(10, MassUnit.ppm), candidate, experiment, 1234.5, MassType.Monoisotopic, file));

                // The file can be read because GeneratePcml writes it before the call that throws.
                XDocument doc = XDocument.Load(file);
                Assert.Equal("pcsDataSet", doc.Root.Name.LocalName);
                Assert.Equal("MASDKE", (string)doc.Descendants("sequence").Single());
                XElement mod = doc.Descendants("modificationList").Single().Elements("modification").Single();
                Assert.Equal(new[] { "RESID", "37", "3" }, new[] { "modificationSourceID", "modificationID", "locationIndex" }
                    .Select(a => (string)mod.Attribute(a)));
                XElement custom = doc.Descendants("customModificationList").Single().Elements("customModification").Single();
                // The custom mass is compared to 6 decimal places instead of as an exact string.
                Assert.Equal(14.5, Number(custom, "mass"), 6);
                Assert.Equal("5", (string)custom.Attribute("locationIndex"));

                XElement fragments = doc.Descendants("fragmentList").Single();
                Assert.Equal("ETD", (string)fragments.Attribute("fragmentationMethod"));
                Assert.Equal(new[] { "1:500.25:80", "2:300.125:100" }, fragments.Elements("fragment")
                    .Select(f => f.Attribute("id").Value + ":" + f.Attribute("mass").Value + ":" + f.Attribute("intensity").Value));
                XElement tolerance = doc.Descendants("fragmentTolerance").Single();
                Assert.Equal("PPM", (string)tolerance.Attribute("type"));
                // ppm is written as the type "PPM", and the value 10 comes through unchanged.
                Assert.Equal(10, Number(tolerance, "value"));
                XElement precursor = doc.Descendants("precursor").Single();
                Assert.Equal(1234.5, Number(precursor, "mass"));
                // The mass type is written in lower case.
                Assert.Equal("monoisotopic", (string)precursor.Attribute("type"));
            }
        }

        [Fact]
        public void SaveState2TakesUniProtIdAndNameOnlyFromAMatchingDescription()
        {
            var candidate = Candidate(out WrappedMySqlStandardInformationProvider provider);
            var experiment = new Experiment(1, "spectrum");
            pcsDataSetExperimentHypothesisSequence Sequence(string description)
            {
                // Only the sequence of the first experiment's hypothesis is returned. Tolerance
                // and mass type differ from the first test and are not checked here.
                return PcmlGenerator.SaveState2(new StandardHit(1, description), new Tolerance(2, MassUnit.Da), candidate,
                    provider, experiment, 1234.5, MassType.Average).experimentList[0].hypothesis.sequence;
            }

            // A description of the form ">ENTRY, accession;name" gives the UniProt id P62805 and
            // the name Histone H4.
            var matching = Sequence(">H4_HUMAN, P62805;Histone H4");
            Assert.Equal(new[] { "P62805", "Histone H4", "MASDKE" }, new[] { matching.UniProtID, matching.name, matching.Value });
            // Text without that form, and a null description, leave both fields null, while the
            // sequence is still written.
            foreach (string other in new[] { "Histone H4 P62805", null })
            {
                var sequence = Sequence(other);
                Assert.Equal(new string[] { null, null, "MASDKE" }, new[] { sequence.UniProtID, sequence.name, sequence.Value });
            }
        }
    }
}
