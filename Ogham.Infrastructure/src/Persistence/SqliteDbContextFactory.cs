/*
 * Builds a SqliteDbContext for Entity Framework Core design-time tooling, backed by a database
 * file in the system temp directory.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace Ogham.Infrastructure.Persistence;

public sealed class SqliteDbContextFactory : IDesignTimeDbContextFactory<SqliteDbContext>
{
    public SqliteDbContext CreateDbContext(string[] args)
    {
        // The path is fixed, so every tooling run opens the same file.
        var options = new DbContextOptionsBuilder<SqliteDbContext>()
            .UseSqlite($"Data Source={Path.Combine(Path.GetTempPath(), "ogham-design-time.db")}")
            .Options;
        return new SqliteDbContext(options);
    }
}
