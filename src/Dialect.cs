namespace VelraTro.DataAccess.Dapper
{
    /// <summary>
    /// The database whose SQL SimpleCRUD and DommelMapper write.
    /// </summary>
    public enum Dialect
    {
        SQLite,
        PostgreSQL,
        MySQL
    }
}
