/*
 * Builds a pcsDataSet10 document from a candidate proteoform, a hit and a PUF experiment, writes
 * it as UTF-8 XML to a given file, and then opens that file. GeneratePcml creates the serializer,
 * calls SaveState2 to build the document, writes the serialized text to tempFile and hands the
 * path to Process.Start. SaveState2 walks the candidate's residues once to build the sequence
 * string and the modification lists. It then fills the metadata, a single experiment holding
 * precursor and fragment observations, and a hypothesis holding the sequence and its
 * modifications.
 */
using libPUF;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using TopDown.Biochemistry;
using TopDown.IO.Pcml;
using TopDown.Interfaces;
using System.Diagnostics;
using MassType = libPUF.MassType;

namespace ProSightPC.Shared
{
    public class PcmlGenerator
    {
        /// <summary>
        /// A plain StringWriter reports UTF-16, so overriding Encoding makes the serializer declare
        /// utf-8 in the XML header, which matches how File.WriteAllText writes the text.
        /// </summary>
        public sealed class Utf8StringWriter: StringWriter
        {
            public override System.Text.Encoding Encoding
            {
                get { return System.Text.Encoding.UTF8; }
            }
        }

        /// <summary>
        /// Serializes, then writes, then opens, in that order; File.WriteAllText replaces any file
        /// already at tempFile.
        /// </summary>
        public static void GeneratePcml(
            ICoreInformationProvider infoProvider, 
            IHit hit, 
            Tolerance fragmentTolerance, 
            ICandidateProteoform candidate, 
            Experiment pufExperiment,
            double precursorMass,
            MassType precursorMassType,
            string tempFile)
        {
            var serializer = new XmlSerializer(typeof(pcsDataSet10));
            var doc = SaveState2(hit, fragmentTolerance, candidate, infoProvider, pufExperiment, precursorMass,
                precursorMassType);
            using (TextWriter writer = new Utf8StringWriter())
            {
                serializer.Serialize(writer, doc);
                // Closing a StringWriter keeps its buffer, so ToString still returns the
                // serialized text afterwards.
                writer.Close();

                File.WriteAllText(tempFile, writer.ToString());
                // Opens the written file with whatever program the operating system associates
                // with its extension.
                Process.Start(tempFile);
            }
        }

