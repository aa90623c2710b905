using System.Collections.Generic;

namespace FBoxDataServer
{
    /// <summary>
    /// Compares two tag snapshots by MonitorUid only; each method scans one list per item of the
    /// other, so the cost grows with the product of both counts.
    /// </summary>
    public class TagEntityHelper
    {
        /// <summary>
        /// 获取标签列表的不同信息
        /// </summary>
        /// <param name="oldList">原始标签列表</param>
        /// <param name="newList">最新的标签列表</param>
        /// <param name="updateList">更新的列表</param>
        /// <param name="addList">添加的列表</param>
        /// <param name="deleteList">删除的列表</param>
        public void GetDifferentList(List<TagEntity> oldList, List<TagEntity> newList, out List<TagEntity> updateList, out List<TagEntity> addList, out List<TagEntity> deleteList)
        {
            //获取需要更新的标签列表
            updateList = GetUpdateList(oldList, newList);

            //获取需要删除的标签列表
            deleteList = GetDeleteList(oldList, newList);

            //获取新增的标签列表
            addList = GetNewList(oldList, newList);

        }


        /// <summary>
        /// 获取需要更新的标签列表
        /// </summary>
        /// <param name="oldList">原始标签列表</param>
        /// <param name="newList">最新的标签列表</param>
        /// <returns></returns>
        public List<TagEntity> GetUpdateList(List<TagEntity> oldList, List<TagEntity> newList)
        {
            List<TagEntity> updateTags = new List<TagEntity>();

            // The returned items are the new objects, so the changed fields reach the caller.
            foreach (TagEntity o in oldList)
            {
                foreach (TagEntity t in newList)
                {
                    // If newList holds the same MonitorUid twice, each differing duplicate is
                    // added to the result.
                    if (o.MonitorUid == t.MonitorUid)
                    {
                        // MonitorName, DataType, Privilege, HandlerId and the value fields are not
                        // compared, so a change in only those never counts as an update.
                        if (o.BoxUid != t.BoxUid
                            || o.BoxGroupId != t.BoxGroupId
                            || o.BoxGroupName != t.BoxGroupName
                            || o.BoxName != t.BoxName
                            || o.BoxRegId != t.BoxRegId
                            || o.MonitorGroupName != t.MonitorGroupName
                            || o.MonitorGroupUid != t.MonitorGroupUid
                            || o.TagName != t.TagName)
                        {
                            updateTags.Add(t);
                        }
                    }
                }
            }

            return updateTags;
        }

        /// <summary>
        /// 获取新增的标签列表
        /// </summary>
        /// <param name="oldList">原始标签列表</param>
        /// <param name="newList">最新的标签列表</param>
        /// <returns></returns>
        public List<TagEntity> GetNewList(List<TagEntity> oldList, List<TagEntity> newList)
        {

            List<TagEntity> newTags = new List<TagEntity>();

            foreach (TagEntity t in newList)
            {
                // True when no old tag shares this MonitorUid.
                bool isNew = true;
                foreach (TagEntity o in oldList)
                {
                    // The loop keeps going after a match; the result is the same, only slower.
                    if (o.MonitorUid == t.MonitorUid)
                        isNew = false;
                }
                if (isNew)
                    newTags.Add(t);
            }

            return newTags;
        }

        /// <summary>
        /// 获取需要删除的标签列表
        /// </summary>
        /// <param name="oldList">原始标签列表</param>
        /// <param name="newList">最新的标签列表</param>
        /// <returns></returns>
        public List<TagEntity> GetDeleteList(List<TagEntity> oldList, List<TagEntity> newList)
        {

            List<TagEntity> deleteList = new List<TagEntity>();

            // An old tag is deleted when no new tag has its MonitorUid; an empty newList deletes
            // every old tag.
            foreach (TagEntity o in oldList)
            {
                bool isExist = false;
                foreach (TagEntity t in newList)
                {
                    if (o.MonitorUid == t.MonitorUid)
                    {
                        isExist = true;
                        break;
                    }
                }
                if (!isExist)
                    deleteList.Add(o);
            }

            return deleteList;
        }

    }
}
