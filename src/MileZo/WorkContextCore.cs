/*
 * Defines a work context that carries an id and name, a service provider and mapper, two item
 * dictionaries, the identity and log id, culture and time zone settings, and an optional Activity.
 * IWorkContextCore exposes most of these read-only; only TempItems and the culture and time zone
 * settings have setters, and the name changes through SetName. IWorkContextCoreSetter extends it
 * with setter methods for the log id, identity, culture and time zone.
 */
using MileZo.ModelMapper;
using MileZo.WorkContexts;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;

namespace MileZo
{
    public interface IWorkContextCore
    {
        string ContextId { get; }

        string ContextName { get; }

        /// <summary>
        /// ServiceProvider
        /// </summary>
        IServiceProvider ServiceProvider { get; }

        IMapper Mapper { get; }

        /// <summary>
        /// 字典，用于临时存储数据
        /// </summary>
        IDictionary<object, object> Items { get; }

        /// <summary>
        /// 字典，用于临时存储数据  （注意：线程不安全）
        /// </summary>
        IDictionary<object, object> TempItems { get; set; }

        /// <summary>
        /// 当前登录用户 （注意：线程不安全）
        /// </summary>
        IIdentityInfo Identity { get; }

        /// <summary>
        /// 打印日志的TransId，可根据需求进行自定义的赋值
        /// </summary>
        string LogTransId { get; }

        /// <summary>
        /// 本地区域设置 （注意：线程不安全）
        /// </summary>
        IWorkContextCultureInfo WorkContextCultureInfo { get; set; }

        /// <summary>
        /// 本地时区设置 （注意：线程不安全）
        /// </summary>
        IWorkContextTimeZoneInfo WorkContextTimeZoneInfo { get; set; }

        /// <summary>
        /// 格式化信息
        /// </summary>
        CultureInfo CultureInfo { get; }

        /// <summary>
        /// 时区信息
        /// </summary>
        TimeZoneInfo TimeZoneInfo { get; }

        /// <summary>
        /// Nullable, so a context can exist without an Activity.
        /// </summary>
        Activity? Activity { get; }

        void DisposeContext();

        void SetName(string workContextName);
    }

    /// <summary>
    /// Callers that hold only IWorkContextCore cannot change the log id or identity; they need this
    /// interface.
    /// </summary>
    public interface IWorkContextCoreSetter : IWorkContextCore
    {
        void SetLogTransId(string logTransId);

        void SetIdentity(IIdentityInfo identity);

        void SetCultureInfo(IWorkContextCultureInfo culture);

        void SetTimeZone(IWorkContextTimeZoneInfo timeZone);
    }
}
