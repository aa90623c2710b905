/*
 * Drives the process-wide TagEntityCache through the callbacks it calls toward the OPC side.
 * Adding a tag returns a handler id, which the cache stores on the entity. Removing passes the
 * tags with their ids, and updates pass each tag with a value and a quality. Each test hooks its
 * own callbacks and unhooks them in finally, so other tests are not affected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FBoxDataServer;
using Xunit;

namespace FBoxOpcServer.Tests
{
    // TagEntityCache is one instance for the process: each test uses its own box and point ids.
    [Collection("Program")]
    public class TagEntityCacheTests
    {
        /// <summary>
        /// The box id and point id are the only ids that vary; MonitorGroupUid is always 10, and
        /// the default type is Int16.
        /// </summary>
        private static TagEntity Point(long boxId, long uid, string boxName = "box", DataType type = DataType.Int16)
        {
            var tag = new TagEntity
            {
                BoxGroupId = 1, BoxGroupName = "group", BoxUid = boxId, BoxName = boxName,
                MonitorGroupUid = 10, MonitorGroupName = "pg", MonitorUid = uid, MonitorName = "p" + uid, DataType = type
            };
            tag.NofityTagName();
            return tag;
        }

        [Fact]
        public void PrcessTagList_adds_updates_and_removes_a_boxs_tags_through_the_callbacks()
        {
            var cache = TagEntityCache.GetInstance();
            // The add callback hands out 101, 102 and so on in call order, so each expected
            // handler id follows from how many adds have happened.
            uint nextHandle = 100;
            var added = new List<TagEntity>();
            var removed = new List<uint>();
            Func<TagEntity, uint> add = t => { added.Add(t); return ++nextHandle; };
            Action<List<TagEntity>> remove = list => removed.AddRange(list.Select(t => t.HandlerId));
            cache.AddTagEventCallBack += add;
            cache.RemoveTagEntityEventCallBack += remove;
            try
            {
                cache.PrcessTagList(new List<TagEntity> { Point(9001, 900101), Point(9001, 900102) }, 9001);
                Assert.Equal(new[] { "group@box@pg@p900101", "group@box@pg@p900102" }, added.Select(t => t.TagName));
                // The id returned by the add callback is kept on the entity as HandlerId.
                Assert.Equal(101u, cache.GetEntityByMonitorUid(900101).HandlerId);

                // A renamed box updates its point: removed, then added again with a new handler id.
                added.Clear();
                var renamed = Point(9001, 900101, "box2");
                // Only 900101 changed, so only it is removed (id 101) and added again (id 103);
                // 900102 is unchanged and is not touched.
                cache.PrcessTagList(new List<TagEntity> { renamed, Point(9001, 900102) }, 9001);
                Assert.Equal(new uint[] { 101 }, removed);
                Assert.Equal("group@box2@pg@p900101", added.Single().TagName);
                // The cache now holds the new entity object, not the old one.
                Assert.Same(renamed, cache.GetEntityByMonitorUid(900101));
                Assert.Equal(103u, cache.GetEntityByMonitorUid(900101).HandlerId);

                // A point missing from the new list is removed; a new one is added.
                removed.Clear();
                added.Clear();
                // 900101 matches what is cached, so it stays; 900102 (id 102) is removed, and
                // 900103 is added and gets id 104.
                cache.PrcessTagList(new List<TagEntity> { Point(9001, 900101, "box2"), Point(9001, 900103) }, 9001);
                Assert.Equal(new uint[] { 102 }, removed);
                Assert.Equal(900103, added.Single().MonitorUid);
                Assert.Null(cache.GetEntityByMonitorUid(900102));
            }
            finally
            {
                cache.AddTagEventCallBack -= add;
                cache.RemoveTagEntityEventCallBack -= remove;
            }
        }

        [Fact]
        public void UpdateTagValue_gives_192_with_the_value_and_24_with_the_last_value_and_box_loss_gives_8()
        {
            var cache = TagEntityCache.GetInstance();
            uint handle = 200;
            // The single point gets handler id 201.
            Func<TagEntity, uint> add = t => ++handle;
            var updates = new List<Tuple<TagEntity, object, ushort>>();
            Action<IList<Tuple<TagEntity, object, ushort>>> update = list => updates.AddRange(list);
            cache.AddTagEventCallBack += add;
            cache.UpdateTagListEventCallBack += update;
            try
            {
                cache.PrcessTagList(new List<TagEntity> { Point(9002, 900201) }, 9002);

                cache.UpdateTagValue(1, new List<BoxMonitorEntity> { new BoxMonitorEntity { DMonUid = 900201, Value = "42", Status = DMonStatus.Normal } }, 9002);
                // A Timeout reading sends the last good value with quality 24, not its own value
                // 7.
                cache.UpdateTagValue(1, new List<BoxMonitorEntity> { new BoxMonitorEntity { DMonUid = 900201, Value = "7", Status = DMonStatus.Timeout } }, 9002);
                // A box disconnect and a SignalR disconnect of the box each send value 0 with
                // quality 8.
                cache.UpdateTagValueBoxDisConnect(9002);
                cache.SignalRDisconnect(new long[] { 9002 });

                // These are the objects passed on, so the disconnect values are the int 0, not a
                // string.
                Assert.Equal(new object[] { "42", "42", 0, 0 }, updates.Select(u => u.Item2));
                Assert.Equal(new ushort[] { 192, 24, 8, 8 }, updates.Select(u => u.Item3));
                // The cache still answers the last good reading by handler id, even though the
                // runtime was sent 0.
                Assert.Equal("42", cache.GetTagValue(201));
            }
            finally
            {
                cache.AddTagEventCallBack -= add;
                cache.UpdateTagListEventCallBack -= update;
            }
        }
    }
}
