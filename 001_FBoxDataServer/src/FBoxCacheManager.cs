using System;
using System.Collections.Generic;
using System.Linq;

namespace FBoxDataServer
{
    /// <summary>
    /// Singleton cache of four linked lists: box groups, boxes, point groups and point definitions.
    /// A box points to its group by BoxGroupId. A point group points to its box by BoxRegId and
    /// BoxId. A point definition points to its point group by DMonGroupUid. Every method that
    /// changes a list does so while holding locker.
    /// </summary>
    public class FBoxCacheManager
    {
        /// <summary>
        /// Built once when the type is initialised; the constructor is private, so GetInstance is
        /// the only way in.
        /// </summary>
        private static readonly FBoxCacheManager instance = new FBoxCacheManager();

        /// <summary>
        /// Boxes, keyed by the pair BoxRegId and BoxId, so the same BoxId can appear once per
        /// registration.
        /// </summary>
        public List<FBoxCacheEntity.FBoxEntity> FBoxEntitiyList;
        public List<FBoxCacheEntity.FBoxGroupEntity> FBoxGroupEntityList;
        /// <summary>
        /// Point definitions, each tied to a point group through DMonGroupUid.
        /// </summary>
        public List<FBoxCacheEntity.FBoxDMonDef> FBoxDMonDefList;
        /// <summary>
        /// Point groups, each tied to a box through BoxRegId and BoxId.
        /// </summary>
        public List<FBoxCacheEntity.FBoxDMonGroup> FBoxDMonGroupList;

        /// <summary>
        /// Shared by every locking method, so the lists are changed by one caller at a time.
        /// </summary>
        private readonly object locker;

        private FBoxCacheManager()
        {
            this.FBoxEntitiyList = new List<FBoxCacheEntity.FBoxEntity>();
            this.FBoxGroupEntityList = new List<FBoxCacheEntity.FBoxGroupEntity>();
            this.FBoxDMonDefList = new List<FBoxCacheEntity.FBoxDMonDef>();
            this.FBoxDMonGroupList = new List<FBoxCacheEntity.FBoxDMonGroup>();

            this.locker = new object();
        }

        public static FBoxCacheManager GetInstance()
        {
            return instance;
        }

        /// <summary>
        /// Keyed by GroupId. An existing group only gets its name replaced; a new one is stored as
        /// a fresh copy, so the caller's object is never kept.
        /// </summary>
        public void AddOrUpdateFBoxGroupEntity(FBoxCacheEntity.FBoxGroupEntity entity)
        {
            lock (this.locker)
            {
                var group = FBoxGroupEntityList.FirstOrDefault(x => x.GroupId == entity.GroupId);
                if (group != null)
                {
                    group.GroupName = entity.GroupName;
                    return;
                }

                FBoxGroupEntityList.Add(new FBoxCacheEntity.FBoxGroupEntity
                    {
                        GroupName = entity.GroupName,
                        GroupId = entity.GroupId
                    });
            }
        }

        /// <summary>
        /// Cascades downward. Example: group 7 holds box (reg 1, box 10), which owns point group
        /// 100 with definitions 1000 and 1001. The method removes 1000 and 1001, then point group
        /// 100, then the box, then group 7.
        /// </summary>
        public void RemoveFBoxGroupEntity(long groupId)
        {
            lock (this.locker)
            {
                // ToList takes a snapshot, because removing items from FBoxEntitiyList while a
                // lazy Where is still enumerating it would throw InvalidOperationException. The
                // later ToList calls exist for the same reason.
                var fboxList = FBoxEntitiyList.Where(x => x.BoxGroupId == groupId).ToList();
                if (fboxList.Count() > 0)
                {
                    foreach (var boxEntity in fboxList)
                    {
                        // Point groups are matched by BoxRegId and BoxId, so another registration
                        // of the same box keeps its point groups.
                        var dmonGroupList = FBoxDMonGroupList.Where(x => x.BoxRegId == boxEntity.BoxRegId && x.BoxId == boxEntity.BoxId).ToList();
                        if (dmonGroupList.Count() > 0)
                        {
                            foreach (var dMonGroup in dmonGroupList)
                            {
                                var dmonDefList = FBoxDMonDefList.Where(x => x.DMonGroupUid == dMonGroup.DMonGroupUid).ToList();
                                if (dmonDefList.Count() > 0)
                                {
                                    dmonDefList.ForEach(x => FBoxDMonDefList.Remove(x));
                                }
                            }

                            dmonGroupList.ForEach(x => FBoxDMonGroupList.Remove(x));
                        }
                    }

                    fboxList.ForEach(x => FBoxEntitiyList.Remove(x));
                }

                // The group entry is removed even when no box referred to it; an unknown groupId
                // changes nothing.
                var group = FBoxGroupEntityList.Where(x => x.GroupId == groupId).ToList();

                if (group.Count() > 0)
                {
                    group.ForEach(x => FBoxGroupEntityList.Remove(x));
                }
            }
        }

