// The engine's part and no more: creates the plug-in for one schema with two commission elements,
// runs ProcessCommission and prints one line a result.
using EVBERO.CommissionEngine.Common.DataContract;
using EVBERO.CommissionEngine.Core.Calculator.Implementation.BussinessLogic;
using EVBERO.CommissionEngine.Core.Domain;
using EVBERO.CommissionEngine.Core.Persistence.Interfaces;
using EVBERO.CommissionEngine.Plugins.Calculator.ScheduledUpgradeSchemaHandler;
using Microsoft.Extensions.Logging.Abstractions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Workflow.Activities.Rules;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// Read once, when the class is first used; when COMMISSION_DB is unset the local default
        /// is taken, and the tests build their UnitOfWork from this same field, so the example and
        /// the tests reach the same database.
        /// </summary>
        public static readonly string ConnectionString = Environment.GetEnvironmentVariable("COMMISSION_DB")
                                                         ?? "Host=localhost;Username=postgres;Password=postgres;Database=commission";

        // Serves both queries: {0} is UHC for the upgrade records and AE for their achieved events.
        public const string BaseQuery = "SELECT DISTINCT {0}.* FROM \"UpgradeHistory\" UHC LEFT JOIN \"AchievedEvents\" AE ON AE.\"MasterDatumID\" = UHC.\"MasterDatumID\" "
                                      + "WHERE {0}.\"MasterDatumID\" IS NOT NULL AND {5} ORDER BY 1";

        public static Plugin CreatePlugin(IUnitOfWork unitOfWork)
        {
            // The schema carries the shared query text through its calculation specification, and
            // the NullLogger instance discards whatever the plug-in writes to its logger.
            Schema schema = new Schema { ID = 1, Name = "Plan upgrades", CalculationSpecification = new CalculationSpecification { ID = 1, BaseQuery = BaseQuery } };
            Plugin plugin = new Plugin(unitOfWork, NullLogger<Plugin>.Instance, schema);
            // Essential element whose one condition needs a price above 20 and a changed plan,
            // read from the record's properties; per the tests, a record that fails it still gets
            // its other elements: record 3, at price 10, still yields Paid.
            plugin.CommissionElements.Add(CreateElement("Upgrade", 1, true, "NewPrice > 20 && NewPlan != OldPlan"));
            // Passes when the record's achieved events hold an entry keyed by the event-type code
            // PAID, whatever its date.
            plugin.CommissionElements.Add(CreateElement("Paid", 2, false, "AchievedCommissionableEvents.ContainsKey(\"PAID\")"));
            return plugin;
        }

        /// <summary>
        /// Wraps the condition text in one rule named like the element; the text is parsed only
        /// when a record is evaluated, so a misspelt member surfaces then, not here.
        /// </summary>
        public static CommissionElementHandler CreateElement(string name, int ordinal, bool isEssential, string condition)
        {
            CommissionElementHandler element = new CommissionElementHandler { Name = name, Ordinal = ordinal, IsEssential = isEssential };
            element.RuleSet.Rules.Add(new Rule(name, new RuleCondition(condition)));
            return element;
        }

        /// <summary>
        /// START END [CHANNEL...]
        /// </summary>
        public static async Task Main(string[] args)
        {
            UnitOfWork unitOfWork = new UnitOfWork(ConnectionString);
            // Every argument after START and END becomes one channel code; with just two arguments
            // the list is empty rather than null.
            List<RequesterDto> channels = args.Skip(2).Select(c => new RequesterDto { Code = c }).ToList();
            // Cycle ID 1; DateTime.Parse throws on a missing or unreadable START or END before the
            // plug-in runs at all.
            List<EvaluationResult> results = await CreatePlugin(unitOfWork).ProcessCommission(1, DateTime.Parse(args[0]), DateTime.Parse(args[1]), unitOfWork, channels);
            foreach (EvaluationResult result in results)
            {
                // A null dealer prints as nothing, which leaves a trailing space.
                Console.WriteLine($"{result.MasterDatumID} {result.CommissionElementName} {result.Dealer}");
            }
        }
    }
}
