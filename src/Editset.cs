using System.Collections.Generic;
namespace RegistryPlus.Edits
{
    /// <summary>
    /// Handle holds the value returned by Edit_LoadEditSet for this edit set.
    /// </summary>
    public class Editset
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string Tag { get; set; }
        public string SkipCondition { get; set; }
        public int ExecuteOption { get; set; }
        public List<EditsetException> EditsetExceptions { get; set; }
        public Dictionary<string,EditsetException> Edits { get; set; }
        public int NumEdits { get; set; }

        /// <summary>
        /// This is set only by LoadEditset when this object is the current edit set.
        /// </summary>
        public int Handle { get; set; }
    }
}
