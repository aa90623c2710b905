/*
 * Keeps one process-wide in-memory copy of four linked lists: box groups, boxes, monitoring groups
 * and monitoring definitions. Boxes point to a group through BoxGroupId, monitoring groups point
 * to a box through the (BoxRegId, BoxUid) pair, and definitions point to a monitoring group
 * through DMonGroupUid. The add-or-update methods copy incoming fields into a cached object on
 * first sight, or overwrite the fields of the existing match. Removals cascade downward, from
 * group to boxes to monitoring groups to definitions, while the lookups walk upward from a
 * definition or monitoring group to a box. Every method except GetInstance and GetFBoxList runs
 * under the single _SyncObj lock.
 */
using System.Collections.Generic;
using System.Linq;
using FBoxDataServer.FBoxCacheEntity;

namespace FBoxDataServer
{
    /// <summary>
    /// Only one instance exists because the constructor is private and the static field builds it
    /// once. All callers therefore share the same lists and the same lock.
    /// </summary>
    public class FBoxMemoryCache
    {
        /// <summary>
        /// 单例
        /// </summary>
        private static readonly FBoxMemoryCache _Instance = new FBoxMemoryCache();

        /// <summary>
        /// 同步锁
        /// </summary>
        private object _SyncObj = new object();

        /// <summary>
        /// box组列表
        /// </summary>
        public List<FBoxGroupEntity> FBoxGroupEntityList;

        /// <summary>
        /// box实体类
        /// </summary>
        public List<FBoxEntity> FBoxEntitiyList;

        /// <summary>
        /// DMonGroup实体类
        /// </summary>
        public List<FBoxDMonGroup> FBoxDMonGroupList;

        /// <summary>
        /// DMonDef实体类
        /// </summary>
        public List<FBoxDMonDef> FBoxDMonDefList;

        /// <summary>
        /// 构造函数
        /// </summary>
        FBoxMemoryCache()
        {
            //初始化基础数据
            FBoxGroupEntityList = new List<FBoxGroupEntity>();
            FBoxEntitiyList = new List<FBoxEntity>();
            FBoxDMonGroupList = new List<FBoxDMonGroup>();
            FBoxDMonDefList = new List<FBoxDMonDef>();
        }

        /// <summary>
        /// 获取缓存实例
        /// </summary>
        /// <returns></returns>
        public static FBoxMemoryCache GetInstance()
        {
            // Returns the same object on every call. It was created when the type was first
            // initialised, so no lazy creation or locking is needed here.
            return _Instance;
        }

        /// <summary>
        /// 添加-更新GroupEntity
        /// </summary>
        /// <param name="entity"></param>
        public void AddOrUpdateFBoxGroupEntity(FBoxGroupEntity entity)
        {
            // Every mutation and most reads take this one lock, so the four lists change together
            // as a unit and a cascade is never seen half done.
            lock (_SyncObj)
            {
                // GroupId is the only key, so at most one entry per id is added here. An update
                // changes only the name.
                var item = FBoxGroupEntityList.FirstOrDefault(x => x.GroupId == entity.GroupId);
                if (item == null)
                {
                    // A fresh object is stored instead of the caller's, so later edits to the
                    // argument do not reach the cache.
                    FBoxGroupEntityList.Add(new FBoxGroupEntity()
                    {
                        GroupId = entity.GroupId,
                        GroupName = entity.GroupName,
                    });
                }
                else
                {
                    item.GroupName = entity.GroupName;
                }
            }
        }

        /// <summary>
        /// 根据箱子组主键删除盒子信息
        /// </summary>
        /// <param name="groupId"></param>
        /// <returns></returns>
        public void RemoveFBoxGroupEntity(long groupId)
        {
            lock (_SyncObj)
            {
                // ToList takes a snapshot of the matches. Removing from FBoxEntitiyList while a
                // lazy Where query is still enumerating it would throw.
                var boxEntityList = FBoxEntitiyList.Where(x => x.BoxGroupId == groupId).ToList();
                if (boxEntityList.Count > 0)
                {
                    foreach (var x in boxEntityList)
                    {
                        // Monitoring groups belong to a box through BoxRegId and BoxUid, so another
                        // registration of the same box keeps its groups.
                        var dmonGroupList = FBoxDMonGroupList.Where(f => f.BoxRegId == x.BoxRegId && f.BoxUid == x.BoxUid).ToList();
                        if (dmonGroupList.Count > 0)
                        {
                            foreach (var y in dmonGroupList)
                            {
                                // Definitions are found through the monitoring group's
                                // DMonGroupUid. They are removed before the group so that no
                                // definition is left pointing at a missing group.
                                var dmonList = FBoxDMonDefList.Where(d => d.DMonGroupUid == y.DMonGroupUid).ToList();
                                if (dmonList.Count > 0)
                                {
                                    dmonList.ForEach(f =>
                                    {
                                        FBoxDMonDefList.Remove(f);
                                    });
                                }
                            }
                            dmonGroupList.ForEach(f =>
                            {
                                FBoxDMonGroupList.Remove(f);
                            });
                        }
                    }
                    // The boxes are removed only after their dependents are gone. The dependents
                    // were found through the BoxRegId and BoxUid of these entries.
                    boxEntityList.ForEach(f =>
                    {
                        FBoxEntitiyList.Remove(f);
                    });
                }

                //删除自身
                var item = FBoxGroupEntityList.Where(x => x.GroupId == groupId).ToList();
                // The group entry is removed even when it had no boxes. Removing a groupId that is
                // not present changes nothing.
                if (item.Count > 0)
                {
                    item.ForEach(x =>
                    {
                        FBoxGroupEntityList.Remove(x);
                    });
                }
            }

        }


