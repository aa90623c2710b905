using System;
using System.Collections.Generic;
using System.Linq;
using FBoxDataServer;
using FBoxDataServer.Entity;
using Xunit;

namespace FBoxOpcServer.Tests
{
    [Collection("Program")]
    public class OpcRuntimeTests
    {
        /// <summary>
        /// The box id also sets BoxRegId, the box name and MonitorGroupUid (box id times 10).
        /// MonitorName is the data type's name, so each tag ends in its type, as in
        /// site@box8101@pg@Int32.
        /// </summary>
        private static TagEntity Point(long boxId, long uid, DataType type, DMonPermissionType privilege = DMonPermissionType.ReadWrite)
        {
            var tag = new TagEntity
            {
                BoxGroupId = 1, BoxGroupName = "site", BoxUid = boxId, BoxName = "box" + boxId, BoxRegId = boxId,
                MonitorGroupUid = boxId * 10, MonitorGroupName = "pg", MonitorUid = uid, MonitorName = type.ToString(),
                DataType = type, Privilege = privilege
            };
            // Sets TagName from the names above, so it must run after they are assigned; tags are
            // found by this name in the runtime.
            tag.NofityTagName();
            return tag;
        }

        [Fact]
        public void Each_point_becomes_a_tag_of_its_type_whose_value_and_quality_follow_the_readings_until_removed()
        {
            // Reading Controller signs in and starts the program on its first use in the process,
            // and that start hooks the cache to the OPC runtime; the value itself is not used.
            var controller = Pipeline.Controller;
            var cache = TagEntityCache.GetInstance();
            var types = new[] { DataType.Bool, DataType.UInt16, DataType.Int16, DataType.UInt32, DataType.Int32, DataType.Float, DataType.UInt64, DataType.Int64, DataType.Double, DataType.Text };
            // Ids run from 810100 to 810109 in the order of types, so Text, the tenth type, gets
            // 810109.
            var points = types.Select((t, i) => Point(8101, 810100 + i, t)).ToList();
            cache.PrcessTagList(points, 8101);

            using (var client = new OpcClient())
            {
                // Each listed tag is an array of fields: [1] name, [2] VARIANT type, [3] value and
                // [4] quality. The prefix is 16 characters long, so the key is the point name,
                // which is the type name.
                var tags = client.List().Where(t => t[1].StartsWith("site@box8101@pg@")).ToDictionary(t => t[1].Substring(16));
                // VARIANT types: bool 11, ui2 18, i2 2, ui4 19, i4 3, r4 4, ui8 21, i8 20, r8 5, bstr 8
                Assert.Equal(new[] { "11", "18", "2", "19", "3", "4", "21", "20", "5", "8" }, types.Select(t => tags[t.ToString()][2]));
                // Before any reading arrives, every tag has quality 24, and the field after the
                // quality is 1.
                Assert.All(tags.Values, t => Assert.Equal(new[] { "24", "1" }, t.Skip(4)));
                Assert.Equal("false", tags["Bool"][3]);

                var readings = new[] { "1", "65535", "-2", "7", "-8", "1.5", "9", "-10", "2.25", "abc" };
                // Readings pair with points by index, so UInt16 gets 65535 and Text gets abc. The
                // 1 and the box id match what PrcessTagList was given.
                cache.UpdateTagValue(1, points.Select((p, i) => new BoxMonitorEntity { DMonUid = p.MonitorUid, Value = readings[i], Status = DMonStatus.Normal }).ToList(), 8101);
                // Bool's reading 1 is published as true, with quality 192.
                Assert.Equal(new[] { "true", "192" }, client.WaitFor("site@box8101@pg@Bool", "true", "192")?.Skip(3).Take(2));
                Assert.Equal("abc", client.WaitFor("site@box8101@pg@Text", "abc", "192")?[3]);
                Assert.Equal("1.5", client.Tag("site@box8101@pg@Float")[3]);
                Assert.Equal("65535", client.Tag("site@box8101@pg@UInt16")[3]);

                // A failed reading keeps the last value with quality 24.
                cache.UpdateTagValue(1, new List<BoxMonitorEntity> { new BoxMonitorEntity { DMonUid = 810109, Value = "zzz", Status = DMonStatus.Error } }, 8101);
                Assert.Equal(new[] { "abc", "24" }, client.WaitFor("site@box8101@pg@Text", "abc", "24")?.Skip(3).Take(2));

                // Passing only the first nine points drops Text from the box, so its tag
                // disappears, while Double, the ninth point, stays.
                cache.PrcessTagList(points.Take(9).ToList(), 8101);
                Assert.Null(client.Tag("site@box8101@pg@Text"));
                Assert.NotNull(client.Tag("site@box8101@pg@Double"));
            }
        }

        [Fact]
        public void A_client_write_reaches_the_program_and_a_read_only_point_refuses_it()
        {
            // Starts the program if no test has done so yet; its controller raises the messages
            // collected here.
            var controller = Pipeline.Controller;
            var messages = new List<string>();
            EventHandler<CustomerMessage> onMessage = (s, e) => messages.Add(e.Message);
            controller.OnMessageEvent += onMessage;
            try
            {
                TagEntityCache.GetInstance().PrcessTagList(new List<TagEntity>
                {
                    Point(8201, 820101, DataType.Int32),
                    Point(8201, 820102, DataType.Double, DMonPermissionType.Read)
                }, 8201);
                using (var client = new OpcClient())
                {
                    // The fields of a command may be separated by a tab or by a space.
                    Assert.Equal("OK\t0x00000000", client.Send("WRITE\tsite@box8201@pg@Int32\t12"));
                    Assert.Empty(messages);
                    // A write to a read-only point still answers OK, but with a nonzero code, and
                    // the controller raises the message instead of writing.
                    Assert.Equal("OK\t0xC0040006", client.Send("WRITE site@box8201@pg@Double 1.5"));
                    Assert.Equal(new[] { "测点为只读，不能写入" }, messages);
                    Assert.Equal("ERR unknown tag", client.Send("WRITE nothing 1"));
                    // The reply is value 0 with quality 24: the write of 12 did not become the
                    // tag's value, because no reading has come for this box.
                    Assert.Equal("OK\t0\t24", client.Send("READ site@box8201@pg@Int32"));
                }
            }
            finally
            {
                // The controller lives for the whole process, so the handler is removed for the
                // tests that follow.
                controller.OnMessageEvent -= onMessage;
            }
        }
    }
}
