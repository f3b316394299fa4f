using System.Collections.Generic;
namespace RegistryPlus.Edits
{
    /// <summary>
    /// One failed edit as reported by the engine during a run, with the fields it checked.
    /// </summary>
    public class EditError
    {
        public string Message { get; set; }
        public string MsgType { get; set; }
        public string EditName { get; set; }
        public List<ErrorField> ErrorFields { get; set; }
    }
}
