/*
 * Declares a contract whose implementers expose one read-only integer named Order.
 */
using Autofac;
using AutoMapper;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace MileZo
{
    #region - Dependency Injection -

    public interface IApplicationConfigOrder
    {
        /// <summary>
        /// The interface sets no range, default or uniqueness rule for this value.
        /// </summary>
        int Order { get; }
    }
    #endregion
}
