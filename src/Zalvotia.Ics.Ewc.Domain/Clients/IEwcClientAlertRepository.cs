/*
 * Adds a cached lookup of an alert profile by Id to the generic repository.
 */
using System;
using System.Threading.Tasks;
using Volo.Abp.Domain.Repositories;

namespace Zalvotia.Ics.Ewc.Clients;

public interface IEwcClientAlertRepository : IRepository<EwcClientAlert, Guid>
{
    Task<EwcClientAlert> GetCacheAsync(Guid id);
}
