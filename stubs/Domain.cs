// Stand-in for the commission engine's domain entities and the upgrade row that its queries load.
using System;

namespace EVBERO.CommissionEngine.Core.Domain
{
    public class CalculationSpecification
    {
        public long ID { get; set; }
        public string BaseQuery { get; set; }
    }

    public class Schema
    {
        public long ID { get; set; }
        public string Name { get; set; }
        public string Query { get; set; }
        public CalculationSpecification CalculationSpecification { get; set; }
        public int BrandId { get; set; }
        public bool CommissionMerited { get; set; }
    }

    public class EventType
    {
        public long ID { get; set; }
        public string Code { get; set; }
    }

    public class AchievedEvent
    {
        public long MasterDatumID { get; set; }
        public long EventTypeID { get; set; }
        public EventType EventType { get; set; }
        public DateTime EventDate { get; set; }
    }
}

namespace EVBERO.CommissionEngine.DummyData
{
    public class UpgradeHistoryWithOrder
    {
        public long MasterDatumID { get; set; }
        public string UpgradeId { get; set; }
        public string OldPlan { get; set; }
        public string NewPlan { get; set; }
        public decimal NewPrice { get; set; }
        public string SoldToParty { get; set; }
        public DateTime UpgradeDate { get; set; }
        public string UpgradeBy { get; set; }
    }
}