        /// <summary>
        /// 添加-更新FBoxEntity
        /// </summary>
        /// <param name="entity"></param>
        public void AddOrUpdateFBoxEntity(FBoxEntity entity)
        {
            lock (_SyncObj)
            {
                // The key is the pair (BoxRegId, BoxUid). For example, BoxUid "A" registered under
                // BoxRegId 1 and under BoxRegId 2 gives two separate entries, and an update
                // touches only the one whose pair matches.
                var item = FBoxEntitiyList.FirstOrDefault(x => x.BoxRegId == entity.BoxRegId && x.BoxUid == entity.BoxUid);
                if (item == null)
                {
                    FBoxEntitiyList.Add(new FBoxEntity()
                    {
                        BoxRegId = entity.BoxRegId,
                        BoxUid = entity.BoxUid,
                        SignalRUrl = entity.SignalRUrl,
                        BoxGroupId = entity.BoxGroupId,
                        State = entity.State,
                        BoxNo = entity.BoxNo,
                        ApiUrl = entity.ApiUrl,
                        Desc = entity.Desc,
                        CurrentSessionId = entity.CurrentSessionId,
                    });
                }
                else
                {
                    // The update overwrites every field except the two key fields. Setting a new
                    // BoxGroupId moves the box to another group, and a later RemoveFBoxGroupEntity
                    // on the old group will then leave it in place.
                    item.BoxNo = entity.BoxNo;
                    item.Desc = entity.Desc;
                    item.SignalRUrl = entity.SignalRUrl;
                    item.BoxGroupId = entity.BoxGroupId;
                    item.State = entity.State;
                    item.ApiUrl = entity.ApiUrl;
                    item.CurrentSessionId = entity.CurrentSessionId;
                }
            }
        }

        /// <summary>
        /// 更新boxentity状态
        /// </summary>
        /// <param name="boxUid"></param>
        /// <param name="state"></param>
        public void UpdateFBoxState(string boxUid,BoxConnectionState state)
        {
            lock (_SyncObj)
            {
                // Matches on BoxUid alone. Every entry that shares the uid, under any BoxRegId,
                // gets the new state.
                var entities = FBoxEntitiyList.Where(x => x.BoxUid == boxUid).ToList();
                if (entities != null && entities.Count > 0)
                {
                    entities.ForEach(x => x.State = state);
                }
            }
        }

        /// <summary>
        /// 获取boxEntity
        /// </summary>
        /// <returns></returns>
        public List<FBoxEntity> GetFBoxList()
        {
            // Hands back the cached list itself, without taking the lock and without copying it.
            return FBoxEntitiyList;
        }

        /// <summary>
        /// 详情删除boxentity，DMonEntiy，SDMonEntity
        /// </summary>
        /// <param name="regId"></param>
        /// <param name="boxUid"></param>
        public void RemoveBoxEntity(long regId, string boxUid)
        {
            lock (_SyncObj)
            {
                // The snapshot of matching boxes is taken before any removal. Its removal comes
                // last, after the monitoring groups and definitions that hang off the same pair.
                var boxEntityList = FBoxEntitiyList.Where(x => x.BoxRegId == regId && x.BoxUid == boxUid).ToList();
                // Dependents are matched on regId and BoxUid like the box entry, so another entry
                // that shares the BoxUid keeps its monitoring groups and definitions.
                var dmonGroupList = FBoxDMonGroupList.Where(x => x.BoxRegId == regId && x.BoxUid == boxUid).ToList();
                if (dmonGroupList.Count > 0)
                {
                    foreach (var x in dmonGroupList)
                    {
                        // Each definition whose DMonGroupUid matches one of the box's monitoring
                        // groups is removed. Definitions of other groups are left alone.
                        var dmonList = FBoxDMonDefList.Where(d => d.DMonGroupUid == x.DMonGroupUid).ToList();
                        if (dmonList.Count > 0)
                        {
                            dmonList.ForEach(f =>
                            {
                                FBoxDMonDefList.Remove(f);
                            });
                        }
                    }
                    dmonGroupList.ForEach(f =>
                    {
                        FBoxDMonGroupList.Remove(f);
                    });
                }
                if (boxEntityList.Count > 0)
                {
                    boxEntityList.ForEach(x =>
                    {
                        FBoxEntitiyList.Remove(x);
                    });
                }
            }
        }

