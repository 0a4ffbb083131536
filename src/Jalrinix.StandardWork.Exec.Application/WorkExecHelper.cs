/*
 * String helper that turns a comma-separated list of user ids into Guids.
 */
namespace Jalrinix.StandardWork.Exec;

public static class WorkExecHelper
{
    public const char UserIdSplitChar = ',';

    /// <summary>
    /// 用户id解析
    /// </summary>
    public static IList<Guid> ParseUserIds(this string userIds)
    {
        if (userIds.IsNullOrWhiteSpace())
        {
            return new List<Guid>();
        }

        // Unparsable and empty-Guid entries are dropped, so "{id}, abc," yields one Guid.
        return userIds.Split(UserIdSplitChar).Select(x => Guid.TryParse(x.Trim(), out var id) ? id : Guid.Empty)
            .Where(x => x != Guid.Empty).ToList();
    }
}
