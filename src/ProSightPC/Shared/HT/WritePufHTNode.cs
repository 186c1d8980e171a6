/*
 * Writes each target history as a PUF experiment, grouping experiments into one DataSet per output
 * path and saving each DataSet once at the end. The path is the node's location with any
 * "[sourcefile]" placeholder replaced by the target's source file name without extension. Targets
 * from different source files can therefore land in separate files, while a location without the
 * placeholder collects all of them in one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using libPUF;
using TopDown.Database;
using TopDown.Interfaces;

namespace ProSightPC.Shared.HT
{
    public class WritePufHTNode : PufFormatNode
    {
        private readonly String _location;

        public WritePufHTNode(string location, IDictionary<int, Experiment> pufExperiments, IProSightExtendedCoreInformationProvider mySqlStandardInformationProvider)
            : base(pufExperiments, mySqlStandardInformationProvider)
        {
            _location = location;
        }

        public override void Process(IDictionary<int, ITargetHistory> targetHistories)
        {
            int i = 0;
            int count = targetHistories.Count;

            IDictionary<string, DataSet> dataSetByFileName = new Dictionary<string, DataSet>();

            foreach (ITargetHistory targetHistory in targetHistories.Values)
            {
                Experiment pufExperiment = ConvertTargetHistory(targetHistory);
                string name = _location;
                if(name.Contains("[sourcefile]"))
                {
                    // For example, location "out/[sourcefile].puf" and source file "run1.raw" give
                    // "out/run1.puf".
                    name = name.Replace("[sourcefile]", Path.GetFileNameWithoutExtension(targetHistory.File));
                }
                DataSet dataSet;
                // Paths are compared as exact, case-sensitive strings, so each distinct path gets
                // its own DataSet.
                if(dataSetByFileName.ContainsKey(name))
                {
                    dataSet = dataSetByFileName[name];
                }
                else
                {
                    dataSet = new DataSet();
                    dataSetByFileName[name] = dataSet;
                }
                dataSet.AddExperiment(pufExperiment);

                i++;
                // Progress counts targets already converted, from 1 up to the total.
                UpdateProgress(i, count, "Preparing experiments for writing to disk.");
            }

            string progressMessage = string.Format("Writing experiments to file {0} .", this._location);
            UpdateProgress(count, count, progressMessage);
            foreach(KeyValuePair<string, DataSet> keyValuePair in dataSetByFileName)
            {
                // Saving waits until all targets are grouped, so each file is written once with
                // all its experiments.
                keyValuePair.Value.SavePuf(keyValuePair.Key);
            }
        }
    }
}
