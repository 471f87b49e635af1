namespace VelraTro.Model
{
    /// <summary>
    /// The contract of an entity stored through the helper. Clear is called before an insert.
    /// </summary>
    public interface IDataEntity
    {
        void Clear();
    }
}
