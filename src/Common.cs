using System;
using System.Collections.Generic;
using System.Text;

namespace RegistryPlus.Edits
{
	/// <summary>
	/// Helpers shared by the calls into the engine.
	/// </summary>
	public static class Common
	{
		/// <summary>
		/// Reads every message on the engine's error list (1-based), one a line.
		/// </summary>
		public static string GetEngineErrors(int MetafileIndex)
		{
			int count = 0;
			APIWrapper.Edit_GetEngineErrorsCount(MetafileIndex, ref count);
			List<string> messages = new List<string>();
			for (int i = 1; i <= count; i++)
			{
				StringBuilder buffer = new StringBuilder(1000);
				APIWrapper.Edit_GetEngineErrorByIndex(MetafileIndex, i, buffer, 1000);
				messages.Add(buffer.ToString());
			}
			return string.Join(Environment.NewLine, messages);
		}
	}
}