        /// <summary>
        /// Matched on BoxRegId and BoxId, which are never overwritten. Updating in place changes
        /// the cached object itself, so references already handed out by the getters see the new
        /// values.
        /// </summary>
        public void AddOrUpdateFBoxEntity(FBoxCacheEntity.FBoxEntity entity)
        {
            lock (this.locker)
            {
                var fbox = FBoxEntitiyList.FirstOrDefault(x => x.BoxRegId == entity.BoxRegId && x.BoxId == entity.BoxId);

                if (fbox != null)
                {
                    fbox.BoxNo = entity.BoxNo;
                    fbox.ApiUrl = entity.ApiUrl;
                    fbox.SignalRUrl = entity.SignalRUrl;
                    fbox.BoxGroupId = entity.BoxGroupId;
                    fbox.State = entity.State;
                    fbox.Alias = entity.Alias;
                    return;
                }

                // A new instance is stored rather than the argument, so later changes to the
                // caller's object do not reach the cache.
                FBoxEntitiyList.Add(new FBoxCacheEntity.FBoxEntity
                {
                    BoxNo = entity.BoxNo,
                    ApiUrl = entity.ApiUrl,
                    SignalRUrl = entity.SignalRUrl,
                    BoxGroupId = entity.BoxGroupId,
                    BoxRegId = entity.BoxRegId,
                    BoxId = entity.BoxId,
                    State = entity.State,
                    Alias = entity.Alias
                });
            }
        }

        /// <summary>
        /// Matches on BoxId alone, so when several registrations share a BoxId, only the first in
        /// list order is updated; an unknown id is ignored.
        /// </summary>
        public void UpdateFBoxState(long boxId, BoxConnectionState state)
        {
            lock (this.locker)
            {
                var fbox = FBoxEntitiyList.FirstOrDefault(x => x.BoxId == boxId);
                if( fbox != null )
                    fbox.State = state;
            }
        }

        /// <summary>
        /// An unknown box reads as Disconnected. With several registrations of one BoxId, the first
        /// one's state is returned. The lock covers only the lookup, not the read of State.
        /// </summary>
        public BoxConnectionState GetConnectionState(long boxId)
        {
            FBoxCacheEntity.FBoxEntity box;
            lock (this.locker)
                box = FBoxEntitiyList.FirstOrDefault(x => x.BoxId == boxId);
            if (box == null)
                return BoxConnectionState.Disconnected;
            return box.State;
        }

        /// <summary>
        /// Returns the cache's own list rather than a copy, so anything done to it acts on the
        /// cache directly.
        /// </summary>
        public List<FBoxCacheEntity.FBoxEntity> GetFBoxList()
        {
            return FBoxEntitiyList;
        }

        /// <summary>
        /// Removes the box's point definitions first, then its point groups, then the box entries,
        /// so no definition is left without its group.
        /// </summary>
        public void RemoveBoxEntity(long regId, long boxId)
        {
            lock (this.locker)
            {
                var fboxList = FBoxEntitiyList.Where(x => x.BoxRegId == regId && x.BoxId == boxId).ToList();
                // Point groups and their definitions are matched on regId and boxId like the box,
                // so another registration of the same box keeps its point data.
                var dmonGroups = FBoxDMonGroupList.Where(x => x.BoxRegId == regId && x.BoxId == boxId).ToList();
                if (dmonGroups.Count > 0)
                {
                    foreach (var dMonGroup in dmonGroups)
                    {
                        var dmonDefList = FBoxDMonDefList.Where(y => y.DMonGroupUid == dMonGroup.DMonGroupUid).ToList();
                        if (dmonDefList.Count > 0)
                        {
                            dmonDefList.ForEach(x => FBoxDMonDefList.Remove(x));
                        }
                    }

                    dmonGroups.ForEach(x => FBoxDMonGroupList.Remove(x)); 
                }

                if (fboxList.Count() > 0)
                {
                    fboxList.ForEach(x => FBoxEntitiyList.Remove(x));
                }
            }
        }

        /// <summary>
        /// Walks definition, then point group, then box; null is returned as soon as any link is
        /// missing. The final step matches BoxId only, ignoring BoxRegId, and takes the first
        /// match.
        /// </summary>
        public FBoxCacheEntity.FBoxEntity GetFBoxEntityByDMonDefUid(long dMonDefUid)
        {
            lock (this.locker)
            {
                var dmon = FBoxDMonDefList.FirstOrDefault(x => x.DMonDefUid == dMonDefUid);
                if (dmon == null)
                    return null;

                var dmonGroup = FBoxDMonGroupList.FirstOrDefault(x => x.DMonGroupUid == dmon.DMonGroupUid);
                if (dmonGroup == null)
                    return null;

                var box = FBoxEntitiyList.FirstOrDefault(x => x.BoxId == dmonGroup.BoxId);
                return box;
            }
        }

        /// <summary>
        /// Same walk as GetFBoxEntityByDMonDefUid, starting one step later at the point group.
        /// </summary>
        public FBoxCacheEntity.FBoxEntity GetFBoxEntityByDMonGroupId(long dmonGroupId)
        {
            lock (this.locker)
            {
                var dmonGroup = FBoxDMonGroupList.FirstOrDefault(x => x.DMonGroupUid == dmonGroupId);
                if( dmonGroup == null )
                    return null;

                // GetFBoxEntityByBoxUid takes no lock itself; here it runs while this method
                // already holds locker.
                var box = GetFBoxEntityByBoxUid(dmonGroup.BoxId);
                return box;
            }
        }

