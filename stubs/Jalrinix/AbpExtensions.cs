// Stand-in for Jalrinix.AbpExtensions (the maker's library): error codes, users over the stand-in data, current app, Excel export, string helpers.
using Jalrinix.AbpExtensions.Dtos;
using Jalrinix.StandIn;
using Microsoft.AspNetCore.Http;
using OfficeOpenXml;
using Volo.Abp;
using Volo.Abp.DependencyInjection;

namespace Jalrinix.AbpExtensions.ErrorCodes
{
    public class ErrorCodeInfo
    {
        public string Code { get; }
        public string Message { get; }

        public ErrorCodeInfo(string code, string message)
        {
            Code = code;
            Message = message;
        }
    }

    public class JalrizoUserFriendlyException : UserFriendlyException
    {
        public JalrizoUserFriendlyException(ErrorCodeInfo error) : base(error.Message, error.Code)
        {
        }
    }
}

namespace Jalrinix.AbpExtensions.Users
{
    public class UserDto
    {
        public Guid Id { get; set; }
        public string UserName { get; set; }
        public string Name { get; set; }
        public Guid? TenantId { get; set; }
    }

    public static class UserDtoExtensions
    {
        public static string GetUserDisplay(this UserDto user) => user.Name.IsNullOrWhiteSpace() ? user.UserName : user.Name;
    }
}

namespace Jalrinix.AbpExtensions.Users.Mapping
{
    public interface IUserMapper
    {
        Task<UserDto> MapByIdAsync(Guid id);
        Task<List<UserDto>> MapByIdsAsync(params Guid[] ids);
    }

    public class UserMapper : IUserMapper, ISingletonDependency
    {
        private readonly StandInData _data;

        public UserMapper(StandInData data)
        {
            _data = data;
        }

        public Task<UserDto> MapByIdAsync(Guid id) => Task.FromResult(_data.Users.FirstOrDefault(x => x.Id == id));

        public Task<List<UserDto>> MapByIdsAsync(params Guid[] ids) => Task.FromResult(_data.Users.Where(x => ids.Contains(x.Id)).ToList());
    }
}

namespace Jalrinix.AbpExtensions.AppUser
{
    public interface ICurrentApp
    {
        string Id { get; }
    }

    public class CurrentApp : ICurrentApp, ITransientDependency
    {
        private readonly IHttpContextAccessor _httpContextAccessor;

        public CurrentApp(IHttpContextAccessor httpContextAccessor)
        {
            _httpContextAccessor = httpContextAccessor;
        }

        public string Id => _httpContextAccessor.HttpContext?.Request.Headers["X-App-Id"].FirstOrDefault();
    }
}

namespace Jalrinix.AbpExtensions.Dtos
{
    public class FileDto
    {
        public string FileName { get; set; }
        public string FileType { get; set; }
        public byte[] Content { get; set; }
    }
}

namespace Jalrinix.AbpExtensions.EpPlus
{
    public class ExcelColumn<T>
    {
        public string Header { get; }
        public Func<T, object> Value { get; }

        public ExcelColumn(string header, Func<T, object> value)
        {
            Header = header;
            Value = value;
        }
    }

    public abstract class ExcelDesc<T>
    {
        public abstract IEnumerable<ExcelColumn<T>> GetColumns();
    }

    public interface IEpPlusExcelExporter
    {
        FileDto ExportToFile<T>(string fileName, string sheetName, List<T> items, ExcelDesc<T> description);
    }

    public class EpPlusExcelExporter : IEpPlusExcelExporter, ITransientDependency
    {
        public FileDto ExportToFile<T>(string fileName, string sheetName, List<T> items, ExcelDesc<T> description)
        {
            var columns = description.GetColumns().ToList();
            using var package = new ExcelPackage();
            var sheet = package.Workbook.Worksheets.Add(sheetName);
            for (var c = 0; c < columns.Count; c++)
            {
                sheet.Cells[1, c + 1].Value = columns[c].Header;
                for (var r = 0; r < items.Count; r++)
                {
                    var value = columns[c].Value(items[r]);
                    sheet.Cells[r + 2, c + 1].Value = value is DateTime or string or null || value.GetType().IsPrimitive ? value : value.ToString();
                }
            }

            return new FileDto
            {
                FileName = fileName,
                FileType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                Content = package.GetAsByteArray()
            };
        }
    }
}

namespace System
{
    public static class JalrinixStringExtensions
    {
        public static string[] UnJoinToArray(this string str, char separator)
        {
            return str.IsNullOrWhiteSpace() ? Array.Empty<string>() : str.Split(separator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }
    }
}

namespace Jalrinix.Common.Abstractions.SeverityLevels
{
    public enum ImportanceLevel
    {
        Normal = 0,
        Unqualified = 1,
        Serious = 2,
        Critical = 3
    }

    public static class ImportanceLevelExtensions
    {
        public static ImportanceLevel ParseImportanceLevel(this string level)
        {
            if (int.TryParse(level, out var number))
            {
                return (ImportanceLevel)number;
            }

            return Enum.TryParse<ImportanceLevel>(level, true, out var parsed) ? parsed : ImportanceLevel.Normal;
        }
    }
}

namespace Jalrinix.Utility.Date
{
    public static class DateTimeExtensions
    {
        public static DateTime ToEnd(this DateTime date) => date.Date.AddDays(1).AddTicks(-1);
    }
}
