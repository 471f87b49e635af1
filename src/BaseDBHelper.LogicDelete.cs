namespace VelraTro.DataAccess.Dapper
{
    public abstract partial class BaseDBHelper
    {
        /// <summary>
        /// The synchronous twin of LogicDeleteAsync(entity): stamps the delete fields on the entity
        /// and writes the whole entity back.
        /// </summary>
        public bool LogicDelete<T>(T entity, object userId = null)
        {
            if (entity is null)
                throw new ArgumentNullException(nameof(entity));

            var rvd = new Microsoft.AspNetCore.Routing.RouteValueDictionary(entity);
            SetDeleteFields(rvd, entity, userId);

            BeginTransaction();
            return DommelMapper.Update<T>(Connection, entity, _transaction, _logger);
        }
    }
}
