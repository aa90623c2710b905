using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using FBoxDataServer;
using FBoxOpcServer.Helper;

namespace FBoxOpcServer
{
    /// <summary>
    /// Lists the boxes the controller loaded, grouped by box group, with each box's connection
    /// state.
    /// </summary>
    public class FrmBoxInfo : Form
    {
        private readonly ListView boxListView;

        public FrmBoxInfo()
        {
            boxListView = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };
            boxListView.Columns.Add("盒子", 160);
            boxListView.Columns.Add("盒子号", 160);
            boxListView.Columns.Add("状态", 100);
            Controls.Add(boxListView);
            Text = "盒子信息";
            ClientSize = new Size(440, 300);
            StartPosition = FormStartPosition.CenterScreen;
            Load += (sender, e) => LoadBoxes();
        }

        private void LoadBoxes()
        {
            var cache = FBoxCacheManager.GetInstance();
            foreach (var group in cache.FBoxGroupEntityList.ToList())
            {
                var listGroup = new ListViewGroup(group.GroupName);
                XListView.AddGroupIntoListView(boxListView, listGroup);
                foreach (var box in cache.GetFBoxList().Where(x => x.BoxGroupId == group.GroupId).ToList())
                {
                    var item = new ListViewItem(new[] { box.Alias, box.BoxNo, box.State.GetDescription() }, listGroup);
                    XListView.AddItemIntoListView(boxListView, item);
                }
            }
        }
    }
}
