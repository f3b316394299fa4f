namespace RegistryPlus.Edits
{
	/// <summary>
	/// Holds the per-edit option values for one edit within an edit set.
	/// </summary>
	public class EditsetException
	{
		public string EditName{get;set;}
  
		public string SuppressCondition {get;set;}
		public int EditOption {get;set;}
		public int SkipEmpty {get;set;}
		public int SkipFail {get;set;}
		public int Suppress {get;set;}
		public int NoSkip {get;set;}
		public int SuppressWarn {get;set;}
	}
}