        /// <summary>
        ///通过DMonDef查询对应box实体
        /// </summary>
        public FBoxEntity GetFBoxEntityByDMonDefUid(long dMonDefUid)
        {
            // Walks upward from a definition to its monitoring group and then to a box. Returns
            // null as soon as any link is missing.
            lock (_SyncObj)
            {
                var dmon = FBoxDMonDefList.FirstOrDefault(x => x.DMonDefUid == dMonDefUid);
                if (dmon != null)
                {
                    var dMonGroup = FBoxDMonGroupList.FirstOrDefault(x => x.DMonGroupUid == dmon.DMonGroupUid);
                    if (dMonGroup != null)
                    {
                        // This step matches only on BoxUid and ignores the group's BoxRegId. When
                        // several entries share the uid, the first one in list order is returned.
                        var boxEntity = FBoxEntitiyList.FirstOrDefault(x => x.BoxUid == dMonGroup.BoxUid);
                        if (boxEntity != null)
                        {
                            return boxEntity;
                        }
                    }
                }
            }

            return null;

        }

        /// <summary>
        /// Same upward walk, but it starts from a monitoring group id.
        /// </summary>
        public FBoxEntity GetFBoxEntityByDMonGroupId(long dmonGroupId)
        {
            lock (_SyncObj)
            {
                var dMonGroup = FBoxDMonGroupList.FirstOrDefault(x => x.DMonGroupUid == dmonGroupId);
                if (dMonGroup != null)
                {
                    // GetFBoxEntityByBoxUid takes _SyncObj again on the same thread. C# lock is
                    // re-entrant, so this nested lock does not deadlock.
                    return GetFBoxEntityByBoxUid(dMonGroup.BoxUid);
                }
            }

            return null;
        }

        /// <summary>
        /// 更新会话cid
        /// </summary>
        /// <param name="boxUid"></param>
        /// <param name="currentSessionId"></param>
        public void UpdateBoxCurrentSessionEntity(string boxUid, int currentSessionId)
        {
            lock (_SyncObj)
            {
                // Sets CurrentSessionId on every entry with this BoxUid, across all BoxRegIds.
                // This has the same effect as UpdateCurrentSessionIdByBoxUid.
                var boxEntities = FBoxEntitiyList.Where(x => x.BoxUid == boxUid).ToList();
                if (boxEntities != null && boxEntities.Count > 0)
                {
                    foreach (var x in boxEntities)
                    {
                        x.CurrentSessionId = currentSessionId;
                    }
                }
            }
        }

        /// <summary>
        /// 通过box sguid获取box实体
        /// </summary>
        /// <param name="boxUid"></param>
        /// <returns></returns>
        public FBoxEntity GetFBoxEntityByBoxUid(string boxUid)
        {
            lock (_SyncObj)
            {
                // Returns the first match in insertion order, or null when none matches.
                return FBoxEntitiyList.FirstOrDefault(x => x.BoxUid == boxUid);
            }

        }

