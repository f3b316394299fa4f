/*
 * Describes one table column as reported by the engine's table structure callback.
 */
namespace RegistryPlus.Edits
{
    public class TableColumn
    {
        public string FieldName { get; set; }
        public string DataType { get; set; }
        public string Default { get; set; }
        public bool Nullable { get; set; }
    }
}
