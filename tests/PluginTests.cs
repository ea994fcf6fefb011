/*
 * Runs the plug-in built by Program.CreatePlugin against a live PostgreSQL database and checks
 * what ProcessCommission returns. xUnit makes a new instance for each test, so the constructor
 * runs schema.sql and seeds the event types before every test. Each test inserts rows through
 * Execute, then Run processes the Start to End window and renders each result as "ID element
 * dealer". The assertions therefore check both the content of the results and their order.
 */
using EVBERO.CommissionEngine.Common.DataContract;
using EVBERO.CommissionEngine.Core.Persistence.Interfaces;
using EVBERO.CommissionEngine.Plugins.Calculator.ScheduledUpgradeSchemaHandler;
using Example;
using Npgsql;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Dynamic.Core.Exceptions;
using System.Threading.Tasks;
using System.Workflow.Activities.Rules;
using Xunit;

namespace Tests
{
    // The real Plugin, created as the example creates it, on the PostgreSQL database of .ci/run.
    public class PluginTests
    {
        private static readonly DateTime Start = new DateTime(2026, 1, 1);
        private static readonly DateTime End = new DateTime(2026, 1, 31);
        private readonly UnitOfWork unitOfWork = new UnitOfWork(Program.ConnectionString);

        public PluginTests()
        {
            // The script is read relative to the working directory; AddEvent passes the seeded IDs
            // 1 and 2 as eventTypeID, and conditions use the codes as dictionary keys.
            Execute(File.ReadAllText("schema.sql"));
            Execute("INSERT INTO \"EventTypes\" VALUES (1, 'PAID'), (2, 'ACTIVE')");
        }

        /// <summary>
        /// Opens a fresh connection for each statement and binds the values in order to $1, $2 and
        /// so on; a null value becomes DBNull, so it is stored as SQL NULL.
        /// </summary>
        private static void Execute(string sql, params object[] values)
        {
            using (var connection = new NpgsqlConnection(Program.ConnectionString))
            {
                connection.Open();
                using (var command = new NpgsqlCommand(sql, connection))
                {
                    foreach (object value in values)
                    {
                        command.Parameters.Add(new NpgsqlParameter { Value = value ?? DBNull.Value });
                    }
                    command.ExecuteNonQuery();
                }
            }
        }

        private static void AddUpgrade(long id, string oldPlan, decimal newPrice, DateTime date, string dealer)
        {
            // Fills UpgradeHistory by column position, with the new plan always Gold and the
            // dealer last; with an old plan of Silver, the plan-change half of the Upgrade
            // condition always holds, so the price decides it.
            Execute("INSERT INTO \"UpgradeHistory\" VALUES ($1, $2, $3, 'Gold', $4, 'Party', $5, $6)", id, "U" + id, oldPlan, newPrice, date, dealer);
        }

        private static void AddEvent(long id, long eventTypeID, DateTime date)
        {
            Execute("INSERT INTO \"AchievedEvents\" (\"MasterDatumID\", \"EventTypeID\", \"EventDate\") VALUES ($1, $2, $3)", id, eventTypeID, date);
        }

        private async Task<List<string>> Run(Plugin plugin, List<RequesterDto> channels)
        {
            List<EvaluationResult> results = await plugin.ProcessCommission(7, Start, End, unitOfWork, channels);
            return results.Select(r => $"{r.MasterDatumID} {r.CommissionElementName} {r.Dealer}").ToList();
        }

        [Fact]
        public async Task ProcessCommission_ReturnsPassedElementsOfRecordsInRangeAndChannels()
        {
            AddUpgrade(1, "Silver", 30, new DateTime(2026, 1, 10), "D1");
            AddEvent(1, 1, new DateTime(2026, 1, 5));
            AddEvent(1, 2, new DateTime(2026, 1, 6));
            // A second PAID event for record 1, later than the first; the expected PaidEarly
            // result shows that the earlier one must be kept, since the later date would fail that
            // condition.
            AddEvent(1, 1, new DateTime(2026, 1, 25));
            // The quote in this dealer code must not stop it from matching its channel.
            AddUpgrade(2, "Silver", 30, new DateTime(2026, 1, 12), "O'Neil");
            // Price 10 fails the essential Upgrade element, yet the expected Paid result shows
            // that the record's other elements still run.
            AddUpgrade(3, "Silver", 10, new DateTime(2026, 1, 13), "D2");
            AddEvent(3, 1, new DateTime(2026, 1, 14));
            // D3 is not among the channels, so record 4 yields nothing although it passes both
            // conditions.
            AddUpgrade(4, "Silver", 30, new DateTime(2026, 1, 14), "D3");
            AddEvent(4, 1, new DateTime(2026, 1, 15));
            // Dated the day after End, so record 5 is left out although its PAID event falls
            // inside the window.
            AddUpgrade(5, "Silver", 30, new DateTime(2026, 2, 1), "D1");
            AddEvent(5, 1, new DateTime(2026, 1, 15));
            Plugin plugin = Program.CreatePlugin(unitOfWork);
            plugin.CommissionElements.Add(Program.CreateElement("PaidEarly", 3, false,
                "AchievedCommissionableEvents.ContainsKey(\"PAID\") && AchievedCommissionableEvents[\"PAID\"].DateTime < DateTime(2026, 1, 10)"));
            List<RequesterDto> channels = new[] { "D1", "O'Neil", null, "D2" }.Select(c => new RequesterDto { Code = c }).ToList();

            Assert.Equal(new[] { "1 Upgrade D1", "1 Paid D1", "1 PaidEarly D1", "2 Upgrade O'Neil", "3 Paid D2" }, await Run(plugin, channels));
        }