        /// <summary>
        /// Only builds and returns the document; nothing is written to disk here.
        /// </summary>
        public static pcsDataSet10 SaveState2(IHit hit, Tolerance massTolerance, ICandidateProteoform candidate, ICoreInformationProvider infoProvider, Experiment pufExperiment, double precursorMass, MassType precursorMassType)
        {
            //To keep track of invalid amino acid and its position
            var invalidAa = new Dictionary<int, Modification>();
            //This will collect all custom mods found within the sequence, if any
            var customMods = new List<pcsDataSetExperimentHypothesisCustomModification>();
            //This will keep track of all mods found within the sequence
            var mods = new List<pcsDataSetExperimentHypothesisModification>();
            var localizationsBuilder = new StringBuilder();

            // Positions are reported one-based from the full-length index, so a residue at index 4
            // becomes locationIndex 5, even when earlier null entries were skipped and left out of
            // the sequence string.
            for (var aaPos = 0; aaPos < candidate.Length; aaPos++)
            {
                var aa = candidate.FullLengthAminoAcids[aaPos];
                if (aa == null)
                    continue;

                localizationsBuilder.Append(aa.Symbol);
                // Known modifications are recorded by set id and modification id; custom ones
                // carry only a mass shift.
                if (aa is ModifiedAminoAcid)
                {
                    var mod = (aa as ModifiedAminoAcid).Modification;
                    mods.Add(new pcsDataSetExperimentHypothesisModification
                    {
                        modificationSourceID = mod.ModificationSetId,
                        modificationID = mod.ModificationId,
                        locationIndex = aaPos + 1
                    });
                }
                else if (aa is CustomModifiedAminoAcid)
                {
                    var customAa = aa as CustomModifiedAminoAcid;
                    customMods.Add(new pcsDataSetExperimentHypothesisCustomModification
                    {
                        mass = (customAa.MonoisotopicMass - customAa.GetBaseMass(TopDown.MassType.Mono)),
                        locationIndex = aaPos + 1
                    });
                }
            }

            // Starts the document with empty metadata and version 1, then fills the metadata
            // sections one by one.
            pcsDataSet10 doc = new pcsDataSet10
            {
                metadata = new pcsDataSetMetadata(),
                version = 1
            };
            doc.metadata.contact = new pcsDataSetMetadataContact();

            doc.metadata.instrument = new pcsDataSetMetadataInstrument
            {
                //NOTE:12/19/2013 - Note that at the time this was developed the following data is not used hence the default values
                manufacturer = "None", // we have no access to instrument info here
                model = "None",
                precursorTolerance = new toleranceType(),
                fragmentTolerance = new toleranceType
                {
                    value = massTolerance.Value,
                    type = massTolerance.Unit == MassUnit.Amu ? toleranceTypeType.AMU : toleranceTypeType.PPM
                },
                constantcalibrationOffset = new toleranceType()
            };

            //Fixed modification: No access to search input here, no need for this at this moment
            doc.metadata.sampleProcessing = new pcsDataSetMetadataSampleProcessing();
            // Kept empty, so the document gets an empty array rather than null.
            List<pcsDataSetMetadataSampleProcessingFixedModification> fixedMods = new List<pcsDataSetMetadataSampleProcessingFixedModification>();

            doc.metadata.sampleProcessing.fixedModificationList = fixedMods.ToArray();

            //Experiment
            var experiment = new pcsDataSetExperiment
            {
                id = 1,
                hypothesis = new pcsDataSetExperimentHypothesis(),
                observations = new pcsDataSetExperimentObservations()
            };
            // The document always holds exactly this one experiment, with id 1.
            doc.experimentList = new pcsDataSetExperiment[] { experiment };


            //Precursor: None for TopDown card, but we do have precursors from the 
            //candidate object note that candidate.Monoisotopic does not include dynamic modification'
            //i.e., modificaiton not localized to a specific residue
            experiment.observations.precursor = new pcsDataSetExperimentObservationsPrecursor
            {
                mass = precursorMass,
                type = precursorMassType == MassType.Monoisotopic ? massType.monoisotopic : massType.average,
                charge = 0
            };

            //Fragments

            experiment.observations.fragmentList = new pcsDataSetExperimentObservationsFragmentList
            {
                fragmentationMethod = Enum.GetName(typeof(FragmentationMethod), pufExperiment.InstrumentData.FragmentationMethod),
                type = massType.monoisotopic,
                charge = 0,
                intensityScale = pcsDataSetExperimentObservationsFragmentListIntensityScale.Percentage
            };

            var fragCount = 0;
            // The array is sized to the fragment count, and fragCount both indexes it and numbers
            // the ids from 1 in enumeration order.
            experiment.observations.fragmentList.fragment = new pcsDataSetExperimentObservationsFragmentListFragment[pufExperiment.Fragments.Count];
            foreach (var fragment in pufExperiment.Fragments)
            {
                experiment.observations.fragmentList.fragment[fragCount] = new pcsDataSetExperimentObservationsFragmentListFragment
                {
                    id = Convert.ToUInt32(fragCount + 1),
                    mass = fragment.MonoisotopicMass,
                    intensity = fragment.Intensity
                };
                fragCount++;
            }

            //Hypothesis

            // regex to get uniprot id and protein name from description

            var match = hit.Description != null ? Regex.Match(hit.Description, @"\W*(.+?),\s?(.+?);(.+)") : null;
            if (match != null && match.Success)
            {
                experiment.hypothesis.sequence = new pcsDataSetExperimentHypothesisSequence
                {
                    UniProtID = match.Groups[2].Value,
                    name = match.Groups[3].Value,
                    Value = localizationsBuilder.ToString()
                };

            }
            else
            {
                // With no description or no regex match, the sequence string is still written, but
                // without an id or a name.
                experiment.hypothesis.sequence = new pcsDataSetExperimentHypothesisSequence
                {
                    UniProtID = null,
                    name = null,
                    Value = localizationsBuilder.ToString()
                };
            }


            //Check if the candidate has modification(s) that are not localized
            var sets = new HashSet<ModificationSet>();

            //Unlocalized mods
            foreach (var put in invalidAa)
            {
                if (put.Value == null) continue;
                mods.Add(new pcsDataSetExperimentHypothesisModification
                {
                    modificationSourceID = "PSI-MOD",
                    modificationID = put.Value.ModificationId,
                    locationIndex = put.Key + 1
                });
            }

            // modificationList is always assigned, even when empty, while customModificationList
            // stays null unless at least one custom shift was found.
            experiment.hypothesis.modificationList = mods.ToArray();
            if (customMods.Count > 0)
            {
                experiment.hypothesis.customModificationList = customMods.ToArray();
            }

            // Each collected modification set becomes one source entry carrying its id and URL.
            doc.metadata.modificationSourceList = sets.Select(x => new pcsDataSetMetadataModificationSource
            {
                id = x.Id,
                url = x.ModificationUrl
            }).ToArray();
            return doc;
        }
    }
}
