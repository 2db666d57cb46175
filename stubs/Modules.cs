// Stand-ins for the product's other modules that this module calls, each keeping only what it is handed.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Volo.Abp.Application.Services;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Modularity;
using BadgeInfo = Zalvotia.Ics.MessageNumber.MessageNumberInfo;

namespace Zalvotia.Ics.MessageNumber
{
    public class MessageNumberDomainSharedModule : AbpModule
    {
    }

    public class MessageNumberInfo
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public int Count { get; set; }
    }

    public interface IMessageNumberContributor
    {
        Task<MessageNumberInfo> GetInfoAsync();
    }
}

namespace Zalvotia.Ics.MessageNumber.Toolbars
{
    public class MessageNumberInfo : BadgeInfo
    {
    }

    public interface IMessageNumberAppServiceContributor
    {
        Task<MessageNumberInfo> GetInfoAsync();
    }

    public class MessageNumberAppService : IApplicationService, ITransientDependency
    {
        private readonly IEnumerable<IMessageNumberContributor> _contributors;
        private readonly IEnumerable<IMessageNumberAppServiceContributor> _appServiceContributors;

        public MessageNumberAppService(IEnumerable<IMessageNumberContributor> contributors, IEnumerable<IMessageNumberAppServiceContributor> appServiceContributors)
        {
            _contributors = contributors;
            _appServiceContributors = appServiceContributors;
        }

        public virtual async Task<List<BadgeInfo>> GetListAsync()
        {
            var infos = new List<BadgeInfo>();
            foreach (var contributor in _contributors)
            {
                infos.Add(await contributor.GetInfoAsync());
            }
            foreach (var contributor in _appServiceContributors)
            {
                infos.Add(await contributor.GetInfoAsync());
            }
            return infos.Where(info => info != null).ToList();
        }
    }
}

namespace Zalvotia.Ics.DeviceHealth
{
    public class DeviceHealthCheckerModule : AbpModule
    {
    }

    public interface IDeviceHealthCheckService
    {
        Task SetRecordTimeAsync(string module, string deviceNo);
    }

    public class DeviceHealthCheckService : IDeviceHealthCheckService, ISingletonDependency
    {
        private readonly ILogger<DeviceHealthCheckService> _logger;

        public DeviceHealthCheckService(ILogger<DeviceHealthCheckService> logger)
        {
            _logger = logger;
        }

        public ConcurrentDictionary<(string Module, string DeviceNo), DateTime> RecordTimes { get; } = new();

        public Task SetRecordTimeAsync(string module, string deviceNo)
        {
            RecordTimes[(module, deviceNo)] = DateTime.Now;
            _logger.LogInformation("{Module} device {DeviceNo} recorded", module, deviceNo);
            return Task.CompletedTask;
        }
    }
}

namespace Zalvotia.Ics.MessageCenter.Records.Etos
{
    public class MessageCenterWxRecordEto
    {
        public string Module { get; set; }
        public Guid GroupId { get; set; }
        public Guid? TenantId { get; set; }
        public string SourceData { get; set; }
        public string Header { get; set; }
        public string ClientName { get; set; }
        public string AlarmType { get; set; }
        public DateTime AlarmTime { get; set; }
        public string Remark { get; set; }
        public string Url { get; set; }
    }
}

namespace Zalvotia.Ics.Weather.Records.Dtos
{
    public class WeatherNowRecordDto
    {
        public double WindSpeed { get; set; }
        public double WindScale { get; set; }
        public double Wind360 { get; set; }
    }
}
