namespace RegistryPlus.Edits
{
    /// <summary>
    /// One field of a failed edit, with its value cut from the data record.
    /// </summary>
    public class ErrorField
    {
        public string FieldName { get; set; }
        public int FieldNumber { get; set; }
        public string DisplayName { get; set; }
        public string DataType { get; set; }
        public int StartPos { get; set; }
        public string Value { get; set; }
    }
}
