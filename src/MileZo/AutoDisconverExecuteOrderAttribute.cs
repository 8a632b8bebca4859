using System;

namespace MileZo
{
    /// <summary>
    /// Omitting this attribute, or Order, leaves execution order at DefaultOrder.
    /// </summary>
    public class AutoDisconverExecuteOrderAttribute : Attribute
    {
        /// <summary>
        /// Plain int; lower-vs-higher ordering is not decided here.
        /// </summary>
        public const int DefaultOrder = 999;

        /// <summary>
        /// Get or set order of execution<br/>
        /// <br/>
        /// 获取或设置执行顺序
        /// </summary>
        public int Order { get; set; } = DefaultOrder;
    }
}
