/*
 * Holds the forwarding rules read from configuration: entries matched by Pattern, plus an optional
 * entry without a pattern that serves as Fallback.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Generic;
using System.Net.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace MileZo.DevProxies
{
    public class DevProxySetting
    {
        public DevProxySetting()
        {
            ForwardConfigs = new List<RunningSettingForwardConfigItem>();
        }

        public List<RunningSettingForwardConfigItem> ForwardConfigs { get; set; }


        /// <summary>
        /// 兜底
        /// </summary>

        public RunningSettingForwardConfigItem Fallback { get; set; }


        /// <summary>
        /// Forwarding is on when at least one pattern entry exists or Fallback is set. With an
        /// empty list and a null Fallback, AddDevProxy registers no HttpClient and UseDevProxy adds
        /// no middleware.
        /// </summary>
        public bool IsEnable => ForwardConfigs.Any() || Fallback != null;
    }

    public class RunningSettingForwardConfigItem
    {
        /// <summary>
        /// 转发的路径,正则表达式 路由的相对路径
        /// </summary>
        public string Pattern { get; set; }

        /// <summary>
        /// 转发的类型
        /// </summary>
        public ForwardType Type { get; set; }


        /// <summary>
        /// 转发的主机列表
        /// </summary>
        public string ForwardHost { get; set; }
    }
}
