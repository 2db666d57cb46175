/*
 * Stores and queries readings in the EwcDatas set, where ClientId is an EF shadow property absent
 * from the class. InsertAsync sets that property on the new entry and saves at once. CountAsync
 * and GetPagedListAsync both build on GetQuery, so the total and the page always use the same
 * client and time filter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.DependencyInjection;
using Zalvotia.Ics.Ewc.EntityFrameworkCore;

namespace Zalvotia.Ics.Ewc.Datas;

public class EwcDataRepository : IEwcDataRepository, ITransientDependency
{
    private readonly EwcDbContext _dbContext;

    public EwcDataRepository(EwcDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task InsertAsync(Guid clientId, EwcData data)
    {
        // The entry returned by Add exposes the shadow property declared in EwcDbContext; it has
        // to be set before SaveChangesAsync writes the row.
        _dbContext.EwcDatas.Add(data).Property("ClientId").CurrentValue = clientId;
        await _dbContext.SaveChangesAsync();
    }

    public Task<long> CountAsync(Guid clientId, EwcDataQueryInput query) => GetQuery(clientId, query).LongCountAsync();

    public Task<List<EwcData>> GetPagedListAsync(Guid clientId, EwcDataQueryInput query, int skipCount, int maxResultCount, string sorting) =>
        GetQuery(clientId, query).OrderBy(string.IsNullOrWhiteSpace(sorting) ? "ClientTime desc" : sorting)
            .PageBy(skipCount, maxResultCount).ToListAsync();

    private IQueryable<EwcData> GetQuery(Guid clientId, EwcDataQueryInput query) =>
        _dbContext.EwcDatas.Where(x => EF.Property<Guid>(x, "ClientId") == clientId)
            .WhereIf(query.StartClientTime > DateTime.MinValue, x => x.ClientTime >= query.StartClientTime)
            .WhereIf(query.EndClientTime > DateTime.MinValue, x => x.ClientTime <= query.EndClientTime);
}
