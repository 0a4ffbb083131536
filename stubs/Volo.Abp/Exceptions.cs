// Stand-in for ABP (Volo.Abp): exceptions, remote service attribute, async helper and ABP's extension helpers.
using System.Linq.Expressions;
using Microsoft.Extensions.Logging;

namespace Volo.Abp
{
    public class AbpException : Exception
    {
        public AbpException(string message = null, Exception innerException = null) : base(message, innerException)
        {
        }
    }

    public class UserFriendlyException : AbpException
    {
        public string Code { get; set; }

        public UserFriendlyException(string message, string code = null, Exception innerException = null)
            : base(message, innerException)
        {
            Code = code;
        }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Interface)]
    public class RemoteServiceAttribute : Attribute
    {
        public bool IsEnabled { get; }

        public RemoteServiceAttribute(bool isEnabled = true)
        {
            IsEnabled = isEnabled;
        }
    }
}

namespace Volo.Abp.Threading
{
    public static class AsyncHelper
    {
        /// <summary>
        /// Blocks on a thread-pool task started by Task.Run, whereas ABP runs the function inside
        /// its own synchronous async context.
        /// </summary>
        public static TResult RunSync<TResult>(Func<Task<TResult>> func) => Task.Run(func).GetAwaiter().GetResult();
    }
}

namespace System
{
    public static class AbpStringExtensions
    {
        public static bool IsNullOrEmpty(this string str) => string.IsNullOrEmpty(str);

        public static bool IsNullOrWhiteSpace(this string str) => string.IsNullOrWhiteSpace(str);
    }
}

namespace System.Collections.Generic
{
    public static class AbpCollectionExtensions
    {
        public static bool IsNullOrEmpty<T>(this ICollection<T> source) => source == null || source.Count <= 0;

        public static string JoinAsString<T>(this IEnumerable<T> source, string separator) => string.Join(separator, source);
    }
}

namespace System.Linq
{
    public static class AbpQueryableExtensions
    {
        public static IQueryable<T> WhereIf<T>(this IQueryable<T> query, bool condition, Expression<Func<T, bool>> predicate)
        {
            return condition ? query.Where(predicate) : query;
        }
    }
}

namespace Microsoft.Extensions.Logging
{
    public static class AbpLoggerExtensions
    {
        public static void LogException(this ILogger logger, Exception ex) => logger.LogError(ex, ex.Message);
    }
}
