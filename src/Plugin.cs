/*
 * Turns upgrade records into commission evaluation results for one cycle. ProcessCommission asks
 * GetCommissionData for the records in a date range. That method fills the schema's BaseQuery
 * twice, once for upgrade rows and once for achieved events, runs both, and attaches to each
 * upgrade row the achieved events with the same MasterDatumID, keyed by event type code. Each
 * record then goes to EvaluateRules, which runs the CommissionElements in Ordinal order and keeps
 * their successful results unless an essential element reports an error. The constructor copies
 * BaseQuery and the other schema values that these steps read.
 */
using EVBERO.CommissionEngine.Common.DataContract;
using EVBERO.CommissionEngine.Core.Calculator.Implementation.BussinessLogic;
using EVBERO.CommissionEngine.Core.Calculator.Implementation.SchemaHandler;
using EVBERO.CommissionEngine.Core.Domain;
using EVBERO.CommissionEngine.Core.Persistence.Interfaces;
using EVBERO.CommissionEngine.DummyData;
using EVBERO.Utilities;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Workflow.Activities.Rules;
using AchievedEvent = EVBERO.CommissionEngine.Core.Domain.AchievedEvent;

namespace EVBERO.CommissionEngine.Plugins.Calculator.ScheduledUpgradeSchemaHandler
{
    public class Plugin : ScheduledSchemaHandler
    {
        private int _pluginID;
        public int PluginID
        {
            get { return _pluginID; }
            set { _pluginID = value; }
        }

        public ILogger Logger { get; }
        /// <summary>
        /// Used only by the constructor; the methods below take their own unitOfWork parameter,
        /// which hides this field.
        /// </summary>
        private readonly IUnitOfWork unitOfWork;

        public Plugin(IUnitOfWork unitOfWork, ILogger<Plugin> logger, Schema objSchema)
        {
            this.unitOfWork = unitOfWork;
            Logger = logger;
            this.ID = objSchema.ID;
            this.Name = objSchema.Name;
            this.Query = objSchema.Query;
            // BaseQuery is a composite format string whose placeholders {0} to {5} are filled in
            // GetCommissionData, so any other brace in it must be doubled or string.Format throws.
            this.BaseQuery = objSchema.CalculationSpecification.BaseQuery;
            this.CalculationSpecificationID = objSchema.CalculationSpecification.ID;
            this.BrandId = objSchema.BrandId;
            this.CommissionMerited = objSchema.CommissionMerited;

            // The source name is set on the injected unit of work, but log text below reads
            // SourceName from the unitOfWork passed to each method, so it carries this name only
            // when both are the same object.
            this.unitOfWork.Logs.SourceName = "ScheduledUpgradeSchemaHandler";
        }


        /// <summary>
        /// Start Processing
        /// </summary>
        public async override Task<List<EvaluationResult>> ProcessCommission(long commissionCycleId, DateTime startDate, DateTime endDate, IUnitOfWork unitOfWork, List<RequesterDto> validChannels = null)
        {
            // Blocks until the start entry is written, so it is stored before any query runs.
            unitOfWork.Logs.LogToDb(unitOfWork.Logs.SourceName + " ProcessCommission-Starting", LogType.DebugInfo, $"startdate:{startDate},endDate:{endDate}", "")
                                                                                .Wait();
            List<EvaluationResult> lstEvaluationResults = new List<EvaluationResult>();

            // Event type ids are passed as 0 and the request id as null, so here only the date
            // branch of GetCommissionData can build the queries, and its per-event logging is
            // skipped.
            List<CommissionUpgradeHistoryData> lstCommissionData = await GetCommissionData(commissionCycleId, null, null, 0, 0, startDate, endDate, unitOfWork, validChannels);
            foreach (var commissionData in lstCommissionData)
            {
                // A record whose evaluation throws yields an empty list, so it does not end the run.
                lstEvaluationResults.AddRange(await EvaluateRules(commissionData, commissionCycleId, unitOfWork));
            }
            await unitOfWork.Logs.LogToDb(unitOfWork.Logs.SourceName + " ProcessCommission-End", LogType.DebugInfo, $"NumberOfEvaluationResults:{lstEvaluationResults.Count}", "");
            return lstEvaluationResults;
        }


