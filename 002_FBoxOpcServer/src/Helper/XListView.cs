/*
 * Wraps reads and writes on a WinForms ListView, its groups, rows and sub-item text, so they can
 * be called from any thread. Each public method checks InvokeRequired: on a worker thread it posts
 * itself to the control's UI thread through a matching private delegate, and on the UI thread it
 * does the work directly. Add and alter methods rethrow errors, while clear, find and update
 * methods return false or null instead. Lookup methods wait for and return the UI-thread result;
 * the others return only whether the posted call finished in time.
 */
using System;
using System.Windows.Forms;

namespace FBoxOpcServer.Helper
{
    public class XListView
    {
        /// <summary>
        /// Each private delegate matches the signature of the method after it, so BeginInvoke can
        /// call that same method again on the UI thread.
        /// </summary>
        private delegate bool AddGroupDelegate(ListView lsv, object item);

		public static bool AddGroupIntoListView(ListView lsv, object item)
		{
			if (lsv.InvokeRequired)
			{
				// The posted call runs on the UI thread, where InvokeRequired is false and the
				// direct branch below runs. The value returned here is whether that call finished
				// within 50 ms, not the method's own result. On a timeout this returns false while
				// the add may still run later.
				return lsv.BeginInvoke(new AddGroupDelegate(AddGroupIntoListView), new object[2] { lsv, item }).AsyncWaitHandle.WaitOne(50, exitContext: true);
			}
			try
			{
				// The as cast yields null when item is not a ListViewGroup, and that null is what
				// reaches Add.
				lsv.Groups.Add(item as ListViewGroup);
				return true;
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}

		private delegate bool AddItemDelegate(ListView lsv, object item);

		public static bool AddItemIntoListView(ListView lsv, object item)
		{
			if (lsv.InvokeRequired)
			{
				return lsv.BeginInvoke(new AddItemDelegate(AddItemIntoListView), new object[2] { lsv, item }).AsyncWaitHandle.WaitOne(50, exitContext: true);
			}
			try
			{
				lsv.Items.Add(item as ListViewItem);
				return true;
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}

		private delegate bool AlterGroupDelegate(ListView lsv, ListViewGroup item, string header);

		public static bool AlterListViewGroup(ListView lsv, ListViewGroup item, string header)
		{
			if (lsv.InvokeRequired)
			{
				return lsv.BeginInvoke(new AlterGroupDelegate(AlterListViewGroup), new object[3] { lsv, item, header }).AsyncWaitHandle.WaitOne(50, exitContext: true);
			}
			try
			{
				// IndexOf gives -1 for a group that is not in this ListView, so the indexer below
				// throws and the exception is rethrown.
				int groupIndex = lsv.Groups.IndexOf(item);
				lsv.Groups[groupIndex].Header = header;
				return true;
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}

		private delegate bool AlterItemsDelegate(ListView lsv, int index, object item);

		public static bool AlterListViewItems(ListView lsv, int index, object item)
		{
			if (lsv.InvokeRequired)
			{
				return lsv.BeginInvoke(new AlterItemsDelegate(AlterListViewItems), new object[3] { lsv, index, item }).AsyncWaitHandle.WaitOne(50, exitContext: true);
			}
			try
			{
				// This replaces the whole row at that position. An index outside 0 to Count-1
				// throws, and the catch rethrows it.
				lsv.Items[index] = item as ListViewItem;
				return true;
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}

		private delegate bool ClearGroupsDelegate(ListView lv);

		public static bool ClearListViewGroups(ListView lv)
		{
			if (lv.InvokeRequired)
			{
				return lv.BeginInvoke(new ClearGroupsDelegate(ClearListViewGroups), new object[1] { lv }).AsyncWaitHandle.WaitOne(50, exitContext: true);
			}
			try
			{
				lv.Groups.Clear();
				return true;
			}
			catch (Exception)
			{
				// Clear failures are reported as false rather than thrown, unlike the add and
				// alter methods.
				return false;
			}
		}

		private delegate bool ClearItemsDelegate(ListView lv);

		public static bool ClearListViewItems(ListView lv)
		{
			if (lv.InvokeRequired)
			{
				return lv.BeginInvoke(new ClearItemsDelegate(ClearListViewItems), new object[1] { lv }).AsyncWaitHandle.WaitOne(50, exitContext: true);
			}
			try
			{
				lv.Items.Clear();
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		private delegate ListViewGroup FindGroupDelegate(ListView lsv, string key);

		public static ListViewGroup FindGroupByKey(ListView lsv, string key)
		{
			IAsyncResult asyncResult = null;
			if (lsv.InvokeRequired)
			{
				asyncResult = lsv.BeginInvoke(new FindGroupDelegate(FindGroupByKey), new object[2] { lsv, key });
				asyncResult.AsyncWaitHandle.WaitOne(50, exitContext: true);
				// EndInvoke waits until the UI-thread call has finished, whatever the 50 ms wait
				// returned, and hands back that call's actual result.
				return lsv.EndInvoke(asyncResult) as ListViewGroup;
			}
			try
			{
				return lsv.Groups[key];
			}
			catch (Exception)
			{
				return null;
			}
		}

		private delegate ListViewItem[] FindItemDelegate(ListView lsv, string key);

		public static ListViewItem[] FindItemByKey(ListView lsv, string key)
		{
			IAsyncResult asyncResult = null;
			if (lsv.InvokeRequired)
			{
				asyncResult = lsv.BeginInvoke(new FindItemDelegate(FindItemByKey), new object[2] { lsv, key });
				asyncResult.AsyncWaitHandle.WaitOne(50, exitContext: true);
				return lsv.EndInvoke(asyncResult) as ListViewItem[];
			}
			try
			{
				// Rows are matched by their Name key only, since sub-items are not searched. An
				// empty array means no row matched.
				return lsv.Items.Find(key, searchAllSubItems: false);
			}
			catch (Exception)
			{
				return null;
			}
		}

		private delegate ListViewItem GetItemByIndexDelegate(ListView lsv, int index);

		public static ListViewItem GetListViewItemByIndex(ListView lsv, int index)
		{
			IAsyncResult asyncResult = null;
			if (lsv.InvokeRequired)
			{
				asyncResult = lsv.BeginInvoke(new GetItemByIndexDelegate(GetListViewItemByIndex), new object[2] { lsv, index });
				asyncResult.AsyncWaitHandle.WaitOne(50, exitContext: true);
				return lsv.EndInvoke(asyncResult) as ListViewItem;
			}
			try
			{
				return lsv.Items[index];
			}
			catch (Exception)
			{
				return null;
			}
		}

		private delegate bool UpdateItemByKeyDelegate(ListView lsv, string key, int index, string text);

		public static bool UpdateItemByKey(ListView lsv, string key, int index, string text)
		{
			if (lsv.InvokeRequired)
			{
				return lsv.BeginInvoke(new UpdateItemByKeyDelegate(UpdateItemByKey), new object[4] { lsv, key, index, text }).AsyncWaitHandle.WaitOne(50, exitContext: true);
			}
			try
			{
				// If no row has the key, the array is empty. Reading foundItems[0] then throws, and
				// the catch returns false.
				ListViewItem[] foundItems = lsv.Items.Find(key, searchAllSubItems: false);
				// This finds the matched row's position by reference. For example, if the first
				// match is the row at position 3 and index is 2, the loop stops at itemIndex 3,
				// and sub-item 2 of that row gets the text.
				int itemIndex = 0;
				while (true)
				{
					if (itemIndex >= lsv.Items.Count)
					{
						return true;
					}
					if (foundItems[0] == lsv.Items[itemIndex])
					{
						break;
					}
					itemIndex++;
				}
				lsv.Items[itemIndex].SubItems[index].Text = text;
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		private delegate bool UpdateItemByPositionDelegate(ListView lsv, int itemsIndex, int subitemsIndex, string text);

		public static bool UpdateListViewItemByPosition(ListView lsv, int itemsIndex, int subitemsIndex, string text)
		{
			if (lsv.InvokeRequired)
			{
				return lsv.BeginInvoke(new UpdateItemByPositionDelegate(UpdateListViewItemByPosition), new object[4] { lsv, itemsIndex, subitemsIndex, text }).AsyncWaitHandle.WaitOne(50, exitContext: true);
			}
			try
			{
				// A row or sub-item index out of range throws here and is reported as false.
				lsv.Items[itemsIndex].SubItems[subitemsIndex].Text = text;
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}
	}
}
