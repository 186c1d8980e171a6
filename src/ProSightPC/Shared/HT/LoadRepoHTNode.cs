/*
 * Loads each processed target into one project of a PUF repository as an experiment. Process first
 * reads the project's existing files and inverts them into a name-to-ID map. Each target history
 * is then converted by the base class's ConvertTargetHistory and its file name is mapped to a file
 * ID. A file unknown to the project is added and its new ID cached, then the experiment is added
 * and progress is reported.
 */
using System.Collections.Generic;
using libPUF;
using TopDown.Interfaces;
using TopDown.Legacy.Database;
using ProSightPC.Shared.Retriever;

namespace ProSightPC.Shared.HT
{
    public class LoadRepoHTNode : PufFormatNode
    {
        private string _repository;
        private int _project;
        private IPufHomeManager _pufHomeManager;

        public LoadRepoHTNode(string repository, int project, IPufHomeManager pufHomeManager, IDictionary<int, Experiment> pufExperiments, IProSightExtendedCoreInformationProvider mySqlStandardInformationProvider)
            : base(pufExperiments, mySqlStandardInformationProvider)
        {
            _repository = repository;
            _project = project;
            _pufHomeManager = pufHomeManager;
        }

        public override void Process(IDictionary<int, ITargetHistory> targetHistories)
        {
            // The manager returns ID-to-name pairs; they are inverted so histories can be looked
            // up by file name, and a repeated name makes Add throw.
            IDictionary<int, string> files = _pufHomeManager.GetFiles(_repository, _project);

            var fileNameToFileIdMap = new Dictionary<string, int>();

            foreach(var file in files)
            {
                fileNameToFileIdMap.Add(file.Value, file.Key);
            }

            int count = 0;
            int total = targetHistories.Count;

            foreach (ITargetHistory targetHistory in targetHistories.Values)
            {
                Experiment experiment = ConvertTargetHistory(targetHistory);
                string message = string.Format("Loading experiment id {0} of file {1} to category {2} in repository {3}.", experiment.ID, targetHistory.File, _project, _repository);
                // Progress is reported before each load with the number already loaded, so the
                // first of 5 reports 0 of 5, and the final call below reports 5 of 5.
                this.UpdateProgress(count, total, message);
                
                int fileId = 0;

                if (fileNameToFileIdMap.ContainsKey(targetHistory.File))
                {
                    fileId = fileNameToFileIdMap[targetHistory.File];
                }
                else
                {
                    fileId = _pufHomeManager.AddFile(_repository, _project, targetHistory.File);
                    // Caching the new ID means later histories from the same file reuse it instead
                    // of adding the file again.
                    fileNameToFileIdMap.Add(targetHistory.File, fileId);
                }

                _pufHomeManager.AddExperiment(_repository, _project, fileId, experiment);
                count++;
            }

            this.UpdateProgress(total, total, string.Format("Finished loading experiments to category {0} in repository {1}.", _project, _repository));
        }
    }
}
