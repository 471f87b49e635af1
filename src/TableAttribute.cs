namespace VelraTro.DataAccess
{
    /// <summary>
    /// Names the table of an entity class. It is read before the DataAnnotations [Table].
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public class TableAttribute : Attribute
    {
        public TableAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
