// Stand-in for the engine's calculator: the commission element that runs its rules on one record,
// and the base class of scheduled schema handlers such as the plug-in.
using EVBERO.CommissionEngine.Common.DataContract;
using EVBERO.CommissionEngine.Core.Calculator.Implementation.BussinessLogic;
using EVBERO.CommissionEngine.Core.Persistence.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Workflow.Activities.Rules;

namespace EVBERO.CommissionEngine.Core.Calculator.Implementation.BussinessLogic
{
    public class CommissionElementHandler
    {
        public string Name { get; set; }
        public int Ordinal { get; set; }
        public bool IsEssential { get; set; }
        public RuleSet RuleSet { get; set; } = new RuleSet();
        public CommissionElementData CommissionElementData { get; set; }

        /// <summary>
        /// Success with a new result when every condition holds, NotEligible when one does not,
        /// Error when one can't be parsed or run.
        /// </summary>
        public Result EvaluateRules(long commCycleTransactionID, IUnitOfWork unitOfWork, out EvaluationResult evaluationResult, bool isInstant)
        {
            evaluationResult = null;
            RuleValidation validation = new RuleValidation(CommissionElementData.GetType());
            try
            {
                CommissionElementData.IsEligible = RuleSet.Rules.All(r => r.Condition.Evaluate(CommissionElementData, validation));
            }
            catch (Exception ex)
            {
                unitOfWork.Logs.LogToDb(unitOfWork.Logs.SourceName + " EvaluateRules", LogType.Error, $"Element:{Name}", ex.Message).Wait();
                return Result.Error;
            }
            if (!CommissionElementData.IsEligible)
            {
                return Result.NotEligible;
            }
            evaluationResult = new EvaluationResult { CommissionCycleID = commCycleTransactionID, MasterDatumID = CommissionElementData.ID, CommissionElementName = Name };
            return Result.Success;
        }
    }
}

namespace EVBERO.CommissionEngine.Core.Calculator.Implementation.SchemaHandler
{
    public abstract class ScheduledSchemaHandler
    {
        public long ID { get; set; }
        public string Name { get; set; }
        public string Query { get; set; }
        public string BaseQuery { get; set; }
        public long CalculationSpecificationID { get; set; }
        public int BrandId { get; set; }
        public bool CommissionMerited { get; set; }
        public List<CommissionElementHandler> CommissionElements { get; set; } = new List<CommissionElementHandler>();

        public abstract Task<List<EvaluationResult>> ProcessCommission(long commissionCycleId, DateTime startDate, DateTime endDate, IUnitOfWork unitOfWork, List<RequesterDto> validChannels = null);

        public abstract RuleValidation GetRuleValidation();
    }
}
