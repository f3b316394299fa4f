/*
 * Holds one edit-run configuration as flags, names and a list of per-edit exceptions. ExeOption
 * folds three of those flags into the integer execute option passed to the engine.
 */
using System.Collections.Generic;

namespace RegistryPlus.Edits
{
	public class EditsetPreference
	{
		private const int EE_NOSKIP = 0;
		private const int EE_SKIPEMPTY = 1;
		private const int EE_SKIPFAIL = 2;
		private const int EE_MULTIFIELD = 4;
		private const int EE_SUPPRESSWARN = 128;
		private const int EE_SUPPRESS = 8;
		private const int EE_NEVEREMPTY = 4;
		private const int EE_EDSETOPTION = 512;


		public string ConfigurationName {get; set;}
		public int ConfigID{get; set;}
		public bool SkipFail {get; set;}
		public bool SkipEmpty {get; set;}
		public bool SuppressWarning {get; set;}
		public bool WarningAsError {get; set;}
		public string SkipCondition {get; set;}
		public bool RunMulti {get; set;}
		public bool RunSingle {get; set;}
		public bool RunOnMove {get; set;}
		public bool RunOnSave {get; set;}
		public bool RunOnOpen {get; set;}
		public bool SuppressInit {get; set;}
		public string EditsetName {get; set;}

		/// <summary>
		/// Each set flag adds its bit value: SkipEmpty, SkipFail and SuppressWarning all set give 1
		/// + 2 + 128 = 131, SkipFail alone gives 2, and none gives 0; the other flags do not change
		/// the result.
		/// </summary>
		public int ExeOption 
		{ 
			get
			{
				int exeOption = 0;
				if (SkipEmpty)
				{
					exeOption = EE_SKIPEMPTY;
				}

				if (SkipFail)
				{
					exeOption += EE_SKIPFAIL;
				}

				if (SuppressWarning)
				{
					exeOption += EE_SUPPRESSWARN;
				}

				//We are no longer sending SUPPRESS flag (8) because we are controlling the suppress on an edit by edit basis prior to calling run edits

				return exeOption;
			} 
		}

		public List<EditsetException> Exceptions { get; set; }
	}
}
