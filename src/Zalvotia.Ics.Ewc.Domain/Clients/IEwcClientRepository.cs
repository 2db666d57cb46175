/*
 * Adds a device-number uniqueness check and a cached lookup by device number to the generic
 * repository.
 */
using System;
using System.Threading.Tasks;
using Volo.Abp.Domain.Repositories;

namespace Zalvotia.Ics.Ewc.Clients;

public interface IEwcClientRepository : IRepository<EwcClient, Guid>
{
    Task<bool> CheckDeviceNoAsync(Guid id, string deviceNo);
    Task<EwcClient> GetCacheAsync(string deviceNo);
}
