using System;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Caching;
using Volo.Abp.Domain.Repositories.EntityFrameworkCore;
using Zalvotia.Ics.Ewc.EntityFrameworkCore;

namespace Zalvotia.Ics.Ewc.Clients;

public class EwcClientAlertRepository : EfCoreRepository<EwcDbContext, EwcClientAlert, Guid>, IEwcClientAlertRepository
{
    private readonly IDistributedCache<EwcClientAlert, Guid> _cache;

    public EwcClientAlertRepository(EwcDbContext dbContext, IDistributedCache<EwcClientAlert, Guid> cache) : base(dbContext)
    {
        _cache = cache;
    }

    public async Task<EwcClientAlert> GetCacheAsync(Guid id)
    {
        var alert = await _cache.GetAsync(id);
        if (alert == null)
        {
            alert = await DbSet.FirstOrDefaultAsync(x => x.Id == id);
            if (alert != null)
            {
                await _cache.SetAsync(id, alert);
            }
        }
        return alert;
    }

    public override async Task<EwcClientAlert> UpdateAsync(EwcClientAlert entity)
    {
        await _cache.RemoveAsync(entity.Id);
        return await base.UpdateAsync(entity);
    }

    public override async Task DeleteAsync(EwcClientAlert entity)
    {
        await _cache.RemoveAsync(entity.Id);
        await base.DeleteAsync(entity);
    }
}
