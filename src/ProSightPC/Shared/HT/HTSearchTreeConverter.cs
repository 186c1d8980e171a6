/*
 * Turns a libPUF search tree into a graph of high-throughput nodes and wraps its root in a target
 * filter. The public Convert indexes the predefined searches by name, then keeps converting
 * whichever one is still pending. The private Convert removes a search from the pending
 * dictionary, builds its success and fail successors first through ConvertActionReference, and
 * then builds its own node. The nodes dictionary caches finished nodes by name, so a search
 * referenced by several actions becomes one shared node. ConvertConditions and ConvertOperation
 * turn each rule's condition list and its AND/OR/NOT operations into one condition tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using libPUF;
using libPUF.HT;
using TopDown;
using TopDown.BasicSearch;
using TopDown.BasicSearch.HighThroughput;
using TopDown.Interfaces;
using TopDown.Search;
using TopDown.SequenceTag;
using SearchParameters = TopDown.BasicSearch.SearchParameters;
using HtAction = libPUF.HT.Action;
using ConditionList = libPUF.HT.ConditionList;
using AndHtCondition = TopDown.BasicSearch.HighThroughput.AndHTCondition;
using NotHtCondition = TopDown.BasicSearch.HighThroughput.NotHTCondition;
using MassType = TopDown.MassType;
using ProSightPC.Shared.Retriever;

namespace ProSightPC.Shared.HT
{
	public class HTSearchTreeConverter
	{
	    private IProSightExtendedCoreInformationProvider _mySqlStandardInformationProvider;
	    private IPufHomeManager _pufHomeManager;

	    private string _repo;
	    private string _databaseLocation;
	    private ParallelOptions _parallelOptionsForSearch;
	    private IEnumerable<double> _precursorMasses;
	    /// <summary>
	    /// Result cap handed to every results-based and plain search node and to the search runner.
	    /// </summary>
	    private readonly int _maxHits;

	    /// <summary>
	    /// parallelOptionsForSearch may stay null; it is passed unchanged to the search runner of
	    /// plain search nodes.
	    /// </summary>
	    public HTSearchTreeConverter(IProSightExtendedCoreInformationProvider mySqlStandardInformationProvider, IPufHomeManager pufHomeManager, string repo, string databaseLocation, IEnumerable<double> precursorMasses, int maxHits, ParallelOptions parallelOptionsForSearch = null)
	    {
	        this._maxHits = maxHits;
	        this._mySqlStandardInformationProvider = mySqlStandardInformationProvider;
	        this._pufHomeManager = pufHomeManager;
	        this._repo = repo;
	        this._databaseLocation = databaseLocation;
	        this._precursorMasses = precursorMasses;
	        this._parallelOptionsForSearch = parallelOptionsForSearch;
	    }

        public IHighThroughputNode Convert(SearchTree searchTree)
		{
            IDictionary<string, PredefinedSearch> predefinedSearches = new Dictionary<string, PredefinedSearch>(searchTree.PredefinedSearchList.Count);
            IDictionary<string, IHighThroughputNode> nodes = new Dictionary<string, IHighThroughputNode>(2 * searchTree.PredefinedSearchList.Count + 1);
		    
            foreach (PredefinedSearch predefinedSearch in searchTree.PredefinedSearchList)
			{
                // Dictionary.Add throws on a repeated name, so search names must be unique within
                // the tree.
                predefinedSearches.Add(predefinedSearch.Name, predefinedSearch);
			}
            
            // root ends up as the node of the last entry taken by this loop. Searches reached
            // through "run search" actions are converted and removed inside an earlier iteration,
            // so the loop only takes searches not yet reached. Example: if First returns A, A's
            // success runs B, and C is unrelated, B is converted inside A and the next pass takes
            // C, so root is C's node.
            IHighThroughputNode root = null;
            while (predefinedSearches.Any())
            {
                KeyValuePair<string, PredefinedSearch> kvp = predefinedSearches.First();
                // The entry is stored only after the whole subtree is built, so no entry exists
                // for a search while its own conversion runs.
                root = nodes[kvp.Key] = this.Convert(kvp.Value, predefinedSearches, nodes);
            }

            PufFilter puf = searchTree.PufFilter;
            // A type containing "average" in any letter case selects Average; every other string,
            // including "monoisotopic", selects Monoisotopic.
            MassType minMassType = puf.MinIntactMass.Type.ToLower().Contains("average") == true ? MassType.Average : MassType.Monoisotopic;

            return new TargetFilterHTNode(puf.MinFrags, puf.MaxFrags, (double)puf.MinIntactMass.Val, minMassType, root);
        }

        private IHighThroughputNode Convert(PredefinedSearch predefinedSearch, IDictionary<string, PredefinedSearch> predefinedSearches, IDictionary<string, IHighThroughputNode> nodes)
        {
            // Removing the search first marks it as taken, so neither the outer loop nor a later
            // action converts it a second time.
            predefinedSearches.Remove(predefinedSearch.Name);

            libPUF.Search search = predefinedSearch.Search;
            Rule rule = predefinedSearch.Rule;
            HtAction success = rule.Success;
            HtAction fail = rule.Fail;

            // Successor nodes are built depth-first, before this node, because the node
            // constructors below receive them as finished objects.
            IHighThroughputNode successNode = this.ConvertActionReference(success, predefinedSearches, nodes);
            IHighThroughputNode failNode = this.ConvertActionReference(fail, predefinedSearches, nodes);
            IHighThroughputCondition conditions = this.ConvertConditions(rule);
            
            var parms = search.getSearchParameters();
            // target stays null unless the parameters expose a database, and the node is then
            // built with a null target.
            SearchTarget target = null;

            if (parms is libPUF.ISpDatabase)
            {
                Warehouse db = ((ISpDatabase)parms).Database;
                target = new SearchTarget { Name = db.Display, CustomText = db.InternalName };
            }
            
            if (parms is libPUF.ISpGRInput)
            {
                ISpGRInput isp = parms as ISpGRInput;
                string searchID = "";
                // Takes the first ID beginning with "[search:": Substring(8) drops that prefix and
                // TrimEnd drops the closing bracket, so "[search:42]" gives "42". If no ID
                // matches, searchID stays empty.
                foreach (string sid in isp.GeneIDList.IDs)
                {
                    if (sid.StartsWith("[search:"))
                    {
                        searchID = sid.Substring(8).TrimEnd(']');
                        break;
                    }
                }
                return new ResultsBasedSearchHTNode(_mySqlStandardInformationProvider, isp, target, predefinedSearch.Name, searchID, _databaseLocation, conditions, successNode, failNode, _maxHits);
            }

            if (parms is libPUF.SequenceTagSearchParameters)
            {
                SequenceTagSearchParameters stsp = parms as SequenceTagSearchParameters;
                // Sequence-tag settings: the tolerance value is read as ppm, at most 1000 tags are
                // kept, and MinimumFragmentsUsed is one more than the minimum tag size, so a
                // minimum of 3 gives 4.
                var compiler = new SequenceTagCompiler
                {
                    CompilerTolerance = TopDown.Tolerance.Create(stsp.CompilerTolerance, TopDown.MassUnit.Ppm), 
                    MaxTags = 1000, 
                    RemoveWaterLosses = true, 
                    MinimumFragmentsUsed = stsp.MinimumTagSize + 1, 
                    UseOnlySpecialDipeptideGaps = true
                };

                // Any fragment mass type other than Average falls back to Monoisotopic.
                compiler.FragmentMassType = stsp.FragmentMassType == libPUF.MassType.Average ? MassType.Average : MassType.Monoisotopic;
                IAminoAcidProvider aaProvider = PufConvertUtility.GetFixedModAminoAcidProvider(stsp.FixedModificationList, _mySqlStandardInformationProvider);
                ICandidateProteoformProvider candidateProteoformProvider = PufConvertUtility
                    .GetCandidateProteoformProviderSQLite(this._databaseLocation,
                    parms,
                    this._mySqlStandardInformationProvider);

                return new SequenceTagHTNode(compiler, target, candidateProteoformProvider, _mySqlStandardInformationProvider, aaProvider, conditions, successNode, failNode);
            }

            // Parameters that are neither results-based nor sequence-tag end up here as a plain
            // search node. It gets a SQLite search runner built from the precursor masses, the
            // result cap and the parallel options.
            return new SearchHTNode(PufConvertUtility.GetSearchRunnerSQLite(this._mySqlStandardInformationProvider, search.getSearchParameters(), this._databaseLocation, this._precursorMasses, this._maxHits, this._parallelOptionsForSearch), PufConvertUtility.GetSearchParameters(parms, this._mySqlStandardInformationProvider, this._maxHits), target, predefinedSearch.Name, conditions, successNode, failNode);
        }

        /// <summary>
        /// Converts each condition by field name and throws on an unknown field. A condition with
        /// ID 0 is returned at once on its own, and any conditions after it and all operations are
        /// ignored. Otherwise conditions are kept by ID and operations by their Out ID, and the
        /// tree is built from ID 0, the root of the rule.
        /// </summary>
        private IHighThroughputCondition ConvertConditions(Rule rule)
        {
            ConditionList conditionList = rule.ConditionList;
            IDictionary<int, IHighThroughputCondition> conditions = new Dictionary<int, IHighThroughputCondition>(conditionList.Conditions.Count);

            foreach (Condition condition in conditionList.Conditions)
            {
                IHighThroughputCondition htCondition;

                switch (condition.Field)
                {
                    case "score_p_score":
                        htCondition = new PScoreHTCondition(System.Convert.ToDouble(condition.Value));
                        break;
                    case "score_expected":
                        htCondition = new EValueHTCondition(System.Convert.ToDouble(condition.Value));
                        break;
                    case "score_c_score":
                        htCondition = new CScoreHTCondition(System.Convert.ToDouble(condition.Value));
                        break;
                    case "score_seqtag_score":
                        htCondition = new SequenceTagScoreHTCondition(System.Convert.ToDouble(condition.Value));
                        break;
                    case "number of hits":
                        htCondition = new NumHitsHTCondition(System.Convert.ToInt32(condition.Value));
                        break;
                    default:
                        throw new Exception("Unknown condition type: " + condition.Field);
                }

                // ID 0 is also the root ID that ConvertOperation looks up, so a condition with
                // that ID already forms the whole tree.
                if (condition.ID == 0)
                {
                    return htCondition;
                }

                // Conditions and operations share one ID space; Add throws on a repeated condition
                // ID.
                conditions.Add(condition.ID, htCondition);
            }

            Operations operations = conditionList.Operations;
            IDictionary<int, BinaryOperation> andOpDictionary = new Dictionary<int, BinaryOperation>(operations.Ands.Count);
            IDictionary<int, BinaryOperation> orOpDictionary = new Dictionary<int, BinaryOperation>(operations.Ors.Count);
            IDictionary<int, libPUF.HT.Operation> notOpDictionary = new Dictionary<int, libPUF.HT.Operation>(operations.Nots.Count);

            // Each operation is keyed by its Out ID, which is how other operations refer to it
            // through In1 and In2. Add throws if two operations of the same kind share an Out ID.
            foreach (BinaryOperation andOp in operations.Ands)
            {
                andOpDictionary.Add(andOp.Out, andOp);
            }

            foreach (BinaryOperation orOp in operations.Ors)
            {                
                orOpDictionary.Add(orOp.Out, orOp);
            }

            foreach (libPUF.HT.Operation notOp in operations.Nots)
            {
                notOpDictionary.Add(notOp.Out, notOp);
            }

            // Start at operation zero

            return this.ConvertOperation(0, conditions, andOpDictionary, orOpDictionary, notOpDictionary);
        }

        /// <summary>
        /// Resolves an ID by checking conditions first, then NOT, AND and OR operations, recursing
        /// into their inputs until it reaches condition leaves. An ID found nowhere throws. The IDs
        /// have to bottom out in conditions, because an operation that leads back to itself would
        /// recurse without end.
        /// </summary>
        private IHighThroughputCondition ConvertOperation(int operationId, IDictionary<int, IHighThroughputCondition> conditions, IDictionary<int, BinaryOperation> andOpDictionary,
            IDictionary<int, BinaryOperation> orOpDictionary, IDictionary<int, libPUF.HT.Operation> notOpDictionary)
        {
            if (conditions.ContainsKey(operationId))
            {
                return conditions[operationId];
            }

            if (notOpDictionary.ContainsKey(operationId))
            {
                int in1 = notOpDictionary[operationId].In1;
                return new NotHtCondition(ConvertOperation(in1, conditions, andOpDictionary, orOpDictionary, notOpDictionary));
            }

            if (andOpDictionary.ContainsKey(operationId))
            {
                BinaryOperation andOp = andOpDictionary[operationId];
                int in1 = andOp.In1;
                int in2 = andOp.In2;

                // In1 is converted first and becomes the first operand of the AND.
                IHighThroughputCondition htConditionRight = this.ConvertOperation(in1, conditions, andOpDictionary, orOpDictionary, notOpDictionary);
                IHighThroughputCondition htConditionLeft = this.ConvertOperation(in2, conditions, andOpDictionary, orOpDictionary, notOpDictionary);
                return new AndHtCondition(htConditionRight, htConditionLeft);
            }

            if (orOpDictionary.ContainsKey(operationId))
            {
                BinaryOperation orOp = orOpDictionary[operationId];
                int in1 = orOp.In1;
                int in2 = orOp.In2;

                IHighThroughputCondition htConditionRight = this.ConvertOperation(in1, conditions, andOpDictionary, orOpDictionary, notOpDictionary);
                IHighThroughputCondition htConditionLeft = this.ConvertOperation(in2, conditions, andOpDictionary, orOpDictionary, notOpDictionary);
                // OR is built from AND and NOT using De Morgan's law, a OR b = NOT(NOT a AND NOT
                // b). Example: Out 0 with inputs 1 (p-score) and 2 (E-value) becomes
                // Not(And(Not(p-score), Not(E-value))).
                return new NotHtCondition(new AndHtCondition(new NotHtCondition(htConditionRight), new NotHtCondition(htConditionLeft)));
            }

            throw new Exception(string.Format("Operation {0} could not be found.", operationId));
        }

        /// <summary>
        /// Maps a rule action to its successor node. "run search" reuses the cached node or
        /// converts the named search. "save" writes to the destination, and "load" parses the
        /// destination as a project number in the converter's repository. Both of those pass no
        /// pre-built experiments, so their nodes build every experiment from the target. Any other
        /// type throws.
        /// </summary>
        private IHighThroughputNode ConvertActionReference(HtAction action, IDictionary<string, PredefinedSearch> predefinedSearches, IDictionary<string, IHighThroughputNode> nodes)
        {
            switch (action.Type)
            {
                case "run search":

                    if (nodes.ContainsKey(action.Destination))
                    {
                        return nodes[action.Destination];
                    }

                    // Throws if the destination is not in the tree, or is still being converted
                    // (a search that reaches itself): it was removed but has no entry in nodes yet.
                    return nodes[action.Destination] = this.Convert(predefinedSearches[action.Destination], predefinedSearches, nodes);
                case "save":
                    return new WritePufHTNode(action.Destination, null, _mySqlStandardInformationProvider);
                case "load":
                    return new LoadRepoHTNode(_repo, System.Convert.ToInt32(action.Destination), _pufHomeManager, null, _mySqlStandardInformationProvider);
                default:
                    throw new Exception("Unknown action type: " + action.Type);
            }
        }        
	}
}
