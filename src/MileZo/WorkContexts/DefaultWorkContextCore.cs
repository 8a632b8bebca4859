/*
 * Holds the state of one unit of work: a set-once service provider, an Items bag, identity, log
 * transaction id, culture, time zone, name and a tracing Activity. Culture and time zone are
 * stored as plain descriptors and turned into CultureInfo and TimeZoneInfo on every read. Mapper
 * resolves IMapper from the service provider on each read and throws when no provider is set. The
 * factory creates instances with the parameterless constructor and then calls SetServiceProvider,
 * and SetName also reports the rename to WorkContextTraceTable.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using Microsoft.Extensions.DependencyInjection;
using MileZo.ModelMapper;
using MileZo.WorkContexts.Extensions;
using MileZo.WorkContexts.WorkContextProperties;

namespace MileZo.WorkContexts
{
    public class DefaultWorkContextCore : IWorkContextCore, IWorkContextCoreSetter
    {
        // WorkContext模型不是依赖于使用方应用场景类型，是由框架LocalContext初始化时完成创建。
        // WorkContext访问必须在同一ServiceScope中进行访问，有特定或指定Scope的必须单独注入做。
        public string ContextId { get; }
        // 如root Contex则是framework-scope的ServiceProvider
        public IServiceProvider ServiceProvider { get; private set; }
        // IMapper为Transient模型，初始化时绑定框架内部ServiceProvider
        public IMapper Mapper =>
            ServiceProvider?.GetRequiredService<IMapper>() ?? throw new ApplicationException("未能正确解析IMapper对象");

        /// <summary>
        /// Starts as a ConcurrentDictionary; the public setter lets the factory swap in a copy of a
        /// parent's items.
        /// </summary>
        public IDictionary<object, object> Items { get; set; }

        #region working info
        /// <summary>
        /// 工作相关
        /// </summary>
        public IDictionary<object, object> TempItems { get; set; }

        /// <summary>
        /// 身份
        /// </summary>
        public IIdentityInfo Identity { get; set; }

        /// <summary>
        /// 日志所在事务Id
        /// </summary>
        public string LogTransId { get; set; }

        /// <summary>
        /// 文化
        /// </summary>
        public IWorkContextCultureInfo WorkContextCultureInfo { get; set; }
        /// <summary>
        /// 时区
        /// </summary>
        public IWorkContextTimeZoneInfo WorkContextTimeZoneInfo { get; set; }

        /// <summary>
        /// 工作上下文名称
        /// </summary>
        public string ContextName { get; set; }

        /// <summary>
        /// 提供语言文化, 默认与当前线程相同
        /// </summary>
        public CultureInfo CultureInfo => WorkContextCultureInfo.Name == null
            ? CultureInfo.GetCultureInfo(WorkContextCultureInfo.Lcid)
            : CultureInfo.GetCultureInfo(WorkContextCultureInfo.Name);

        /// <summary>
        /// 提供当前Time Zone, 默认与当前线程相同
        /// </summary>
        public TimeZoneInfo TimeZoneInfo => TimeZoneInfo.FindSystemTimeZoneById(WorkContextTimeZoneInfo.TimeZoneId);

        /// <summary>
        /// 工作上下文的Activity对象，仅用于分布式追踪等支撑工作
        /// </summary>
        public Activity Activity { get; set; }

        #endregion

        /// <summary>
        /// Captures the creating thread's culture and the machine's local time zone as defaults;
        /// TempItems stays null here and is assigned by the factory.
        /// </summary>
        public DefaultWorkContextCore()
        {
            ContextId = Guid.NewGuid().ToString();

            Items = new ConcurrentDictionary<object, object>();

            Identity = new WorkContextIdentityInfo();
            // The CultureInfo and TimeZoneInfo getters resolve Name (or Lcid) and TimeZoneId on
            // every read; Name, since cultures without a locale id share one placeholder Lcid.
            // The values set by SetCultureInfo and SetTimeZone must not be null, or those getters
            // throw.
            WorkContextCultureInfo = new WorkContextCultureInfo()
            {
                Name = System.Threading.Thread.CurrentThread.CurrentCulture.Name,
                Lcid = System.Threading.Thread.CurrentThread.CurrentCulture.LCID
            };
            WorkContextTimeZoneInfo = new WorkContextTimeZoneInfo()
            {
                StandardName = TimeZoneInfo.Local.StandardName,
                TimeZoneId = TimeZoneInfo.Local.Id
            };
        }

        /// <summary>
        /// Assigns ServiceProvider directly after the default constructor, bypassing the set-once
        /// check; a later SetServiceProvider call then throws if the value given here was non-null.
        /// </summary>
        protected DefaultWorkContextCore(IServiceProvider serviceProvider)
            : this()
        {
            ServiceProvider = serviceProvider;
        }

        public void SetServiceProvider(IServiceProvider serviceProvider)
        {
            // Set-once: a second call throws even with the same provider, and a null argument
            // throws ArgumentNullException while leaving the property unset.
            if (ServiceProvider != null)
            {
                throw new Exception("ServiceProvider already set, don't allow set agagin");
            }

            ServiceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
        }

        public virtual void DisposeContext()
        {
            // For contexts built by the factory, Items is this context's own dictionary with any
            // inherited entries copied in, so clearing it leaves the parent's Items untouched.
            Items.Clear();

            // 工作上下文持有的Activity对象，但未启动分布式追踪类活动时，执行StartActivity()直接返回null
            Activity?.Dispose(); // 可能已被清空null
        }

        // ILogTransContext
        public void SetLogTransId(string logTransId)
        {
            LogTransId = logTransId;
        }

        // IIdentityContext
        public void SetIdentity(IIdentityInfo identity)
        {
            // Copies into the existing Identity object instead of replacing the reference, so
            // anything already holding that object sees the new values.
            Identity.SetFrom(identity);
        }

        // IWorkContextCultureTime
        public void SetCultureInfo(IWorkContextCultureInfo culture)
        {
            // Replaces the descriptor, and the CultureInfo getter resolves the new one on its next
            // read.
            WorkContextCultureInfo = culture;
        }

        public void SetTimeZone(IWorkContextTimeZoneInfo timeZone)
        {
            WorkContextTimeZoneInfo = timeZone;
        }

        // IWorkContextName
        public void SetName(string workContextName)
        {
            ContextName = workContextName;
            // Called after the assignment, so the context passed in already carries the new name.
            WorkContextTraceTable.Instance.WorkContextChangeName(this);
        }
    }
}
