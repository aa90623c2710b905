/*
 * Holds a single in-memory cache of monitored points (TagEntity) for the whole process: an index
 * by MonitorUid, an index by box, and a table of latest values keyed by handler id. PrcessTagList
 * compares a box's incoming point list with the cached points and applies the adds, replacements
 * and removals. Each change raises the subscriber events, and the id returned by
 * AddTagEventCallBack is written back to the point. UpdateTagValue turns device readings into
 * (point, value, quality) batches, storing only normal readings in the value table. Subscribers
 * must attach before points are added, because an add with no AddTagEventCallBack leaves HandlerId
 * as it was.
 */
using NewLife.Log;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace FBoxDataServer
{
    public class TagEntityCache
    {
        /// <summary>
        /// 程序员开发过程中使用，用于发布正式版本时，请将此属性设为false
        /// </summary>
        private bool IsDebugModel = false; //测试调试模式

        /// <summary>
        /// Quality code attached to readings whose status is Normal; their value is also stored in
        /// TagEntityDicValue.
        /// </summary>
        private const ushort QualityRealTimeNormal = 192;
        /// <summary>
        /// Quality code attached to every reading with any status other than Normal; such a reading
        /// carries the last stored value.
        /// </summary>
        private const ushort QualityCommunicationFail = 24;
        /// <summary>
        /// Quality code attached to every point of a box reported as disconnected, always with the
        /// value 0.
        /// </summary>
        private const ushort QualityBoxDisconnect = 8;

        //Key:TagEntity.MonitorUid  不能重复  Value:TagEntity
        public Dictionary<long, TagEntity> TagEntitiyDic;

        // Key:BoxId Value: TagEntites  
        public Dictionary<long, IList<TagEntity>> BoxToTagDic;

        //模式运作 TagEntityValueCache 需要加锁
        public Dictionary<uint, TagEntityValueCache> TagEntityDicValue;

        /// <summary>
        /// 单例构造函数——为程序执行期间Cache数据唯一
        /// 数据Cachce当内存数据类，因此构造时不需要从数据库重复加载产生数据Cache
        /// 通过这种方式减少代码（数据从数据库加载到Cache中是有判断是否加载标记的，对后续的业务存入数据Cache会有影响）
        /// </summary>
        private static readonly TagEntityCache _tagEntityCache = new TagEntityCache();
        private LogManager _logManager;

        /// <summary>
        /// 构造函数
        /// </summary>
        private TagEntityCache()
        {
            // All three dictionaries start empty; nothing is loaded here, so points exist only
            // once AddTagEntity or PrcessTagList has run.
            BoxToTagDic = new Dictionary<long, IList<TagEntity>>();
            _logManager = new LogManager();

            TagEntitiyDic = new Dictionary<long, TagEntity>();
            //模式运作 TagEntityValueCache 需要加锁
            TagEntityDicValue = new Dictionary<uint, TagEntityValueCache>(); 

            _tagEntityHelper = new TagEntityHelper();

            // The configuration value, defaulting to false, replaces the field initializer's
            // value.
            IsDebugModel = NewLife.Configuration.Config.GetConfig<bool>("IsDebugModel", false);
        }

        /// <summary>
        /// Every caller shares this one instance, so its dictionaries, locks and event
        /// subscriptions are process-wide.
        /// </summary>
        public static TagEntityCache GetInstance()
        {
            return _tagEntityCache;
        }

        #region  event delegate 
        /// <summary>
        /// Raised for each point that is added, and for the new point in UpdateTag; the returned
        /// uint becomes the point's HandlerId and keys TagEntityDicValue. With several subscribers,
        /// only the last handler's return value is kept.
        /// </summary>
        public event Func<TagEntity, uint> AddTagEventCallBack;
        /// <summary>
        /// Receives removed points, and the old point of a replacement; group removals pass the
        /// whole group in one call.
        /// </summary>
        public event Action<List<TagEntity>> RemoveTagEntityEventCallBack;
        public event Action<uint, DataType, object, ushort> UpdateTagValueEventCallBack;

        /// <summary>
        /// Receives the batches built by UpdateTagValue and UpdateTagValueBoxDisConnect.
        /// </summary>
        public event Action<IList<Tuple<TagEntity, object, ushort>>> UpdateTagListEventCallBack;

        #endregion


        /// <summary>
        /// _tagDicLock guards TagEntitiyDic and BoxToTagDic; _tagValueLock guards
        /// TagEntityDicValue. Monitor locks are re-entrant on one thread, so PrcessTagList can call
        /// AddTagEntity, UpdateTag and RemoveTag while already holding _tagDicLock.
        /// </summary>
        readonly object _tagDicLock = new object();
        readonly object _tagValueLock = new object();
        public void AddOrUpdateTagEntity(uint key, object value, ushort quality, DataType dataType)
        {
            lock (_tagValueLock)
            {
                // Each call stores a fresh entry object; an existing key is overwritten and a new
                // key is added.
                TagEntityValueCache tagEntityValueCache = new TagEntityValueCache();
                tagEntityValueCache.DataType = dataType;
                tagEntityValueCache.Quality = quality;
                tagEntityValueCache.Value = value;

                if (TagEntityDicValue.ContainsKey(key))
                {
                    TagEntityDicValue[key] = tagEntityValueCache;
                }
                else
                {
                    TagEntityDicValue.Add(key, tagEntityValueCache);
                }
            }
        }

        /// <summary>
        /// 根据标签HandlerId来获取对应的值
        /// 如果找不到，则返回null
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public object GetTagValue(uint key)
        {
            object tagValue;
            lock (_tagValueLock)
            {
                // Null is returned both for an unknown handler id and for a stored null value.
                if (TagEntityDicValue.ContainsKey(key))
                {
                    tagValue = TagEntityDicValue[key].Value;
                }
                else
                {
                    tagValue = null;
                }
            }
            return tagValue;
        }

        public List<TagEntity> GetTagListByDMonDefGroupUid(long dmonGroupUid)
        {
            lock (_tagDicLock)
            {
                // Scans every cached point and returns a copy, so the caller can enumerate it
                // after the lock is released.
                return TagEntitiyDic.Values.Where(x => x.MonitorGroupUid == dmonGroupUid).ToList();
            }
        }

        public List<TagEntity> GetTagListByBoxGroupUid(long boxGroupUid)
        {
            lock (_tagDicLock)
            {
                return TagEntitiyDic.Values.Where(x => x.BoxGroupId == boxGroupUid).ToList();
            }
        }

        readonly TagEntityHelper _tagEntityHelper;
        /// <summary>
        /// tagEntityList is taken as the complete current set for boxId. The whole comparison runs
        /// under _tagDicLock, so readers never see a half-applied change. TagEntityHelper decides
        /// which points fall into each of the three lists.
        /// </summary>
        public void PrcessTagList(List<TagEntity> tagEntityList, long boxId)
        {
            lock (_tagDicLock)
            {
                List<TagEntity> oldTagList = TagEntitiyDic.Values.Where(x => x.BoxUid == boxId).ToList();
                // A box with no cached points, such as one seen for the first time, skips the
                // comparison and has every incoming point added.
                if (oldTagList.Count > 0)
                {
                    List<TagEntity> addList, updateList, removeList;
                    _tagEntityHelper.GetDifferentList(oldTagList, tagEntityList, out updateList, out addList, out removeList);
                    if (addList != null && addList.Count > 0)
                    {
                        addList.ForEach(AddTagEntity);
                    }
                    if (updateList != null && updateList.Count > 0)
                    {
                        updateList.ForEach(UpdateTag);
                    }
                    if (removeList.Count > 0)
                    {
                        removeList.ForEach(RemoveTag);
                    }
                }
                else
                {
                    tagEntityList.ForEach(AddTagEntity);
                }
            }
        }

        /// <summary>
        /// Precondition: MonitorUid must not be cached yet; otherwise Dictionary.Add throws
        /// ArgumentException before either index changes. The order is indexing, then
        /// NofityTagName, then requesting a handler id, then storing that id on the point.
        /// </summary>
        public void AddTagEntity(TagEntity tagEntity)
        {
            lock (_tagDicLock)
            {
                TagEntitiyDic.Add(tagEntity.MonitorUid, tagEntity);
                if (!BoxToTagDic.ContainsKey(tagEntity.BoxUid))
                {
                    // The first point of a box creates that box's list.
                    BoxToTagDic[tagEntity.BoxUid] = new List<TagEntity> { tagEntity };
                }
                else
                {
                    BoxToTagDic[tagEntity.BoxUid].Add(tagEntity);
                }
                if (AddTagEventCallBack == null)
                {
                    return;
                }
                tagEntity.NofityTagName();
                uint newHandlerId = AddTagEventCallBack(tagEntity);
                UpdateTagHandlerId(tagEntity, newHandlerId);
            }
        }

        /// <summary>
        /// Looks up the held point by MonitorUid; an unknown uid is ignored. The old point is
        /// reported as removed before the new one requests a handler id, so the subscriber drops
        /// the old registration first.
        /// </summary>
        public void UpdateTag(TagEntity tagEntity)
        {
            lock (_tagDicLock)
            {
                TagEntity entity = TagEntitiyDic.Values.Where(x => x.MonitorUid == tagEntity.MonitorUid).FirstOrDefault();
                if (entity == null)
                {
                    return;
                }
                if (RemoveTagEntityEventCallBack != null)
                {
                    RemoveTagEntityEventCallBack(new List<TagEntity>() { entity });
                }
                if (AddTagEventCallBack != null)
                {
                    uint newHandlerId = AddTagEventCallBack(tagEntity);
                    UpdateTagHandlerId(tagEntity, newHandlerId);
                }
                // The new point takes the held one's place, so readings go to its handler id.
                TagEntitiyDic[tagEntity.MonitorUid] = tagEntity;
                // The list is looked up under the old point's BoxUid. The new point takes the old
                // one's slot, found with IndexOf, so the order of the box's list is kept.
                var boxTags = BoxToTagDic[entity.BoxUid];
                boxTags[boxTags.IndexOf(entity)] = tagEntity;
            }
        }

        public void RemoveTag(TagEntity tagEntity)
        {
            lock (_tagDicLock)
            {
                // The point leaves TagEntitiyDic and BoxToTagDic, and subscribers are notified.
                TagEntity entity = TagEntitiyDic.Values.Where(x => x.MonitorUid == tagEntity.MonitorUid).FirstOrDefault();
                if (entity == null)
                {
                    return;
                }
                TagEntitiyDic.Remove(entity.MonitorUid);
                BoxToTagDic[entity.BoxUid].Remove(entity);
                if (RemoveTagEntityEventCallBack != null)
                {
                    RemoveTagEntityEventCallBack(new List<TagEntity>() { entity });
                }
            }
        }

        /// <summary>
        /// Builds a (point, boxed int 0, 8) triple for each cached point of the box, whatever its
        /// DataType. The event is raised only when at least one point matched.
        /// </summary>
        public void UpdateTagValueBoxDisConnect(long boxId)
        {

            lock (_tagDicLock)
            {
                List<Tuple<TagEntity, object, ushort>> list = new List<Tuple<TagEntity, object, ushort>>();
                foreach (var entity in TagEntitiyDic)
                {
                    if (entity.Value == null)
                        continue;
                    if (entity.Value.BoxUid != boxId)
                        continue;
                    object val = 0;
                    list.Add(new Tuple<TagEntity, object, ushort>(entity.Value, val, QualityBoxDisconnect));
                }
                if (list.Any())
                {
                    if (UpdateTagListEventCallBack != null)
                        UpdateTagListEventCallBack(list);
                }
            }
        }

        public void SignalRDisconnect(IList<long> boxIds)
        {
            // Each box gets its own event batch, and the lock is taken per box rather than across
            // the whole list.
            foreach(var id in boxIds)
            {
                UpdateTagValueBoxDisConnect(id);
            }
        }

        /// <summary>
        /// Each reading is matched by DMonUid under _tagDicLock, which is released before the value
        /// work; readings for uncached points are dropped. Example: a Normal reading of 25 stores
        /// 25 under the point's HandlerId and publishes (point, 25, 192). A later Timeout publishes
        /// (point, 25, 24) and leaves the stored value unchanged. Without an earlier Normal
        /// reading, the value is null.
        /// </summary>
        public void UpdateTagValue(int boxSessionId, List<BoxMonitorEntity> dList,long boxId)
        {
            List<Tuple<TagEntity, object, ushort>> list = new List<Tuple<TagEntity, object, ushort>>();
            foreach (var s in dList)
            {
                TagEntity tagEntity = null;
                lock (_tagDicLock)
                {
                    if (TagEntitiyDic.ContainsKey(s.DMonUid))
                    {
                        tagEntity = TagEntitiyDic[s.DMonUid];
                    }
                }
                if (tagEntity != null)
                {
                    object value = null;
                    ushort quality = 0;
                    // Only Normal writes to the value table; every other status, including ones
                    // not listed, reuses the last stored value.
                    switch (s.Status)
                    {
                        case DMonStatus.Normal:
                            quality = QualityRealTimeNormal;
                            value = s.Value;
                            AddOrUpdateTagEntity(tagEntity.HandlerId, value, quality, tagEntity.DataType);
                            break;
                        case DMonStatus.NoValue:
                            value = GetTagValue(tagEntity.HandlerId);
                            quality = QualityCommunicationFail;
                            break;
                        case DMonStatus.Timeout:
                            value = GetTagValue(tagEntity.HandlerId);
                            quality = QualityCommunicationFail;
                            break;
                        case DMonStatus.SocketError:
                            value = GetTagValue(tagEntity.HandlerId);
                            quality = QualityCommunicationFail;
                            break;
                        case DMonStatus.FdsError:
                            value = GetTagValue(tagEntity.HandlerId);
                            quality = QualityCommunicationFail;
                            break;
                        case DMonStatus.Unfinished:
                            value = GetTagValue(tagEntity.HandlerId);
                            quality = QualityCommunicationFail;
                            break;
                        default:
                            value = GetTagValue(tagEntity.HandlerId);
                            quality = QualityCommunicationFail;
                            break;
                    }
                    list.Add(new Tuple<TagEntity, object, ushort>(tagEntity, value, quality));
                }
            }
            // Raised even when no reading matched a cached point, in which case the list is empty.
            if (UpdateTagListEventCallBack != null)
                UpdateTagListEventCallBack(list);
        }

        //双向查找根据变量TagEntity.MonitorUid查找变量实体TagEntity,判断如果没找到返回null
        public TagEntity GetEntityByMonitorUid(long monitorUid)
        {
            lock (_tagDicLock)
            {
                if (TagEntitiyDic.ContainsKey(monitorUid))
                {
                    return TagEntitiyDic[monitorUid];
                }
                else
                {
                    return null;
                }
            }
        }

        //按照HandlerId查找TagEntity,没找到返回null
        public TagEntity GetEntityByHanderId(uint handerId)
        {
            lock (_tagDicLock)
            {
                // Handler ids are not indexed, so this scans every point and returns the first
                // match in enumeration order.
                return TagEntitiyDic.Where(x => x.Value.HandlerId == handerId).Select(v => v.Value).FirstOrDefault();
            }
        }

        /// <summary>
        /// Removes every point of the monitor group from both indexes, then reports them in one
        /// callback. A box's entry in BoxToTagDic remains even when its list becomes empty.
        /// </summary>
        public void RemoveTagEntityByDMonGroupUid(long dMonGroupId)
        {
            lock (_tagDicLock)
            {
                if (TagEntitiyDic != null)
                {
                    // The check is on the whole dictionary, not on the matches, so a non-empty
                    // cache with no points in the group still raises the callback with an empty
                    // list.
                    if (TagEntitiyDic.Count() > 0)
                    {
                        List<TagEntity> tagEntityList = TagEntitiyDic.Values.Where(x => x.MonitorGroupUid == dMonGroupId).ToList();
                        foreach (TagEntity entity in tagEntityList)
                        {
                            TagEntitiyDic.Remove(entity.MonitorUid);
                            BoxToTagDic[entity.BoxUid].Remove(entity);
                        }
                        if (RemoveTagEntityEventCallBack == null)
                            return;
                        RemoveTagEntityEventCallBack(tagEntityList);
                    }
                }
            }
        }

        /// <summary>
        /// Same removal as RemoveTagEntityByDMonGroupUid, but matching on BoxGroupId; the callback
        /// fires even when nothing matched, as long as the cache is non-empty.
        /// </summary>
        public void RemoveTagEntityByBoxGroupUid(long boxGroupUid)
        {
            lock (_tagDicLock)
            {
                if (TagEntitiyDic != null)
                {
                    if (TagEntitiyDic.Count() > 0)
                    {
                        List<TagEntity> tagEntityList = TagEntitiyDic.Where(x => x.Value.BoxGroupId == boxGroupUid).Select(x => x.Value).ToList();
                        foreach (TagEntity entity in tagEntityList)
                        {
                            TagEntitiyDic.Remove(entity.MonitorUid);
                            BoxToTagDic[entity.BoxUid].Remove(entity);
                        }
                        if (RemoveTagEntityEventCallBack != null)
                        {
                            RemoveTagEntityEventCallBack(tagEntityList);
                        }
                    }
                }
            }
        }

        #region 辅助私有函数
        /// <summary>
        /// 添加当前正常变量标签的handlerId
        /// </summary>
        /// <param name="tagEntity"></param>
        private void UpdateTagHandlerId(TagEntity tagEntity, uint newHandlerId)
        {
            // Sets the id on the instance passed in; in UpdateTag this is the incoming point,
            // before it replaces the cached one.
            tagEntity.HandlerId = newHandlerId;
        }
        #endregion
    }
}