        /// <summary>
        /// Collect Commission Data
        /// </summary>
        private async Task<List<CommissionUpgradeHistoryData>> GetCommissionData(long commissionCycleId,
                                                                                  long? instantCommissionRequestID,
                                                                                  long? activationCommissionID,
                                                                                  long from_AchievedEventTypeID,
                                                                                  long to_AchievedEventTypeID,
                                                                                  DateTime startDate,
                                                                                  DateTime endDate,
                                                                                  IUnitOfWork unitOfWork,
                                                                                  List<RequesterDto> validChannels)
        {
            List<CommissionUpgradeHistoryData> lstCommissionUpgradeHistoryData = new List<CommissionUpgradeHistoryData>();
            string query = string.Empty;
            string queryAchievedEvents = string.Empty;
            // Replaces whatever Query held, including the value copied from the schema, on every
            // call. Both dates are cut to yyyy-MM-dd, so time of day is dropped and both bounds
            // are inclusive.
            Query = $"UHC.\"UpgradeDate\" >= '{ startDate.ToString("yyyy-MM-dd") }' AND UHC.\"UpgradeDate\" <= '{ endDate.ToString("yyyy-MM-dd") }'";
            //------------------------
            //-- Add Extra Conditions
            if (validChannels != null && validChannels.Any())
            {
                // Channels without a code are skipped; each code is wrapped in quotes with every
                // single quote doubled, so ab'c becomes 'ab''c' in the IN list.
                var validChannelsCodes = validChannels.FindAll(c => c.Code != null).Select(c => "'" + c.Code.Replace("'", "''") + "'");
                string codesString = string.Join(",", validChannelsCodes);
                Query += $" AND UHC.\"UpgradeBy\" IN ({codesString})";
            }

            // With either date left at DateTime.MinValue this branch is skipped, and both queries
            // stay empty unless an event type range is given.
            if (startDate != DateTime.MinValue && endDate != DateTime.MinValue)
            {
                // Placeholders: {0} table alias, {1} cycle id, {2} start date, {3} start time
                // given as an empty SQL string, {4} end date, {5} the filter built above. The same
                // arguments with alias AE give the achieved events query.
                query = string.Format(BaseQuery, 
                                                 "UHC",
                                                 commissionCycleId,
                                                 startDate.ToString("yyyy-MM-dd"),
                            "''", //StartTime
                                                 endDate.ToString("yyyy-MM-dd"),
                                                 Query);

                queryAchievedEvents = string.Format(BaseQuery,
                                                              "AE",
                                                              commissionCycleId,
                                                              startDate.ToString("yyyy-MM-dd"),
                            "''",//StartTime
                                                              endDate.ToString("yyyy-MM-dd"),
                                                              Query);
            }
            else if (from_AchievedEventTypeID != 0 || to_AchievedEventTypeID != 0)
            {
                // In event type mode the cycle is the literal null and {2} and {4} carry the type
                // ids; {3} is 1 when the lower id is 0 and an empty SQL string otherwise.
                if (from_AchievedEventTypeID == 0)
                {
                    query = string.Format(BaseQuery, 
                                                     "UHC",
                                                     "null",
                                                     from_AchievedEventTypeID,
                                1,
                                                     to_AchievedEventTypeID,
                                                     Query);

                    queryAchievedEvents = string.Format(BaseQuery,
                                                                  "AE",
                                                                  "null",
                                                                  from_AchievedEventTypeID,
                                1,
                                                                  to_AchievedEventTypeID,
                                                                  Query);

                }
                else
                {
                    query = string.Format(BaseQuery,
                                                     "UHC",
                                                     "null",
                                                      from_AchievedEventTypeID
                                                    , "''"
                                                    , to_AchievedEventTypeID
                                                    , Query
                                                  );

                    queryAchievedEvents = string.Format(BaseQuery, "AE"
                                                                 , "null"
                                                                 , from_AchievedEventTypeID
                                                                 , "''"
                                                                 , to_AchievedEventTypeID
                                                                 , Query
                                                       );
                }
            }

            await unitOfWork.Logs.LogToDb(unitOfWork.Logs.SourceName
                                        , LogType.DebugInfo
                                        , "GetCommissionData-PerpareQuery",
                                           queryAchievedEvents);
            // A null table gives an empty list; the upgrade query below also gives an empty list
            // when its table has no rows.
            System.Data.DataTable resultAchievedEvents = unitOfWork.ExecuteQuery(queryAchievedEvents);
            List<AchievedEvent> lstAchievedCommissionableEvents = resultAchievedEvents != null ? resultAchievedEvents.ToList<AchievedEvent>()
                                                                                              : new List<AchievedEvent>();

            await unitOfWork.Logs.LogToDb(unitOfWork.Logs.SourceName
                                        , LogType.DebugInfo
                                        , "GetCommissionData-PerpareQuery",
                                           query);
            System.Data.DataTable result = unitOfWork.ExecuteQuery(query);
            List<UpgradeHistoryWithOrder> lstCommissionData = result != null && result.Rows.Count > 0 ? result.ToList<UpgradeHistoryWithOrder>()
                                                                                                       : new List<UpgradeHistoryWithOrder>();


            // Event types are loaded once and matched by ID; an event whose EventTypeID has no
            // match gets a null EventType.
            IReadOnlyList<EventType> lstEventsType = await unitOfWork.EventTypes.ListAllAsync();

            foreach (AchievedEvent achievedEvent in lstAchievedCommissionableEvents)
            {
                if (achievedEvent != null && lstEventsType != null)
                {
                    achievedEvent.EventType = lstEventsType.Where(x => x.ID == achievedEvent.EventTypeID)
                                                           .FirstOrDefault();
                }
            }

            foreach (var commissionData in lstCommissionData)
            {
                // Each upgrade row scans the whole event list, so work grows with rows times
                // events.
                var lstAchievedCommissionableEvent = lstAchievedCommissionableEvents.Where(p => p.MasterDatumID == commissionData.MasterDatumID).ToList();
                Dictionary<string, EVBERO.CommissionEngine.Common.DataContract.AchievedEvent> dicAchievedCommissionableEvent = new Dictionary<string, EVBERO.CommissionEngine.Common.DataContract.AchievedEvent>();

                if (instantCommissionRequestID.HasValue)
                {
                    unitOfWork.Logs.LogToDb(unitOfWork.Logs.SourceName + " GetCommissionData-CollectAchievedCommissionableEvents",
                                       LogType.DebugInfo,
                                       instantCommissionRequestID.Value,
                                       0, $"Number of Achived events {lstAchievedCommissionableEvent.Count}");
                }

                // Only the first event per type code is kept, in query order: two events of code X
                // for one datum, dated D1 then D2, leave X mapped to D1.
                lstAchievedCommissionableEvent.ForEach(p =>
                {
                    if (!dicAchievedCommissionableEvent.Keys.Contains(p.EventType.Code))
                    {
                        if (instantCommissionRequestID.HasValue)
                        {
                            unitOfWork.Logs.LogToDb(unitOfWork.Logs.SourceName + " GetCommissionData-CollectAchievedCommissionableEvents",
                                                    LogType.DebugInfo,
                                                    instantCommissionRequestID.Value,
                                                    0, $"Event.Code {p.EventType.Code}, DateTime = {p.EventDate}");
                        }
                        dicAchievedCommissionableEvent.Add(p.EventType.Code, new CommissionEngine.Common.DataContract.AchievedEvent { Code = p.EventType.Code, DateTime = p.EventDate });
                    }
                }
                );


                // ID is the MasterDatumID that linked the achieved events above.
                lstCommissionUpgradeHistoryData.Add(new CommissionUpgradeHistoryData()
                {
                   ID = commissionData.MasterDatumID,
                    NewPlan = commissionData.NewPlan,
                    NewPrice = commissionData.NewPrice,
                    OldPlan = commissionData.OldPlan,
                    UpgradeId = commissionData.UpgradeId,
                    SoldToParty = commissionData.SoldToParty,
                    UpgradeDate = commissionData.UpgradeDate,
                    UpgradeBy = commissionData.UpgradeBy,
                    AchievedCommissionableEvents = dicAchievedCommissionableEvent
                });
            }
            return lstCommissionUpgradeHistoryData;
        }
        /// <summary>
        /// Evaluation Result
        /// </summary>

