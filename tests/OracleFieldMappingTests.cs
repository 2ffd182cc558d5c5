using Xunit;

namespace TordaDor.Tests
{
    /// <summary>
    /// The field rules that the Oracle CRM lead rests on.
    /// </summary>
    public class OracleFieldMappingTests
    {
        private static readonly DealerInfo Dealer = new DealerInfo { DealerName = "Lakeside Water", DealerCSM = "Casey Manager" };

        [Fact]
        public void CanadianProvinceMovesToProvinceAndUsStateStays()
        {
            OracleCMSLeadGenerator generator = new OracleCMSLeadGenerator("mapping");

            var canadian = generator.MapFieldNameWithValueField(new RequestData { State = "ON", RequestType = Config.Commercial }, Dealer);
            Assert.Equal("Canada", canadian["Country"]);
            Assert.Equal("ON", canadian["Province"]);
            // For a Canadian province the StateProvince key must be absent, not merely empty.
            Assert.False(canadian.ContainsKey("StateProvince"));

            var american = generator.MapFieldNameWithValueField(new RequestData { State = "IL", RequestType = Config.Commercial }, Dealer);
            Assert.Equal("IL", american["StateProvince"]);
            Assert.False(american.ContainsKey("Country"));
            Assert.False(american.ContainsKey("Province"));
        }

        [Fact]
        public void IndustrialLeadGetsTheRsmAndOthersTheDealersCsm()
        {
            OracleCMSLeadGenerator generator = new OracleCMSLeadGenerator("mapping");

            var industrial = generator.MapFieldNameWithValueField(new RequestData { RequestType = Config.Industrial }, Dealer);
            Assert.Equal("Industrial RSM", industrial["CustomPickList4"]);
            Assert.Equal("Industrial", industrial["IndexedPick0"]);
            Assert.False(industrial.ContainsKey("CustomPickList7"));

            var commercial = generator.MapFieldNameWithValueField(new RequestData { RequestType = Config.Commercial }, Dealer);
            Assert.Equal("Casey Manager", commercial["CustomPickList7"]);
            Assert.Equal("Franchise", commercial["IndexedPick0"]);
            Assert.False(commercial.ContainsKey("CustomPickList4"));
        }
    }
}
