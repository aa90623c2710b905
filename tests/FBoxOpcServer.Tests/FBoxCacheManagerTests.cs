/*
 * Checks FBoxCacheManager's process-wide cache of box groups, boxes, point groups and points. Fill
 * builds one linked chain of ids. The tests then replace entries, look up a box from a point or a
 * point group, and remove a group or a box along with the entries that hang from it.
 */
using FBoxDataServer;
using FBoxDataServer.FBoxCacheEntity;
using Xunit;

namespace FBoxOpcServer.Tests
{
    // FBoxCacheManager is one instance for the process: each test uses its own ids.
    [Collection("Program")]
    public class FBoxCacheManagerTests
    {
        /// <summary>
        /// Links group to box to point group to point. The box's BoxRegId is boxId + 1, so
        /// Fill(7101, 7102, 7103, 7104) gives registration 7103, the same number as its point
        /// group.
        /// </summary>
        private static FBoxCacheManager Fill(long groupId, long boxId, long pointGroupId, long pointId)
        {
            var cache = FBoxCacheManager.GetInstance();
            cache.AddOrUpdateFBoxGroupEntity(new FBoxGroupEntity { GroupId = groupId, GroupName = "g" });
            cache.AddOrUpdateFBoxEntity(new FBoxEntity { BoxGroupId = groupId, BoxRegId = boxId + 1, BoxId = boxId, SignalRUrl = "http://s" + boxId, State = BoxConnectionState.Connected });
            cache.AddOrUpdateDMonGroupEntity(new FBoxDMonGroup { BoxId = boxId, BoxRegId = boxId + 1, DMonGroupUid = pointGroupId, DMonGroupName = "pg" });
            cache.AddOrUpdateDMonDefEntity(new FBoxDMonDef { DMonGroupUid = pointGroupId, DMonDefUid = pointId, DMonDefName = "p" });
            return cache;
        }

        [Fact]
        public void Add_or_update_replaces_an_entry_and_look_ups_walk_from_point_to_box()
        {
            var cache = Fill(7101, 7102, 7103, 7104);
            // This uses the same BoxId and BoxRegId that Fill used, so it replaces the entry
            // instead of adding one. The single match at the SignalR URL below shows that no
            // second box was added.
            cache.AddOrUpdateFBoxEntity(new FBoxEntity { BoxGroupId = 7101, BoxRegId = 7103, BoxId = 7102, SignalRUrl = "http://s7102", Alias = "renamed", State = BoxConnectionState.TimedOut });
            cache.UpdateFBoxState(7102, BoxConnectionState.Disconnected);

            // Point 7104 resolves through point group 7103 to the replaced box, which is why it
            // has the new alias.
            Assert.Equal("renamed", cache.GetFBoxEntityByDMonDefUid(7104).Alias);
            Assert.Same(cache.GetFBoxEntityByBoxUid(7102), cache.GetFBoxEntityByDMonGroupId(7103));
            Assert.Single(cache.GetBoxEntityBySignalRUrl("http://s7102"));
            Assert.Equal(BoxConnectionState.Disconnected, cache.GetConnectionState(7102));
            // An id with no box, here -1, reads as Disconnected.
            Assert.Equal(BoxConnectionState.Disconnected, cache.GetConnectionState(-1));
        }

        [Fact]
        public void Removing_a_group_or_a_box_removes_its_point_groups_and_points()
        {
            var cache = Fill(7201, 7202, 7203, 7204);
            // A second chain that must keep its entries when the first group is removed.
            Fill(7301, 7302, 7303, 7304);

            cache.RemoveFBoxGroupEntity(7201);
            Assert.Null(cache.GetFBoxEntityByBoxUid(7202));
            Assert.DoesNotContain(cache.FBoxDMonGroupList, g => g.DMonGroupUid == 7203);
            Assert.DoesNotContain(cache.FBoxDMonDefList, d => d.DMonDefUid == 7204);
            Assert.DoesNotContain(cache.FBoxGroupEntityList, g => g.GroupId == 7201);

            // Box 7302 has a second registration, which keeps its point group.
            cache.AddOrUpdateFBoxEntity(new FBoxEntity { BoxGroupId = 7301, BoxRegId = 7399, BoxId = 7302 });
            cache.AddOrUpdateDMonGroupEntity(new FBoxDMonGroup { BoxId = 7302, BoxRegId = 7399, DMonGroupUid = 7305 });
            // Fill's numbering makes 7303 both the first registration's BoxRegId and its point
            // group's id. After the removal, box 7302 resolves to its remaining registration 7399,
            // and that registration's point group 7305 stays.
            cache.RemoveBoxEntity(7303, 7302);
            Assert.Equal(7399, cache.GetFBoxEntityByBoxUid(7302).BoxRegId);
            Assert.Null(cache.GetFBoxEntityByDMonGroupId(7303));
            Assert.NotNull(cache.GetFBoxEntityByDMonGroupId(7305));
            Assert.DoesNotContain(cache.FBoxDMonDefList, d => d.DMonDefUid == 7304);
            Assert.Contains(cache.FBoxGroupEntityList, g => g.GroupId == 7301);
        }
    }
}