        /// <summary>
        /// 根据Signal Url获取Box实体列表
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public IList<FBoxEntity> GetBoxEntityBySignalRUrl(string url)
        {
            // Builds a new list under the lock, so the caller can enumerate it freely. The
            // FBoxEntity objects in it are still the cached instances.
            lock (_SyncObj)
            {
                var result = new List<FBoxEntity>();
                foreach (var item in FBoxEntitiyList)
                {
                    // Uses exact, case-sensitive string equality. A null url matches the entries
                    // whose SignalRUrl is null.
                    if (item.SignalRUrl == url)
                    {
                        result.Add(item);
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// 更新当前cId
        /// </summary>
        /// <param name="boxUid"></param>
        /// <param name="currentSessionId"></param>
        public void UpdateCurrentSessionIdByBoxUid(string boxUid, int currentSessionId)
        {
            lock (_SyncObj)
            {
                // The ToList snapshot lets ForEach run over a List. It sets the session id on
                // every entry with the given BoxUid.
                FBoxEntitiyList.Where(x => x.BoxUid == boxUid).ToList()
                    .ForEach(x => { x.CurrentSessionId = currentSessionId; });
            }
        }

        /// <summary>
        /// 通过boxUid查询列表
        /// </summary>
        /// <param name="boxUid"></param>
        /// <returns></returns>
        public List<FBoxEntity> GetFBoxEntityListByBoxUid(string boxUid)
        {
            lock (_SyncObj)
            {
                // Returns a new list each time, but it holds the same shared entity objects that
                // later updates will modify.
                return FBoxEntitiyList.Where(x => x.BoxUid == boxUid).ToList();
            }


        }

        /// <summary>
        /// 增加或更新FBoxDMonGroup
        /// </summary>
        /// <param name="entity"></param>
        public void AddOrUpdateDMonGroupEntity(FBoxDMonGroup entity)
        {
            lock (_SyncObj)
            {
                // DMonGroupUid is the only key. A second add with the same uid updates the
                // existing entry instead of adding a duplicate.
                var item = FBoxDMonGroupList.FirstOrDefault(x => x.DMonGroupUid == entity.DMonGroupUid);
                if (item == null)
                {
                    FBoxDMonGroupList.Add(new FBoxDMonGroup()
                    {
                        DMonGroupUid = entity.DMonGroupUid,
                        BoxRegId = entity.BoxRegId,
                        DMonGroupName = entity.DMonGroupName,
                        BoxUid = entity.BoxUid,
                    });
                }
                else
                {
                    item.DMonGroupName = entity.DMonGroupName;
                    // Changing BoxRegId or BoxUid moves the monitoring group to another box. Its
                    // definitions move with it, because they link only through DMonGroupUid.
                    item.BoxRegId = entity.BoxRegId;
                    item.BoxUid = entity.BoxUid;
                }
            }
        }

        /// <summary>
        /// 详情删除DMonGroup和DMonDef
        /// </summary>
        /// <param name="groupId"></param>
        public void RemoveFBoxDMonGroupEntity(long groupId)
        {
            lock (_SyncObj)
            {
                //删除所有dmonDef
                var dmonDefList = FBoxDMonDefList.Where(x => x.DMonGroupUid == groupId).ToList();
                //删除dmonGroup
                var dmonGroup = FBoxDMonGroupList.Where(x => x.DMonGroupUid == groupId).ToList();
                // Definitions carrying this group id are removed even if no monitoring group with
                // that id is cached. This clears entries whose group never arrived.
                if (dmonDefList.Count > 0)
                {
                    dmonDefList.ForEach(x =>
                    {
                        FBoxDMonDefList.Remove(x);
                    });
                }
                // Removes every cached group with the id. The add path keeps at most one per id.
                if (dmonGroup.Count > 0)
                {
                    dmonGroup.ForEach(x =>
                    {
                        FBoxDMonGroupList.Remove(x);
                    });
                }
            }

        }



        /// <summary>
        /// 增加或更新DMonDef
        /// </summary>
        /// <param name="entity"></param>
        public void AddOrUpdateDMonDefEntity(FBoxDMonDef entity)
        {
            lock (_SyncObj)
            {
                // DMonDefUid is the only key. An update can reassign the definition to another
                // monitoring group by changing DMonGroupUid.
                var item = FBoxDMonDefList.FirstOrDefault(x => x.DMonDefUid == entity.DMonDefUid);
                if (item == null)
                {
                    FBoxDMonDefList.Add(new FBoxDMonDef()
                    {
                        DMonGroupUid = entity.DMonGroupUid,
                        DMonDefUid = entity.DMonDefUid,
                        DMonDefName = entity.DMonDefName,
                    });
                }
                else
                {
                    item.DMonGroupUid = entity.DMonGroupUid;
                    item.DMonDefName = entity.DMonDefName;
                }
            }
        }

        /// <summary>
        /// 详情删除DMonDef实体类
        /// </summary>
        /// <param name="dMonUid"></param>
        public void RemoveFBoxDMonDefEntity(long dMonUid)
        {
            lock (_SyncObj)
            {
                // Removes every definition with this uid. If there is none, nothing changes.
                var item = FBoxDMonDefList.Where(x => x.DMonDefUid == dMonUid).ToList();
                if (item.Count > 0)
                {
                    item.ForEach(x =>
                    {
                        FBoxDMonDefList.Remove(x);
                    });
                }
            }
        }
    }
}
