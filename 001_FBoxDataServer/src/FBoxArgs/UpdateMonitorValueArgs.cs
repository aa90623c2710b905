/*
 * Event payload that carries one batch of monitor values for a box, tagged with its box id and
 * session id.
 */
using System;
using System.Collections.Generic;
using FBoxDataServer.Entity;

namespace FBoxDataServer.FBoxArgs
{
    public class UpdateMonitorValueArgs : EventArgs
    {
        public UpdateMonitorValueArgs(int boxSessionId, List<BoxMonitorEntity> dMonList, long boxId)
        {
            this.BoxSessionId = boxSessionId;
            // Keeps the caller's list reference rather than a copy, so later edits to that list
            // show through DMonList.
            this.DMonList = dMonList;
            this.BoxId = boxId;
        }

        public int BoxSessionId { get; set; }
        public List<BoxMonitorEntity> DMonList { get; set; }
        public long BoxId { get; set; }
    }
}
