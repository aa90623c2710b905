/*
 * Wraps calls to a remote HTTP API for box groups, boxes, Dmon monitors, OPC start and monitor
 * value writes, using an HttpClient the caller supplies. Each method builds a path or JSON body
 * from its args object and returns the un-awaited request task, so the caller owns the client, its
 * BaseAddress, awaiting and reading the response. The classes after the helper carry the ids
 * placed into the paths and the fields of the write body.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using NewLife.Log;
using Newtonsoft.Json;

namespace FBoxDataServer.Services
{
    public class BoxProcessHelper
    {

        /// <summary>
        /// The args are not read; the path is fixed and resolved against the client's BaseAddress.
        /// </summary>
        public Task<HttpResponseMessage> GetBoxGroup(HttpClient httpClient, FBoxArgs.GetBoxGroupArgs args)
        {
            return httpClient.GetAsync("/api/boxs/group");
        }


        public Task<HttpResponseMessage> GetBoxGrpByGrpId(HttpClient httpClient, GetBoxGrpByIdArgs args)
        {
            if (args == null)
            {
                throw new ArgumentNullException($"{nameof(args)} 不能为空");
            }


            // This path has no leading slash, so it resolves under the BaseAddress path, while the
            // other paths resolve from its root; the two agree only when BaseAddress has no path
            // below the root.
            return httpClient.GetAsync($"api/boxs/group/{args.GrpId}");
        }


        public Task<HttpResponseMessage> GetDmonByBoxId(HttpClient httpClient, GetDmonByBoxIdArgs args)
        {
            if (args == null)
            {
                throw new ArgumentNullException($"{nameof(args)} 不能为空");
            }

            return httpClient.GetAsync($"/api/Dmon/box/{args.BoxId}");
        }


        public Task<HttpResponseMessage> GetBoxByBoxRegId(HttpClient httpClient, GetBoxByRegIdArgs args)
        {

            if (args == null)
            {
                throw new ArgumentNullException($"{nameof(args)} 不能为空");
            }

            // RegId is an int, so this path takes only 32-bit ids, unlike the long ids of the
            // other lookups.
            return httpClient.GetAsync($"/api/boxs/reg/{args.RegId}");
        }


        public Task<HttpResponseMessage> StartOpc(HttpClient httpClient, StartOpcArgs args)
        {

            // Serializing an empty list always yields the body "[]", whatever args holds.
            var content = JsonConvert.SerializeObject(new List<long>());

            return httpClient.PostAsync("/api/shell/OPC/Start", new StringContent(content, Encoding.UTF8, "application/json"));
        }

        public Task<HttpResponseMessage> StartDmonOnBox(HttpClient httpClient, StartDmonOnBoxArgs args)
        {
            // No null check here: null args throws NullReferenceException while building the path,
            // and the POST is sent with no body.
            return httpClient.PostAsync($"/api/Shell/Dmon/{args.BoxId}", null);
        }


        public Task<HttpResponseMessage> GetDmonDef(HttpClient httpClient, GetDmonDefArgs args)
        {
            if (args == null)
            {
                throw new ArgumentNullException($"{nameof(args)} 不能为空");
            }

            return httpClient.GetAsync($"/api/Dmon/{args.DmonUid}");
        }


        public Task<HttpResponseMessage> GetDmonGrp(HttpClient httpClient, GetDmonGrpArgs args)
        {
            if (args == null)
            {
                throw new ArgumentNullException($"{nameof(args)} 不能为空");
            }

            return httpClient.GetAsync($"/api/Dmon/group/{args.DmonGrpId}");
        }

        public Task<HttpResponseMessage> WriteValue(HttpClient httpClient, WriteDmonValueArgs args)
        {
            if (args == null)
            {
                throw new ArgumentNullException($"{nameof(args)} 不能为空");
            }


            // Only id, value and type go into the body, e.g. {"id":5,"value":1,"type":...}; Ct is
            // skipped by JsonIgnore.
            var json = JsonConvert.SerializeObject(args);


            // If Ct is cancelled before the response arrives, the task ends with an
            // OperationCanceledException.
            return httpClient.PostAsync("/api/Shell/Dmon/write", new StringContent(json, Encoding.UTF8, "application/json"), args.Ct);
        }
    }



    /// <summary>
    /// Value is an object, so Json.NET writes it according to its runtime type, such as a number,
    /// string or boolean.
    /// </summary>
    public class WriteDmonValueArgs
    {
        /// <summary>
        /// 设备Id
        /// </summary>
        [JsonProperty("id")]
        public long Id { get; set; }

        /// <summary>
        /// 写入的值
        /// </summary>
        [JsonProperty("value")]
        public Object Value { get; set; }

        /// <summary>
        /// 指令类型
        /// </summary>
        [JsonProperty("type")]
        public DMonWriteValueType Type { get; set; }

        /// <summary>
        /// This token is handed to PostAsync so a pending write can be cancelled; it is not part
        /// of the request body.
        /// </summary>
        [JsonIgnore]
        public System.Threading.CancellationToken Ct { get; set; }
    }

    public class GetDmonGrpArgs
    {
        /// <summary>
        /// 设备组Id
        /// </summary>
        public long DmonGrpId { get; set; }
    }

    public class GetDmonDefArgs
    {

        /// <summary>
        /// 监视器ID
        /// </summary>
        public long DmonUid { get; set; }
    }

    public class StartDmonOnBoxArgs
    {

        /// <summary>
        /// 盒子Id
        /// </summary>
        public long BoxId { get; set; }
    }

    /// <summary>
    /// Has no members; StartOpc does not read it.
    /// </summary>
    public class StartOpcArgs
    {
    }



    public class GetBoxByRegIdArgs
    {

        /// <summary>
        /// 设备Id
        /// </summary>
        public int RegId { get; set; }
    }


    public class GetDmonByBoxIdArgs
    {
        /// <summary>
        /// 设备Id
        /// </summary>
        public long BoxId { get; set; }

    }



    /// <summary>
    /// GrpId is placed into the group lookup path.
    /// </summary>
    public class GetBoxGrpByIdArgs
    {
        /// <summary>
        /// 设备组Id
        /// </summary>
        public long GrpId { get; set; }
    }

}
