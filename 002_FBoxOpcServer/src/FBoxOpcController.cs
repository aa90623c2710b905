/*
 * Connects FBox data servers to an OPC server driven through WtOpCsvrManager. Start registers the
 * OPC callbacks and loads box groups from the main server. It then opens one SignalR client per
 * SignalR address and one HTTP accessor per API address. When a SignalR server reports it is
 * initialised, ScanTank fetches the monitor points of the matching boxes, hands them to the tag
 * cache and asks the server to start collection. The handlers subscribed in Start to the cache's
 * add, remove, value and list events create, remove and update OPC tags, and OPC client writes go
 * back to the box servers through DealWriteTasks. Four background threads share the dictionaries,
 * queues, locks and AutoResetEvents below; the constructor must run before Start.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using FBoxDataServer;
using FBoxDataServer.Entity;
using FBoxDataServer.FBoxArgs;
using FBoxDataServer.FBoxCacheEntity;
using FBoxDataServer.Services;
using FBoxOpcServer.Opc;
using Newtonsoft.Json;

namespace FBoxOpcServer
{
    /// <summary>
    /// One instance owns every worker thread it starts; they are background threads that loop for
    /// the life of the process.
    /// </summary>
    public class FBoxOpcController
    {
        //主数据服务器
        private MainBoxServerAccessor mainBoxServerAccessor;

        /// <summary>
        /// Created in the constructor and passed to every accessor created here, so server calls
        /// and this class write to the same LogManager.
        /// </summary>
        private readonly LogManager logManager;


        /// <summary>
        /// Passed unchanged to every SignalR client and box server accessor this class creates.
        /// </summary>
        private readonly string clientId;

        /// <summary>
        /// Each accessor receives both this manager and its AccessToken as read at the moment that
        /// accessor is created.
        /// </summary>
        private readonly TokenManager tokenManager;

        //数据采集接口
        private readonly Dictionary<string, BoxServerSignalrClient> boxServerSignalrClientDictionary;

        /// <summary>
        /// One pending write from an OPC client: the target tag and the written value.
        /// WriteNotificationCallback creates it with Task set to null.
        /// </summary>
        public struct DmonWriteTask
        {
            public TagEntity Tag { get; set; }
            public object Value { get; set; }
            public Task Task { get; set; }
        }

        /// <summary>
        /// Each OPC callback is kept in a field, so the delegate stays reachable as long as the
        /// controller does and not only during the Enable call in Start.
        /// </summary>
        private WtOpCsvrManager.WriteNotificationDelegate writeNotificationDelegate;
        private WtOpCsvrManager.ItemRemovedDelegate drop;
        private WtOpCsvrManager.DisconnectDelegate closeEvent;
        private WtOpCsvrManager.ErrorCallbackDelegate errorCallback;
        private WtOpCsvrManager.DeviceReadDelegate deviceRead;
        private WtOpCsvrManager.EventMsgDelegate eventMsgCb;
        /// <summary>
        /// Process-wide instance from GetInstance; it raises the tag events handled here and
        /// receives values and disconnect notices from this class.
        /// </summary>
        private readonly TagEntityCache tagEntityCache;


        /// <summary>
        /// Shared cache of box groups, boxes, monitor groups and definitions. LoadBoxGroups and
        /// ScanTank fill it, and it is read to find a box's API or SignalR address.
        /// </summary>
        private readonly FBoxCacheManager fBoxCacheManager;


        /// <summary>
        /// Limits how many single-tag update tasks run at once. Its count is MaxSemaphoreCount as
        /// read in the constructor.
        /// </summary>
        private readonly SemaphoreSlim semaphoreSlim;

        /// <summary>
        /// Single-tag updates waiting for the OPC server, as handle, data type, value and quality.
        /// It is bounded by MaxQueueSize at construction, so with the default TryAdd refuses
        /// updates once 60000 are waiting.
        /// </summary>
        private readonly BlockingCollection<Tuple<uint, DataType, object, ushort>>
            dataValueToOpcKernel;

        /// <summary>
        /// Handle and cancellation source of each started single-tag update, oldest first.
        /// TagUpdateEvent and the trimming loop cancel and remove entries from it.
        /// </summary>
        private readonly LinkedList<Tuple<uint, CancellationTokenSource>> updateValueTasks;

        /// <summary>
        /// Group size for sending queued writes. DealWriteTasks reads it at the start of every
        /// pass, so a change applies from the next wake-up.
        /// </summary>
        public int MaxParallelisim { get; set; } = 3;
        /// <summary>
        /// Read only in the constructor. A value set afterwards, even through an object
        /// initializer, does not change the semaphore.
        /// </summary>
        public int MaxSemaphoreCount { get; set; } = 1;
        /// <summary>
        /// Queue length above which DealDataValueToOpcKernel cancels the oldest started update; it
        /// is read on every loop iteration.
        /// </summary>
        public int TaskMaxCount { get; set; } = 200;
        /// <summary>
        /// Capacity of the single-update queue. Like MaxSemaphoreCount, it is read only in the
        /// constructor.
        /// </summary>
        public int MaxQueueSize { get; set; } = 60000;


        /// <summary>
        /// Dispatch loop for single-tag updates. Each iteration trims, takes a semaphore slot and
        /// starts a pool task that takes one queued update and runs UpdateOpcTag on a further task,
        /// whose continuation returns the slot. With MaxSemaphoreCount at 1, Wait blocks until the
        /// previous update has finished, so updates reach the OPC server one at a time in queue
        /// order.
        /// </summary>
        private void DealDataValueToOpcKernel()
        {
            while (true)
            {
                try
                {
                    //判断任务数量，如果大于指定任务数量，则取消最前的任务
                    while (dataValueToOpcKernel.Count > TaskMaxCount)
                    {
                        //这里考虑到，如果觉得最后的任务监控的设备有问题或服务器压力不够，可以根据市场直接取消最后任务
                        var first = updateValueTasks.First;
                        // When more than TaskMaxCount updates are waiting, the oldest tracked
                        // update's source is cancelled and its entry dropped. First is null on an
                        // empty list; RemoveFirst then throws and the empty catch absorbs it.
                        first?.Value.Item2.Cancel();

                        try
                        {
                            updateValueTasks.RemoveFirst();
                        }
                        catch (Exception)
                        {
                        }
                    }

                    // The slot is taken before the pool task starts, so take-and-update tasks
                    // never outnumber the semaphore count.
                    semaphoreSlim.Wait();
                    Task.Factory.StartNew(() =>
                    {
                        try
                        {
                            // Blocks this pool task, still holding the slot, until an update is
                            // queued.
                            var datas = dataValueToOpcKernel.Take();

                            var cts = new CancellationTokenSource();
                            var ct = cts.Token;
                            var registration = ct.Register(() => { });

                            // Created unstarted; it is started only after its continuation is
                            // attached and its handle is recorded in updateValueTasks.
                            var task = new Task(UpdateOpcTag, datas);

                            task.ContinueWith(x =>
                            {
                                registration.Dispose();
                                // Runs however UpdateOpcTag ends, so once the task has started its
                                // slot is always returned.
                                semaphoreSlim.Release();
                            });

                            updateValueTasks.AddLast(new LinkedListNode<Tuple<uint, CancellationTokenSource>>(
                                new Tuple<uint, CancellationTokenSource>(datas.Item1, cts)));
                            task.Start();
                        }
                        catch (Exception exception)
                        {
                            logManager.WriteLog($"OPC更新任务发生异常#{exception}");
                            // Returns the slot when taking or starting the update fails, because
                            // the continuation then never runs.
                            semaphoreSlim.Release();
                        }
                    });
                }
                catch (Exception e)
                {
                    // Failures of the trimming loop or of Wait are logged, and the loop goes on.
                    logManager.WriteLog($"发生异常#1874");
                    logManager.WriteException(e);
                }
            }
        }

        /// <summary>
        /// Writes one queued tuple's value and quality to the OPC tag with that handle; the data
        /// type in Item2 is not used. The attributes let the catch below also receive
        /// corrupted-state exceptions from UpdateTag on .NET Framework, so these are logged instead
        /// of ending the process.
        /// </summary>
        [SecurityCritical]
        [HandleProcessCorruptedStateExceptions]
        private void UpdateOpcTag(object state)
        {
            var tuple = (Tuple<uint, DataType, object, ushort>) state;
            try
            {
                WtOpCsvrManager.UpdateTag(tuple.Item1, tuple.Item3, tuple.Item4);
            }
            catch (Exception exception)
            {
                logManager.WriteLog($"OPC线程发生错误");
                logManager.WriteException(exception);
            }
        }

        /// <summary>
        /// Creates the shared collections and locks, then starts DealRefreshTag and ScanTank, which
        /// wait on their events. The dispatch thread starts last, once its semaphore and queue
        /// exist. No server is contacted until Start.
        /// </summary>
        public FBoxOpcController(TokenManager tokenManager, ICredentialProvider credentialProvider, string clientId)
        {
            boxServerSignalrClientDictionary = new Dictionary<string, BoxServerSignalrClient>();
            tagEntityCache = TagEntityCache.GetInstance();
            fBoxCacheManager = FBoxCacheManager.GetInstance();
            updateValueTasks = new LinkedList<Tuple<uint, CancellationTokenSource>>();
            this.workSignal = new AutoResetEvent(false);
            eventLocker = new object();
            accessorLocker = new object();
            boxServerAccessorDictionary = new Dictionary<string, BoxServerAccessor>();
            tankScanEnable = new AutoResetEvent(false);
            // Pending writes keyed by monitor id; the dictionary is also its own lock object.
            writeTaskDictionary = new Dictionary<long, DmonWriteTask>();
            writeEnable = new AutoResetEvent(false);

            logManager = new LogManager();
            this.clientId = clientId;
            this.tokenManager = tokenManager;
            boxProcessHelper = new BoxProcessHelper();

            _workThread = new Thread(DealRefreshTag) {IsBackground = true};
            _workThread.Start();

            _scanThread = new Thread(ScanTank) { IsBackground = true };
            _scanThread.Start();

            // The two threads already running do not use the semaphore or the queue, but the
            // dispatch thread started below does, so both must exist before it starts.
            semaphoreSlim = new SemaphoreSlim(MaxSemaphoreCount);
            dataValueToOpcKernel = new BlockingCollection<Tuple<uint, DataType, object, ushort>>(MaxQueueSize);
            // Takes the single-tag updates that TagUpdateEvent queues to the OPC server.
            new Thread(DealDataValueToOpcKernel) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Call once: each call adds the cache handlers again and starts another write thread. The
        /// subscriptions come first so that tags loaded later already reach TagCreateEvent.
        /// LoadBoxGroups must fill the box list before the loop that creates clients reads it.
        /// </summary>
        public void Start()
        {
            tagEntityCache.AddTagEventCallBack += TagCreateEvent;
            tagEntityCache.RemoveTagEntityEventCallBack += TagRemoveEvent;
            tagEntityCache.UpdateTagValueEventCallBack += TagUpdateEvent;
            tagEntityCache.UpdateTagListEventCallBack += TagBatchUpdateEvent;

            //初始化OPC服务器
            InitializeOpcServer();

            //初始化一个登陆服务器
            var mainServerUrl = AppSettingsHelper.GetString("MainServerUrl");
            // Uses the MainServerUrl setting and the token current at this point; here it serves
            // only LoadBoxGroups.
            mainBoxServerAccessor = new MainBoxServerAccessor(tokenManager, mainServerUrl, logManager, tokenManager.AccessToken);

            writeNotificationDelegate = WriteNotificationCallback;
            drop = ItemRemovedCallback;
            closeEvent = RpcConnectOnShutdown;
            errorCallback = OpcErrorCallback;
            deviceRead = OnDeviceRead;

            // Registers the callbacks after the OPC server was initialised above. From here on, an
            // OPC client write arrives at WriteNotificationCallback.
            WtOpCsvrManager.EnableWriteNotification(writeNotificationDelegate, true);
            WtOpCsvrManager.EnableItemRemovalNotification(drop);
            WtOpCsvrManager.EnableDisconnectNotification(closeEvent);
            WtOpCsvrManager.EnableErrorCallback(errorCallback);
            WtOpCsvrManager.EnableDeviceRead(deviceRead);
            WtOpCsvrManager.EnableEventMsgs(eventMsgCb);

            // A blocking call; if it fails, the exception is logged inside it and Start carries on
            // with whatever boxes are cached.
            LoadBoxGroups();

            //初始化一个从数据服务器
            if (fBoxCacheManager.FBoxEntitiyList != null && fBoxCacheManager.FBoxEntitiyList.Count > 0)
                foreach (var boxEntity in fBoxCacheManager.FBoxEntitiyList)
                {
                    // Creates the SignalR client and accessor for each box, reusing them for boxes
                    // that share an address. The SignalR server's initialisation event later wakes
                    // ScanTank.
                    ProcessSignalrClient(boxEntity);
                }

            var writeThread = new Thread(DealWriteTasks) { IsBackground = true };
            writeThread.Start();
        }

        /// <summary>
        /// Only logs the handle, value and quality. The by-reference value, quality and time are
        /// left as the OPC server passed them.
        /// </summary>
        private void OnDeviceRead(uint opcTagHandle, ref object itemVal, ref ushort itemQual, ref FILETIME itemTime)
        {
            logManager.WriteLog($"设备读取回调{opcTagHandle}:{itemVal},{itemQual}");
        }
        /// <summary>
        /// Logs the handle, error code and description; nothing else reacts to the error.
        /// </summary>
        private void OpcErrorCallback(uint opcHandle, uint error, string desciption)
        {
            logManager.WriteLog($"OPC回调{opcHandle}:{error},{desciption}");
        }

        /// <summary>
        /// Sends the timer message for FBoxOpcServer, then initialises the OPC server through
        /// ReCreateTags and logs both results.
        /// </summary>
        private void InitializeOpcServer()
        {
            //发送消息COPA_DEACTOPCIVE_30MINUTIMER给系统
            var result = WtOpCsvrManager.Deactivate30MinTimer("FBoxOpcServer");
            logManager.WriteLog($"设置组{result}成功");
            var res = ReCreateTags();
            logManager.WriteLog(res ? "设置组成功" : "设置组失败");
        }

        /// <summary>
        /// Sets the vendor string, then initialises the server as FBoxOpcService with 200 passed as
        /// given, and returns that result. No tags are created here; they come from TagCreateEvent.
        /// </summary>
        private bool ReCreateTags()
        {
            WtOpCsvrManager.SetVendorInfo("OPCServerName");


            return WtOpCsvrManager.InitWTOPCsvr("FBoxOpcService", 200);


        }


        /// <summary>
        /// Only logs the shutdown notice; tags, threads and SignalR connections are left as they
        /// are.
        /// </summary>
        private void RpcConnectOnShutdown(uint ph)
        {
            logManager.WriteLog($"OPC服务器关闭事件{ph}");
        }

        /// <summary>
        /// Item-removal notices from the OPC server are accepted and ignored.
        /// </summary>
        private void ItemRemovedCallback(uint opcTagHandle, string tagName, string description)
        {
        }

        /// <summary>
        /// Sends one write to the API server of the box that owns the tag and returns the server
        /// call's task. The box is looked up by BoxUid and its accessor by ApiUrl. A missing box
        /// returns null; a missing accessor makes the indexer throw KeyNotFoundException, which the
        /// catch also turns into null.
        /// </summary>
        public Task WriteDmon(DmonWriteTask t)
        {
            try
            {
                logManager.WriteLog($"BoxId:{t.Tag.BoxName}--测点ID:{t.Tag.MonitorName}--MonitorId:{t.Tag.MonitorValue}");
                // Its token goes into the args as Ct, and the timer below cancels it 3000 ms after
                // the call is issued.
                var cts = new CancellationTokenSource();
                var boxEntity =
                    fBoxCacheManager.FBoxEntitiyList.FirstOrDefault(x => x.BoxId == t.Tag.BoxUid);

                BoxServerAccessor accessor;

                if (boxEntity!=null)
                {
                    accessor = boxServerAccessorDictionary[boxEntity.ApiUrl];

                    logManager.WriteLog($"下发写值，BoxName:{t.Tag.BoxName}--测点组:{t.Tag.MonitorGroupName}--测点:{t.Tag.MonitorName}--值:{t.Value}");

                    // Id is the monitor uid, not the OPC handle.
                    var parameters = new WriteDmonValueArgs()
                    {
                        Id = t.Tag.MonitorUid,
                        Value = t.Value,
                        Type = DMonWriteValueType.AutoParse,
                        Ct = cts.Token,
                    };

                    var response = accessor
                        .CallServer(boxProcessHelper.WriteValue, parameters);
                    // One-shot timer: due time 3000 ms and period -1, so it fires once. A failing
                    // Cancel is logged rather than thrown on the timer thread.
                    var timer = new Timer((state) =>
                    {
                        try
                        {
                            ((CancellationTokenSource)state).Cancel();
                        }
                        catch (Exception e44)
                        {
                            logManager.WriteException(e44);
                        }
                    }, cts, 3000, -1);
                    // Disposes the timer when the call completes, fails or is cancelled; a call
                    // that ends within 3 seconds never sees the timer fire.
                    response.ContinueWith(x => { timer.Dispose(); });
                    return response;
                    
                }

                // No cached box has this BoxUid, so nothing is sent.
                return null;
            }
            catch (Exception e)
            {
                logManager.WriteLog($"发生异常#2001#{e}");
                return null;
            }
        }

        /// <summary>
        /// Write worker. Each wake-up takes every write queued since the last pass, then sends them
        /// in groups of MaxParallelisim and waits for each group before starting the next.
        /// With the default of 3, seven writes go out as 3, then 3, then 1.
        /// </summary>
        private void DealWriteTasks()
        {
            while (true)
            {
                try
                {
                    // The event is auto-reset, so several Sets before one wait give a single
                    // wake-up. Nothing is lost, because each pass takes the whole dictionary.
                    writeEnable.WaitOne();
                    KeyValuePair<long, DmonWriteTask>[] writeTasks;
                    // Swapped out under the lock that WriteNotificationCallback uses, so writes
                    // arriving while this pass sends wait for the next one. An empty snapshot
                    // makes the loop below do nothing.
                    lock (writeTaskDictionary)
                    {
                        writeTasks = writeTaskDictionary.ToArray();
                        writeTaskDictionary.Clear();
                    }

                    var parallelCount = MaxParallelisim;
                    var tasks = new List<Task>(parallelCount);
                    foreach (var pair in writeTasks)
                    {
                        // A write that could not start counts as done, so WaitAll gets no null.
                        tasks.Add(WriteDmon(pair.Value) ?? Task.CompletedTask);
                        // The last, partial group is waited for too, before the next pass.
                        if (tasks.Count >= parallelCount || pair.Key == writeTasks[writeTasks.Length - 1].Key)
                        {
                            try
                            {
                                try
                                {
                                    // A write that fails or is cancelled makes WaitAll throw
                                    // AggregateException. It is logged, and the remaining groups
                                    // still go out.
                                    Task.WaitAll(tasks.ToArray());
                                }
                                catch (Exception e)
                                {
                                    logManager.WriteException(e);
                                }
                            }
                            finally
                            {
                                tasks.Clear();
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any other failure is logged; writes already taken from the dictionary in
                    // that pass are not retried.
                    logManager.WriteException(e);
                }
            }
        }

        /// <summary>
        /// Called by the OPC server when a client writes a tag. It only queues the write and
        /// returns, so error keeps the value passed in unless the tag is read-only. An unknown
        /// handle is ignored.
        /// </summary>
        private void WriteNotificationCallback(uint opcTagHandle, ref object value, ref uint error)
        {
            var entity = tagEntityCache.GetEntityByHanderId(opcTagHandle);
            if (entity == null) return;

            // Read-only points are refused with the error code set below and a message to
            // OnMessageEvent subscribers, sent with a null sender.
            if (entity.Privilege == DMonPermissionType.Read)
            {
                OnMessageEvent?.Invoke(null, new CustomerMessage { Message = "测点为只读，不能写入" });
                error = 0xC0040006;
                return;
            }

            var writeTask = new DmonWriteTask() { Task = null, Tag = entity, Value = value };
            lock (writeTaskDictionary)
            {
                // Keyed by monitor id, so only the last of several writes to one point before the
                // worker wakes is sent: writing 5 then 7 sends 7.
                writeTaskDictionary[entity.MonitorUid] = writeTask;
            }

            // Wakes DealWriteTasks after the lock has been released.
            writeEnable.Set();
        }

        /// <summary>
        /// Handler for the cache's removal event. It deletes each tag's OPC item by its handle and
        /// logs the result per tag; a null or empty list only logs the start and end lines.
        /// </summary>
        private void TagRemoveEvent(List<TagEntity> tagEntities)
        {
            logManager.WriteLog($"调用遥测点OPC接口进行批量删除");
            if (tagEntities != null && tagEntities.Count > 0)
            {
                foreach (var tagEntity in tagEntities)
                {
                    var result = WtOpCsvrManager.RemoveTag(tagEntity.HandlerId);
                    logManager.WriteLog(result
                        ? $"遥测点{tagEntity.HandlerId}-{tagEntity.TagName}添加到OPC服务器成功"
                        : $"遥测点{tagEntity.HandlerId}-{tagEntity.TagName}添加到OPC服务器失败");
                }
            }

            logManager.WriteLog($"调用遥测点OPC接口进行批量删除完成");
        }

        /// <summary>
        /// 处理Tag创建事件
        /// </summary>
        /// <param name="tagEntity"></param>
        /// <returns></returns>
        private uint TagCreateEvent(TagEntity tagEntity)
        {
            // Initial quality given to every new tag, passed as this number.
            ushort qual = 24;
            uint handerId;

            // Each tag starts with a zero of the OPC type that matches its data type. The 16-, 32-
            // and 64-bit Bcd, Hex and Binary types become unsigned integers of that width, and
            // Text starts as the string "0".
            switch (tagEntity.DataType)
            {
                case DataType.Bool:
                    handerId = WtOpCsvrManager.CreateTag(tagEntity.TagName, false, qual, true);
                    break;
                case DataType.UInt16:
                case DataType.Bcd16:
                case DataType.Hex16:
                case DataType.Binary16:
                    handerId = WtOpCsvrManager.CreateTag(tagEntity.TagName, (ushort) 0, qual, true);
                    break;
                case DataType.Int16:
                    handerId = WtOpCsvrManager.CreateTag(tagEntity.TagName, (short) 0, qual, true);
                    break;
                case DataType.UInt32:
                case DataType.Bcd32:
                case DataType.Hex32:
                case DataType.Binary32:
                    handerId = WtOpCsvrManager.CreateTag(tagEntity.TagName, (uint) 0, qual, true);
                    break;
                case DataType.Int32:
                    // The literal 0 is an int, so Int32 tags get a signed 32-bit value.
                    handerId = WtOpCsvrManager.CreateTag(tagEntity.TagName, 0, qual, true);
                    break;
                case DataType.Float:
                    handerId = WtOpCsvrManager.CreateTag(tagEntity.TagName, (float) 0, qual, true);
                    break;
                case DataType.UInt64:
                case DataType.Bcd64:
                case DataType.Hex64:
                case DataType.Binary64:
                    handerId = WtOpCsvrManager.CreateTag(tagEntity.TagName, (ulong) 0, qual, true);
                    break;
                case DataType.Int64:
                    handerId = WtOpCsvrManager.CreateTag(tagEntity.TagName, (long) 0, qual, true);
                    break;
                case DataType.Double:
                    handerId = WtOpCsvrManager.CreateTag(tagEntity.TagName, (double) 0, qual, true);
                    break;
                case DataType.Text:
                    handerId = WtOpCsvrManager.CreateTag(tagEntity.TagName, 0.ToString(), qual, true);
                    break;
                default:
                    // An unknown data type creates no OPC item and returns handle 0.
                    handerId = 0;
                    break;
            }

            logManager.WriteLog($"遥测点{handerId}-{tagEntity.TagName}添加到OPC服务器成功");
            // Returned to the tag cache through its AddTagEventCallBack event.
            return handerId;
        }


        /// <summary>
        /// 处理数据采集线程
        /// </summary>
        private readonly AutoResetEvent tankScanEnable;

        /// <summary>
        /// _workThread runs DealRefreshTag and _scanThread runs ScanTank; the constructor starts
        /// both.
        /// </summary>
        private readonly Thread _workThread;
        private Thread _scanThread;

        /// <summary>
        /// Point-loading worker. It runs each time a SignalR server reports it is initialised, and
        /// only loads the boxes whose SignalRUrl is one of the addresses initialised since its last pass.
        /// </summary>
        private void ScanTank()
        {
            while (true)
            {
                tankScanEnable.WaitOne();
                try
                {
                    // Several signals before one wait collapse into one pass, so draining the
                    // whole queue is what still covers every address.
                    var urls = new List<string>();
                    while (signalRUrls.TryDequeue(out var url)) urls.Add(url);
                    var fboxEntities =
                        fBoxCacheManager.FBoxEntitiyList.Where(x => urls.Contains(x.SignalRUrl)).ToList();

                    if (fboxEntities.Count > 0)
                    {
                        foreach (var fBoxEntity in fboxEntities)
                        {
                            var localTagEntities = new List<TagEntity>();
                            var boxGroupEntity = fBoxCacheManager.FBoxGroupEntityList
                                .FirstOrDefault(g => g.GroupId == fBoxEntity.BoxGroupId);
                            // Boxes whose group is not cached are skipped: no points are loaded
                            // and collection is not started.
                            if (boxGroupEntity == null) continue;
                            // Throws KeyNotFoundException when no accessor exists for the ApiUrl.
                            // The outer catch then logs it, and the rest of this pass's boxes are
                            // not loaded, since their addresses are already dequeued.
                            var accessor = boxServerAccessorDictionary[fBoxEntity.ApiUrl];


                            if (accessor != null)
                            {
                                logManager.WriteLog($"获取数据采集接口");
                                //去服务器Monitor列表
                                var res = accessor.CallServer(boxProcessHelper.GetDmonByBoxId, new GetDmonByBoxIdArgs() { BoxId = fBoxEntity.BoxId }).Result.Content
                                    .ReadAsStringAsync().ContinueWith(y => JsonConvert.DeserializeObject<IList<DMonGroupDto>>(y.Result)).Result;

                                // The request and the JSON parse block this thread. A null list
                                // skips both tag processing and the start of collection for this
                                // box.
                                if (res != null)
                                {
                                    foreach (var dMonGroupDto in res)
                                    {
                                        var dMonGroupUid = dMonGroupDto.Id;
                                        var dMonName = dMonGroupDto.Name;

                                        //创建一个数据采集组
                                        fBoxCacheManager.AddOrUpdateDMonGroupEntity(
                                            new FBoxDMonGroup()
                                            {
                                                BoxRegId = fBoxEntity.BoxRegId,
                                                BoxId = fBoxEntity.BoxId,
                                                DMonGroupUid = dMonGroupUid,
                                                DMonGroupName = dMonName
                                            });

                                        // Each monitor entry is stored as a definition and turned
                                        // into a TagEntity carrying its group, box, type and
                                        // privilege; NofityTagName is called before the tag joins
                                        // the list.
                                        if (dMonGroupDto.DMonEntries.Any())
                                        {
                                            foreach (var monitor in dMonGroupDto.DMonEntries)
                                            {
                                                var monitorUid = monitor.Uid;
                                                var monitorName = monitor.Name;
                                                TagEntity tagEntity;

                                                fBoxCacheManager.AddOrUpdateDMonDefEntity(
                                                    new FBoxDMonDef()
                                                    {
                                                        DMonGroupUid = dMonGroupUid,
                                                        DMonDefUid = monitorUid,
                                                        DMonDefName = monitorName
                                                    });


                                                tagEntity = new TagEntity()
                                                {
                                                    BoxGroupId = boxGroupEntity.GroupId,
                                                    BoxGroupName = boxGroupEntity.GroupName,
                                                    BoxRegId = fBoxEntity.BoxRegId,
                                                    BoxUid = fBoxEntity.BoxId,
                                                    MonitorGroupUid = dMonGroupUid,
                                                    MonitorGroupName = dMonName,
                                                    MonitorUid = monitorUid,
                                                    MonitorName = monitorName,
                                                    DataType = monitor.DataType,
                                                    BoxName = fBoxEntity.Alias,
                                                    Privilege = monitor.Privilege
                                                };
                                                tagEntity.NofityTagName();
                                                localTagEntities.Add(tagEntity);
                                            }
                                        }
                                    }



                                    // Handed to the tag cache in one call per box, after all of
                                    // that box's groups were read.
                                    tagEntityCache.PrcessTagList(localTagEntities, fBoxEntity.BoxId);
                                    // Collection is started only after the box's tags have been
                                    // passed on.
                                    var response =
                                        accessor.CallServer(boxProcessHelper.StartDmonOnBox,
                                            new StartDmonOnBoxArgs() { BoxId = fBoxEntity.BoxId }).Result;

                                    // A 404 is logged here and again by the catch below, because
                                    // EnsureSuccessStatusCode also throws for it.
                                    if (response.StatusCode == HttpStatusCode.NotFound)
                                    {
                                        logManager.WriteLog($"对应的设备不存在");
                                    }

                                    // A non-success status is logged, and the pass goes on with
                                    // the next box.
                                    try
                                    {
                                        response.EnsureSuccessStatusCode();
                                    }
                                    catch (HttpRequestException e)
                                    {
                                        logManager.WriteLog($"数据采集线程发生异常#{e}");
                                    }
                                }
                            }


                        }
                    }

                    if (fboxEntities.Any())
                    {
                        // Logs one ready line per distinct API address among the loaded boxes. As
                        // above, an address without an accessor throws and ends the pass.
                        foreach (var apiUrl in fboxEntities.GroupBy(x => x.ApiUrl).Select(g => g.Key).Distinct().ToList())
                        {
                            if (boxServerAccessorDictionary[apiUrl] != null)
                            {
                                logManager.WriteLog($"数据采集接口{apiUrl}已就绪");
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    logManager.WriteLog($"数据采集线程发生异常#{e}");
                }
            }
        }

        /// <summary>
        /// Wraps the GetDescription extension for enum values; it supplies the state text in
        /// connection log lines.
        /// </summary>
        private static string GetDescription(Enum e)
        {
            return e.GetDescription();
        }

        private readonly Dictionary<long, DmonWriteTask> writeTaskDictionary;
        private readonly AutoResetEvent writeEnable;
        /// <summary>
        /// Set by TagBatchUpdateEvent to wake DealRefreshTag.
        /// </summary>
        private readonly AutoResetEvent workSignal;
        private readonly BoxProcessHelper boxProcessHelper;
        /// <summary>
        /// One accessor per API base address, shared by every box on it. ProcessSignalrClient fills
        /// it under accessorLocker; other methods read it by indexer.
        /// </summary>
        private readonly Dictionary<string, BoxServerAccessor> boxServerAccessorDictionary;
        /// <summary>
        /// Addresses of SignalR servers that reported initialisation and still wait for ScanTank.
        /// </summary>
        private readonly ConcurrentQueue<string> signalRUrls = new ConcurrentQueue<string>();

        /// <summary>
        /// Handler for a single value update. It cancels and removes the tracked entries with the
        /// same handle, then queues the new tuple. TryAdd returns false without waiting when the
        /// queue is full, and that update is then dropped.
        /// </summary>
        private void TagUpdateEvent(uint handlerId, DataType dataType, object val, ushort tagQuality)
        {
            // ToArray takes a snapshot, so entries can be removed from the list during the loop.
            foreach (var tuple in updateValueTasks.ToArray().Where(x => x.Item1 == handlerId))
            {
                updateValueTasks.Remove(tuple);
                tuple.Item2.Cancel();
            }

            var datas = new Tuple<uint, DataType, object, ushort>(handlerId, dataType, val, tagQuality);
            dataValueToOpcKernel.TryAdd(datas);
        }

        /// <summary>
        /// Batch worker: on each signal it takes all merged updates and writes them between
        /// StartUpdateTags and EndUpdateTags. Values arrive as objects and are converted through
        /// their text. A Bool is true only when the text is exactly "1", and a null value gives a
        /// null bool, 0 for numbers, or an empty string for Text.
        /// </summary>
        private void DealRefreshTag()
        {
            while (true)
            {
                workSignal.WaitOne();
                KeyValuePair<uint, Tuple<TagEntity, object, ushort>>[] arr;
                lock (eventLocker)
                {
                    // Swapped out under eventLocker, so batches that arrive while the OPC calls
                    // run go to the next pass.
                    arr = tagEntityDictionary.ToArray();
                    tagEntityDictionary.Clear();
                }

                try
                {
                    WtOpCsvrManager.StartUpdateTags();

                    foreach (var tuple in arr.Select(x => x.Value))
                    {
                        switch (tuple.Item1.DataType)
                        {
                            case DataType.Bool:
                                WtOpCsvrManager.UpdateTagToList(tuple.Item1.HandlerId,
                                    tuple.Item2 == null ? (bool?) null : tuple.Item2.ToString().Equals("1"), tuple.Item3);
                                break;

                            case DataType.UInt16:
                            case DataType.Bcd16:
                            case DataType.Hex16:
                            case DataType.Binary16:
                                // TryParse sets the value to 0 when parsing fails, so text that
                                // does not fit the type, such as "12.5" or "-3" for UInt16, is
                                // written as 0 with the given quality.
                                ushort valueParsedToUInt16 = 0;
                                if (tuple.Item2 != null)
                                    ushort.TryParse(tuple.Item2.ToString(), out valueParsedToUInt16);
                                WtOpCsvrManager.UpdateTagToList(tuple.Item1.HandlerId, valueParsedToUInt16, tuple.Item3);

                                break;
                            case DataType.Int16:
                                short valueParsedToInt16 = 0;
                                if (tuple.Item2 != null)
                                    short.TryParse(tuple.Item2.ToString(), out valueParsedToInt16);
                                WtOpCsvrManager.UpdateTagToList(tuple.Item1.HandlerId, valueParsedToInt16, tuple.Item3);

                                break;
                            case DataType.UInt32:
                            case DataType.Bcd32:
                            case DataType.Hex32:
                            case DataType.Binary32:
                                uint valueParsedToUInt32 = 0;
                                if (tuple.Item2 != null)
                                    uint.TryParse(tuple.Item2.ToString(), out valueParsedToUInt32);
                                WtOpCsvrManager.UpdateTagToList(tuple.Item1.HandlerId, valueParsedToUInt32, tuple.Item3);

                                break;
                            case DataType.Int32:
                                int valueParsedToInt32 = 0;
                                if (tuple.Item2 != null)
                                    int.TryParse(tuple.Item2.ToString(), out valueParsedToInt32);
                                WtOpCsvrManager.UpdateTagToList(tuple.Item1.HandlerId, valueParsedToInt32, tuple.Item3);

                                break;
                            // float and double parse with the thread's current culture, so the
                            // decimal separator in the text must match it.
                            case DataType.Float:
                                float valueParsedToFloat = 0;
                                if (tuple.Item2 != null)
                                    float.TryParse(tuple.Item2.ToString(), out valueParsedToFloat);
                                WtOpCsvrManager.UpdateTagToList(tuple.Item1.HandlerId, valueParsedToFloat, tuple.Item3);

                                break;
                            case DataType.UInt64:
                            case DataType.Bcd64:
                            case DataType.Hex64:
                            case DataType.Binary64:
                                ulong valueParsedToUInt64 = 0;
                                if (tuple.Item2 != null)
                                    ulong.TryParse(tuple.Item2.ToString(), out valueParsedToUInt64);
                                WtOpCsvrManager.UpdateTagToList(tuple.Item1.HandlerId, valueParsedToUInt64, tuple.Item3);

                                break;
                            case DataType.Int64:
                                long valueParsedToInt64 = 0;
                                if (tuple.Item2 != null)
                                    long.TryParse(tuple.Item2.ToString(), out valueParsedToInt64);
                                WtOpCsvrManager.UpdateTagToList(tuple.Item1.HandlerId, valueParsedToInt64, tuple.Item3);

                                break;
                            case DataType.Double:
                                double valueParsedToDouble = 0;
                                if (tuple.Item2 != null)
                                    double.TryParse(tuple.Item2.ToString(), out valueParsedToDouble);
                                WtOpCsvrManager.UpdateTagToList(tuple.Item1.HandlerId, valueParsedToDouble, tuple.Item3);

                                break;
                            case DataType.Text:
                                WtOpCsvrManager.UpdateTagToList(tuple.Item1.HandlerId, tuple.Item2?.ToString() ?? "",
                                    tuple.Item3);

                                break;
                            // Unlisted data types are skipped and keep their last OPC value.
                            default:
                                break;
                        }
                    }

                    // Skipped when a call above throws; the exception is logged and the updates
                    // taken in this pass are not retried.
                    WtOpCsvrManager.EndUpdateTags();
                }
                catch (Exception e)
                {
                    logManager.WriteException(e);
                }
            }
        }

        /// <summary>
        /// Guards tagEntityDictionary between TagBatchUpdateEvent and DealRefreshTag.
        /// </summary>
        private readonly object eventLocker;
        /// <summary>
        /// Guards creation of SignalR clients and accessors in ProcessSignalrClient.
        /// </summary>
        private readonly object accessorLocker;

        /// <summary>
        /// Merges a batch into the pending dictionary by OPC handle, so the newest value per tag
        /// wins. If two batches give handle 7 the values 1 and then 2 before the worker wakes, only
        /// 2 is published.
        /// </summary>
        [SecurityCritical]
        [HandleProcessCorruptedStateExceptions]
        private void TagBatchUpdateEvent(IList<Tuple<TagEntity, object, ushort>> tuples)
        {
            lock (eventLocker)
            {
                foreach (var tuple in tuples)
                {
                    tagEntityDictionary[tuple.Item1.HandlerId] = tuple;
                }

                // One signal per batch. The worker takes the dictionary under the same lock, so it
                // sees either none or all of this batch.
                workSignal.Set();
            }
        }


        /// <summary>
        /// Handler for box connection changes from a SignalR client. Boxes not in the cache are
        /// ignored. For the others it may restart collection, marks tags disconnected where needed
        /// and stores the new state.
        /// </summary>
        public void ClientBoxConnectionStateChangeEvent(IList<BoxConnectionStateItem> items)
        {
            try
            {
                foreach (var item in items)
                {
                    var boxId = item.BoxUid;
                    var dbBox = fBoxCacheManager.GetFBoxEntityByBoxUid(item.BoxUid);
                    if (dbBox!=null)
                    {
                        var state = item.NewState;
                        var boxState = dbBox.State;
                        // Skipped only when both the cached and the new state are Connected or
                        // TimedOut. Connected to TimedOut therefore only updates the stored state,
                        // while Disconnected to Connected logs and requests collection.
                        if ((boxState != BoxConnectionState.Connected && boxState != BoxConnectionState.TimedOut) || (item.NewState != BoxConnectionState.Connected && item.NewState != BoxConnectionState.TimedOut))
                        {
                            logManager.WriteLog($"设备{dbBox.BoxNo}更新状态为{GetDescription(state)}");
                            var cachedTag = fBoxCacheManager.GetFBoxEntityByBoxUid(item.BoxUid);
                            if (cachedTag==null)
                            {
                                // Returns from the whole handler, so later items in the list are
                                // not processed.
                                return;
                            }
                            // A missing ApiUrl key throws here; the outer catch logs it and the
                            // remaining items are skipped.
                            var accessor = boxServerAccessorDictionary[cachedTag.ApiUrl];

                            if (accessor == null)
                            {
                                // Skips this item entirely, including the disconnect marking and
                                // the state update below.
                                continue;
                            }

                            logManager.WriteLog($"下发设备数据采集指令");
                            // Only a change to Connected asks the server to restart collection on the
                            // box. The trailing 1 is passed to CallServer as given.
                            if (item.NewState == BoxConnectionState.Connected)
                            {
                                var response = accessor.CallServer(boxProcessHelper.StartDmonOnBox,
                                    new StartDmonOnBoxArgs() { BoxId = cachedTag.BoxId }, 1).Result;

                                if (response.StatusCode == HttpStatusCode.NotFound)
                                {
                                    logManager.WriteLog($"对应的设备{boxId}不存在");
                                }

                            }
                        }
                        // Undetermined and Disconnected boxes get their tags marked as disconnected,
                        // whether or not the branch above ran.
                        if (state == BoxConnectionState.Undetermined || state == BoxConnectionState.Disconnected)
                        {
                            tagEntityCache.UpdateTagValueBoxDisConnect(item.BoxUid);
                        }
                        // Stored last, so the next event for this box compares against this state.
                        fBoxCacheManager.UpdateFBoxState(item.BoxUid,state);
                    }
                }
            }
            catch (Exception e)
            {
                logManager.WriteLog($"发生错误#2600#{e}");
            }
        }

        /// <summary>
        /// Handler for value pushes from a SignalR client. It passes the session id, the monitor
        /// list and the box id to the tag cache.
        /// </summary>
        private void UpdateMonitorValueEvent(UpdateMonitorValueArgs updateMonitorValueArgs)
        {
            var boxSession = updateMonitorValueArgs.BoxSessionId;
            var monitorEntities = updateMonitorValueArgs.DMonList;
            fBoxCacheManager.GetConnectionState(updateMonitorValueArgs.BoxId);

            tagEntityCache.UpdateTagValue(boxSession, monitorEntities, updateMonitorValueArgs.BoxId);
        }

        /// <summary>
        /// Raised with a null sender from WriteNotificationCallback and with this controller as
        /// sender from OnSignalRMessage.
        /// </summary>
        public event EventHandler<CustomerMessage> OnMessageEvent;

        protected virtual void OnSignalRMessage(CustomerMessage e)
        {
            OnMessageEvent?.Invoke(this, e);
        }

        /// <summary>
        /// Fetches all box groups from the main server, blocking on both the call and the body
        /// read. It caches each group and each registered box with its API and SignalR addresses.
        /// Any failure, including a null deserialised list, is logged and ends the load with what
        /// was cached so far.
        /// </summary>
        private void LoadBoxGroups()
        {
            try
            {
                logManager.WriteLog($"获取设备分组信息");
                var content = mainBoxServerAccessor.CallServer(boxProcessHelper.GetBoxGroup, new GetBoxGroupArgs()).Result
                    .Content.ReadAsStringAsync().Result;
                var boxGroups = JsonConvert.DeserializeObject<IList<BoxGroup>>(content);
                foreach (var boxGroup in boxGroups)
                {
                    fBoxCacheManager.AddOrUpdateFBoxGroupEntity(new FBoxGroupEntity()
                    {
                        GroupId = boxGroup.Id,
                        GroupName = boxGroup.Name
                    });

                    foreach (var registration in boxGroup.BoxRegistrations)
                    {
                        var boxRegId = registration.Id;
                        // Registrations without a box or a communication server are skipped, so
                        // such boxes get no client, accessor or tags.
                        if (registration.Box?.CommServer == null)
                            continue;
                        var boxUid = registration.Box.Uid;
                        var connectionState = registration.Box.ConnectionState;

                        fBoxCacheManager.AddOrUpdateFBoxEntity(new FBoxEntity()
                        {
                            BoxNo = registration.Box.BoxNo,
                            Alias = registration.Alias,
                            ApiUrl = registration.Box.CommServer.ApiBaseUrl,
                            BoxGroupId = boxGroup.Id,
                            BoxRegId = boxRegId,
                            BoxId = boxUid,
                            SignalRUrl = registration.Box.CommServer.SignalrUrl,
                            State = connectionState
                        });
                    }
                }
            }
            catch (Exception e)
            {
                logManager.WriteLog($"获取设备分组信息失败:{e}");
            }
        }

        /// <summary>
        /// Keeps one SignalR client per SignalR address and one accessor per API address, under
        /// accessorLocker so concurrent calls cannot add the same key twice. A box with a null
        /// SignalRUrl still gets an accessor; a null ApiUrl makes ContainsKey throw
        /// ArgumentNullException to the caller.
        /// </summary>
        private void ProcessSignalrClient(FBoxEntity boxEntity)
        {
            lock (accessorLocker)
            {
                if (boxEntity.SignalRUrl != null && !boxServerSignalrClientDictionary.ContainsKey(boxEntity.SignalRUrl))
                {
                    var boxServerSignalrClient =
                        new BoxServerSignalrClient(boxEntity.SignalRUrl, tokenManager, clientId);

                    // All handlers are attached before Initialize and StartConnection, so events
                    // raised while connecting already reach this controller.
                    boxServerSignalrClient.DMonUpdateValueEvent += UpdateMonitorValueEvent;
                    boxServerSignalrClient.SignalRDisconnectEvent += BoxSignalRDisconnected;
                    boxServerSignalrClient.BoxConnectionStateChangeEvent += ClientBoxConnectionStateChangeEvent;
                    boxServerSignalrClient.ServerInitialzeEvent += FboxSignalrUrlUpdateEvent;
                    boxServerSignalrClient.SignalRConnectedEvent += SignalRConnected;
                    boxServerSignalrClient.Initialize();
                    boxServerSignalrClient.StartConnection();
                    logManager.WriteLog(
                        $"BoxID:{boxEntity.BoxId}--信号地址:{boxEntity.SignalRUrl}");

                    // Added after the connection has started; the lock keeps another call from
                    // treating the address as absent meanwhile.
                    boxServerSignalrClientDictionary.Add(boxEntity.SignalRUrl, boxServerSignalrClient);
                }

                if (!boxServerAccessorDictionary.ContainsKey(boxEntity.ApiUrl))
                {
                    var boxServerAccessor =
                        new BoxServerAccessor(
                            tokenManager,
                            boxEntity.ApiUrl,
                            clientId,
                            logManager,
                            tokenManager.AccessToken);
                    boxServerAccessorDictionary.Add(boxEntity.ApiUrl, boxServerAccessor);
                }
            }
        }

        /// <summary>
        /// Only logs the reported state.
        /// </summary>
        private void SignalRConnected(FBoxDataServer.Services.SignalRState state)
        {
            logManager.WriteLog($"信号连接回调:{state}");
        }

        /// <summary>
        /// Queues the address that has just been initialised and wakes ScanTank to load that
        /// server's boxes; servers initialised together are all loaded.
        /// </summary>
        private void FboxSignalrUrlUpdateEvent(string str)
        {
            signalRUrls.Enqueue(str);
            tankScanEnable.Set();
            logManager.WriteLog($"信号服务器{str}初始化完成");
        }

        /// <summary>
        /// Handler for a lost SignalR connection. It finds every cached box that uses that SignalR
        /// address and reports them to the tag cache in one call. With no such box nothing is sent,
        /// and failures are logged.
        /// </summary>
        private void BoxSignalRDisconnected(string str)
        {
            try
            {
                var boxIds = fBoxCacheManager.GetBoxEntityBySignalRUrl(str).Select(x=>x.BoxId).ToArray();
                if(boxIds.Length<=0)
                    return;
                tagEntityCache.SignalRDisconnect(boxIds);
            }
            catch (Exception e)
            {
                logManager.WriteLog($"发生异常#2600#{e}");
            }
        }

        /// <summary>
        /// Pending batch updates keyed by OPC handle, each holding the tag, raw value and quality;
        /// guarded by eventLocker.
        /// </summary>
        private readonly Dictionary<uint, Tuple<TagEntity, object, ushort>> tagEntityDictionary = new Dictionary<uint, Tuple<TagEntity, object, ushort>>();
    }
}
