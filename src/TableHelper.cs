/*
 * Pairs a table name with its column list from the structure lookup.
 */
using System.Collections.Generic;
namespace RegistryPlus.Edits
{
    public class TableHelper
    {
        public string Name { get; set; }
        public List<TableColumn> Columns { get; set; }
    }
}
