/*
 * Builds a PostgreSqlDbContext for Entity Framework Core design-time tooling, pointing Npgsql at a
 * fixed local database.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Pgvector.EntityFrameworkCore;

namespace Ogham.Infrastructure.Persistence;

public sealed class PostgreSqlDbContextFactory : IDesignTimeDbContextFactory<PostgreSqlDbContext>
{
    public PostgreSqlDbContext CreateDbContext(string[] args)
    {
        // UseVector registers the pgvector mappings so that vector-typed columns can be resolved.
        var options = new DbContextOptionsBuilder<PostgreSqlDbContext>()
            .UseNpgsql("Host=localhost;Database=ogham;Username=ogham;Password=ogham", o => o.UseVector())
            .Options;
        return new PostgreSqlDbContext(options);
    }
}