        private async Task<List<EvaluationResult>> EvaluateRules(CommissionUpgradeHistoryData commissionElementData, long commCycleTransactionID, IUnitOfWork unitOfWork)
        {
            // Wraps the whole evaluation, logging included, so any exception falls to the catch
            // below instead of reaching ProcessCommission.
            try
            {

                List<EvaluationResult> evaluationResults = new List<EvaluationResult>();
                List<EvaluationResult> lstEvaluationResult = new List<EvaluationResult>();
                // Starts false so a record on which no element succeeds returns an empty list.
                bool isAllEssentialElementsExecuted = false;
                // Every element is given the same record before its rules run.
                foreach (CommissionElementHandler commElement in CommissionElements.OrderBy(p => p.Ordinal))
                {
                    // Set CommissionElementData
                    commElement.CommissionElementData = commissionElementData;

                    // Create Evaluation Result
                    EvaluationResult returnedEvaluationResult;

                    // Process Rules
                    Result result = commElement.EvaluateRules(commCycleTransactionID, unitOfWork, out returnedEvaluationResult, false);

                    // Used only for the log line: each rule condition as text, joined by " , ".
                    var ruleConditions = commElement.RuleSet.Rules.Select(x => x.Condition.ToString()).ToList();
                    string rulRes = String.Join(" , ", ruleConditions);

                    await unitOfWork.Logs.LogToDb(unitOfWork.Logs.SourceName + " GetCommissionData-EvaluateRules",
                            LogType.DebugInfo,
                            $@"Element:{commElement.Name},Rule Evaluated For, Datum ID : {commElement.CommissionElementData.ID} , Rule Value : {rulRes} , and Its elegable = {commElement.CommissionElementData.IsEligible}", "");
                    await unitOfWork.Logs.LogToDb(unitOfWork.Logs.SourceName + " GetCommissionData-EvaluateRules",
                        LogType.DebugInfo,
                        $"Element:{commElement.Name},result:{result.ToString()},IsEssential:{commElement.IsEssential}", "");
                    // Stop Evaluation on error
                    if (commElement.IsEssential == true && result == Result.Error)
                    {
                        // An error from an essential element discards the results already gathered
                        // for this record, because the flag ends false and nothing is copied
                        // below.
                        isAllEssentialElementsExecuted = false;
                        break;
                    }

                    if (returnedEvaluationResult != null)
                    {
                        // Dealer is set before the success check, so it is filled even on results
                        // that are then dropped.
                        returnedEvaluationResult.Dealer = commissionElementData.UpgradeBy != null ? commissionElementData.UpgradeBy : string.Empty;
                    }

                    // Stop evaluation if Datum Eligble = false;
                    if (result != Result.Success)
                    {
                        continue;
                    }
                    else
                    {
                        // Any success sets the flag, so failures of non-essential elements, and
                        // non-error failures of essential ones, do not clear it. Example: ordinals
                        // 1 succeeds, 2 fails (not essential), 3 succeeds gives two results; if 2
                        // were essential and returned Error, the record gives none.
                        isAllEssentialElementsExecuted = true;
                        evaluationResults.Add(returnedEvaluationResult);
                        returnedEvaluationResult = null;
                        continue;
                    }
                }
                if (isAllEssentialElementsExecuted)
                {
                    foreach (EvaluationResult item in evaluationResults)
                    {
                        lstEvaluationResult.Add(item);
                    }

                }
                return lstEvaluationResult;
            }
            catch (Exception ex)
            {
                // Any exception is logged and the record yields an empty list, so the run goes on.
                await unitOfWork.Logs.LogToDb(unitOfWork.Logs.SourceName + " GetCommissionData-EvaluateRules", LogType.Error, $"Datum ID : {commissionElementData.ID}", ex.ToString());
                return new List<EvaluationResult>();
            }
        }

        /// <summary>
        /// Rule conditions are checked against the members of CommissionUpgradeHistoryData, the
        /// type each element receives as CommissionElementData.
        /// </summary>
        public override RuleValidation GetRuleValidation()
        {
            return new RuleValidation(typeof(CommissionUpgradeHistoryData));
        }
    }
}