        /// <summary>
        /// First box with this BoxId in list order, or null when there is none.
        /// </summary>
        public FBoxCacheEntity.FBoxEntity GetFBoxEntityByBoxUid(long boxId)
        {
            return FBoxEntitiyList.FirstOrDefault(x => x.BoxId == boxId);
        }

        /// <summary>
        /// Uses ordinal string equality, so URLs differing only in case or a trailing slash do not
        /// match. The result is a new list and is empty when nothing matches.
        /// </summary>
        public IList<FBoxCacheEntity.FBoxEntity> GetBoxEntityBySignalRUrl(string url)
        {
            lock (this.locker)
            {
                List<FBoxCacheEntity.FBoxEntity> fboxList = new List<FBoxCacheEntity.FBoxEntity>();
                foreach (FBoxCacheEntity.FBoxEntity entity in FBoxEntitiyList)
                {
                    if (entity.SignalRUrl == url)
                    {
                        fboxList.Add(entity);
                    }
                }
                return fboxList;
            }
        }

        /// <summary>
        /// Unlike GetFBoxEntityByBoxUid, returns every registration carrying this BoxId, in a new
        /// list.
        /// </summary>
        public List<FBoxCacheEntity.FBoxEntity> GetFBoxEntityListByBoxUid(long boxId)
        {
            lock (this.locker)
            {
                return FBoxEntitiyList.Where(x => x.BoxId == boxId).ToList();
            }

        }

        /// <summary>
        /// Keyed by DMonGroupUid. Overwriting BoxId and BoxRegId can move an existing point group
        /// to another box, taking its definitions along, since they refer only to the group id.
        /// </summary>
        public void AddOrUpdateDMonGroupEntity(FBoxCacheEntity.FBoxDMonGroup entity)
        {
            lock (this.locker)
            {
                var dmonGroup = FBoxDMonGroupList.FirstOrDefault(x => x.DMonGroupUid == entity.DMonGroupUid);

                if (dmonGroup != null)
                {

                    dmonGroup.BoxId = entity.BoxId;
                    dmonGroup.DMonGroupUid = entity.DMonGroupUid;
                    dmonGroup.BoxRegId = entity.BoxRegId;
                    dmonGroup.DMonGroupName = entity.DMonGroupName;
                    return;
                }

                FBoxDMonGroupList.Add(new FBoxCacheEntity.FBoxDMonGroup
                {
                    BoxId = entity.BoxId,
                    BoxRegId = entity.BoxRegId,
                    DMonGroupUid = entity.DMonGroupUid,
                    DMonGroupName = entity.DMonGroupName
                });
            }
        }

        /// <summary>
        /// Deletes the group's definitions before the group itself; an id that matches nothing
        /// leaves every list unchanged.
        /// </summary>
        public void RemoveFBoxDMonGroupEntity(long groupId)
        {
            lock (this.locker)
            {
                var dmonDefList = FBoxDMonDefList.Where(x => x.DMonGroupUid == groupId).ToList();
                if (dmonDefList.Count() > 0)
                {
                    dmonDefList.ForEach(x => FBoxDMonDefList.Remove(x));
                }

                var dmonGroupList = FBoxDMonGroupList.Where(x => x.DMonGroupUid == groupId).ToList();

                if (dmonGroupList.Count() > 0)
                {
                    dmonGroupList.ForEach(x => FBoxDMonGroupList.Remove(x));
                }
            }
        }

        /// <summary>
        /// Keyed by DMonDefUid. Changing DMonGroupUid moves the definition to another point group
        /// without checking that this group exists.
        /// </summary>
        public void AddOrUpdateDMonDefEntity(FBoxCacheEntity.FBoxDMonDef entity)
        {
            lock (this.locker)
            {
                var dmon = FBoxDMonDefList.FirstOrDefault(x => x.DMonDefUid == entity.DMonDefUid);
                if (dmon != null)
                {
                    dmon.DMonGroupUid = entity.DMonGroupUid;
                    dmon.DMonDefName = entity.DMonDefName;
                    return;
                }

                FBoxDMonDefList.Add(new FBoxCacheEntity.FBoxDMonDef
                {
                    DMonDefUid = entity.DMonDefUid,
                    DMonGroupUid = entity.DMonGroupUid,
                    DMonDefName = entity.DMonDefName
                });
            }
        }

        /// <summary>
        /// Removes every definition with this uid, in case duplicates exist; an unknown uid is a
        /// no-op.
        /// </summary>
        public void RemoveFBoxDMonDefEntity(long dMonUid)
        {
            lock (this.locker)
            {
                var dmons = FBoxDMonDefList.Where(x => x.DMonDefUid == dMonUid).ToList();

                if (dmons.Count() > 0)
                {
                    dmons.ForEach(x => FBoxDMonDefList.Remove(x));
                }
            }
        }
    }
}
