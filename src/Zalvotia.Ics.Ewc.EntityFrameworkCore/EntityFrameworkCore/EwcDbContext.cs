/*
 * EF Core context with one set per stored type. OnModelCreating detaches EwcRecord and
 * EwcCurrentRecord from their EwcData base, so each is its own entity type, and gives EwcData a
 * shadow ClientId. The base call then runs on that model.
 */
using Microsoft.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore;
using Zalvotia.Ics.Ewc.Clients;
using Zalvotia.Ics.Ewc.Datas;
using Zalvotia.Ics.Ewc.Records;

namespace Zalvotia.Ics.Ewc.EntityFrameworkCore;

public class EwcDbContext : AbpDbContext<EwcDbContext>
{
    public DbSet<EwcClient> EwcClients { get; set; }
    public DbSet<EwcClientAlert> EwcClientAlerts { get; set; }
    public DbSet<EwcRecord> EwcRecords { get; set; }
    public DbSet<EwcCurrentRecord> EwcCurrentRecords { get; set; }
    public DbSet<EwcRecordAlert> EwcRecordAlerts { get; set; }
    public DbSet<EwcData> EwcDatas { get; set; }

    public EwcDbContext(DbContextOptions<EwcDbContext> options) : base(options)
    {
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Without this, EF Core would map these classes with EwcData as one hierarchy in a shared
        // table with a discriminator column.
        modelBuilder.Entity<EwcRecord>().HasBaseType((System.Type)null);
        modelBuilder.Entity<EwcCurrentRecord>().HasBaseType((System.Type)null);
        // EwcDataRepository writes this column through the new entry and filters on it through
        // EF.Property.
        modelBuilder.Entity<EwcData>().Property<System.Guid>("ClientId");
        base.OnModelCreating(modelBuilder);
    }
}
