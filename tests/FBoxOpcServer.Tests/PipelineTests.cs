using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FBoxOpcServer.Tests
{
    [Collection("Program")]
    public class PipelineTests
    {
        [Fact]
        public void After_start_every_point_is_a_live_tag_and_a_client_write_reaches_the_box_server()
        {
            // Starts the program if this is the first test that needs it.
            var controller = Pipeline.Controller;
            using (var client = new OpcClient())
            {
                Assert.Equal(new[] { "21.5", "192" }, client.WaitFor("Plant@Line1@Temps@T1", "21.5", "192")?.Skip(3).Take(2));
                Assert.Equal(new[] { "idle", "192" }, client.WaitFor("Plant@Line2@Counts@Label", "idle", "192")?.Skip(3).Take(2));
                Assert.Equal(new[] { "3.25", "192" }, client.WaitFor("Yard@Pump@Flow@Rate", "3.25", "192")?.Skip(3).Take(2));
                Assert.Equal(new[] { "Plant@Line1@Temps@Alarm", "Plant@Line1@Temps@T1", "Plant@Line2@Counts@Count", "Plant@Line2@Counts@Label", "Yard@Pump@Flow@Rate" },
                    client.List().Select(t => t[1]).Where(n => n.StartsWith("Plant@") || n.StartsWith("Yard@")).OrderBy(n => n));

                // The arguments mirror UpdateTagValue: 1, then the readings, then box id 101.
                // Point 100101 is T1, so its tag must show the new value.
                CloudControl.Push(5081, "BoxServerSignalrHub", "GetMonitorState", 1, new[] { new { DMonUid = 100101, Value = "30.25", Status = 0 } }, 101);
                Assert.NotNull(client.WaitFor("Plant@Line1@Temps@T1", "30.25", "192"));

                Assert.Equal("OK\t0x00000000", client.Send("WRITE Plant@Line2@Counts@Count 42"));
                Assert.True(CloudControl.WaitUntil(() => CloudControl.Log()["writes"].Any(w => (long)w["id"] == 100201 && (string)w["value"] == "42")));
                // Each write the cloud records carries exactly id, value and type, in that order.
                Assert.All(CloudControl.Log()["writes"], w => Assert.Equal(new[] { "id", "value", "type" }, ((JObject)w).Properties().Select(p => p.Name)));
            }
        }
    }
}
