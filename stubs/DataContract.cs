// Stand-in for the commission engine's data contracts that the plug-in uses.
using System;
using System.Collections.Generic;

namespace EVBERO.CommissionEngine.Common.DataContract
{
    public enum LogType { DebugInfo, Error }

    public enum Result { Success, NotEligible, Error }

    public class RequesterDto
    {
        public string Code { get; set; }
    }

    public class AchievedEvent
    {
        public string Code { get; set; }
        public DateTime DateTime { get; set; }
    }

    public class CommissionElementData
    {
        public long ID { get; set; }
        public bool IsEligible { get; set; }
    }

    public class CommissionUpgradeHistoryData : CommissionElementData
    {
        public string NewPlan { get; set; }
        public decimal NewPrice { get; set; }
        public string OldPlan { get; set; }
        public string UpgradeId { get; set; }
        public string SoldToParty { get; set; }
        public DateTime UpgradeDate { get; set; }
        public string UpgradeBy { get; set; }
        public Dictionary<string, AchievedEvent> AchievedCommissionableEvents { get; set; } = new Dictionary<string, AchievedEvent>();
    }

    public class EvaluationResult
    {
        public long CommissionCycleID { get; set; }
        public long MasterDatumID { get; set; }
        public string CommissionElementName { get; set; }
        public string Dealer { get; set; }
    }
}