        [Fact]
        public async Task ProcessCommission_ElementThatCannotBeParsedStopsTheRecordOnlyWhenEssential()
        {
            AddUpgrade(1, "Silver", 30, new DateTime(2026, 1, 10), "D1");
            AddEvent(1, 1, new DateTime(2026, 1, 11));
            Plugin plugin = Program.CreatePlugin(unitOfWork);
            // Broken is essential and its unknown member raises a parse error, so record 1 loses
            // every result, including those of elements that pass.
            AddBrokenElement(plugin, true);
            Assert.Empty(await Run(plugin, null));

            plugin = Program.CreatePlugin(unitOfWork);
            AddBrokenElement(plugin, false);
            // The same error in a non-essential element drops only that element's own result.
            Assert.Equal(new[] { "1 Upgrade D1", "1 Paid D1" }, await Run(plugin, null));

            // A rule without a condition throws in the plug-in itself: the record yields nothing and the run goes on.
            plugin = Program.CreatePlugin(unitOfWork);
            // Index 1 is the non-essential Paid element, yet unlike the non-essential Broken case,
            // the Upgrade result is lost as well.
            plugin.CommissionElements[1].RuleSet.Rules.Add(new Rule("NoCondition", null));
            Assert.Empty(await Run(plugin, null));
        }

        private static void AddBrokenElement(Plugin plugin, bool isEssential)
        {
            plugin.CommissionElements.Insert(0, Program.CreateElement("Broken", 0, isEssential, "NoSuchMember > 1"));
        }

        [Fact]
        public async Task ProcessCommission_WithoutChannelsTakesEveryDealerAndNullDealerIsEmpty()
        {
            AddUpgrade(1, "Silver", 30, new DateTime(2026, 1, 10), "D9");
            AddUpgrade(2, "Silver", 30, new DateTime(2026, 1, 11), null);

            // Null channels mean no dealer filter, so D9 passes, and the null dealer renders as an
            // empty string after the element name.
            Assert.Equal(new[] { "1 Upgrade D9", "2 Upgrade " }, await Run(Program.CreatePlugin(unitOfWork), null));
        }

        [Fact]
        public void GetRuleValidation_ChecksConditionsAgainstUpgradeHistoryData()
        {
            // The conditions below resolve NewPrice and AchievedCommissionableEvents, so the
            // validation parses them against CommissionUpgradeHistoryData.
            RuleValidation validation = Program.CreatePlugin(unitOfWork).GetRuleValidation();
            CommissionUpgradeHistoryData data = new CommissionUpgradeHistoryData { NewPrice = 25 };
            data.AchievedCommissionableEvents["PAID"] = new AchievedEvent { Code = "PAID", DateTime = new DateTime(2026, 1, 5) };

            Assert.True(new RuleCondition("NewPrice > 20").Evaluate(data, validation));
            Assert.False(new RuleCondition("NewPrice > 30").Evaluate(data, validation));
            Assert.True(new RuleCondition("AchievedCommissionableEvents[\"PAID\"].DateTime < DateTime(2026, 1, 10)").Evaluate(data, validation));
            Assert.False(new RuleCondition("AchievedCommissionableEvents[\"PAID\"].DateTime > DateTime(2026, 1, 10)").Evaluate(data, validation));
            // An unknown member throws ParseException straight out of Evaluate; only EvaluateRules
            // turns such a failure into an Error result.
            Assert.Throws<ParseException>(() => new RuleCondition("NoSuchMember > 1").Evaluate(data, validation));
        }
    }
}
