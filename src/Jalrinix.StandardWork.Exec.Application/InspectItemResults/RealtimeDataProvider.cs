/*
 * Supplies a string value for a device and inspect item. GetAsync awaits an already-completed task
 * and returns an empty string for any pair of identifiers, logging any caught exception rather
 * than rethrowing it.
 */
using System;
using System.Threading.Tasks;
using Jalrinix.DataOpening;
using Jalrinix.StandardWork.Exec.InspectItem;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Timing;

namespace Jalrinix.StandardWork.Exec.InspectItemResults
{
    public class RealtimeDataProvider : IRealtimeDataProvider, ITransientDependency
    {

        public ILogger<RealtimeDataProvider> Logger { get; set; }
        private readonly IDataLookupAppService _dataLookupAppService;
        public RealtimeDataProvider(IDataLookupAppService dataLookupAppService)
        {
            _dataLookupAppService = dataLookupAppService;
            // Defaulting to the null logger keeps Logger non-null, so log calls are discarded
            // until a real logger is assigned to the property.
            Logger = NullLogger<RealtimeDataProvider>.Instance;
        }

        public async Task<string> GetAsync(Guid deviceId, Guid inspectItemId)
        {

            try
            {
             
                await Task.CompletedTask;
            }
            catch (Exception ex)
            {
                Logger.LogInformation("TagId Exception-->:");
                Logger.LogException(ex);
            }


            // Reached both after the try succeeds and after a logged exception, so callers get an
            // empty string either way.
            return string.Empty;
        }
    }
}
