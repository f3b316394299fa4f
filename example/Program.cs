using System;
using System.IO;

namespace RegistryPlus.Edits.Example
{
	/// <summary>
	/// Runs an edit set on each record of a file and prints the failed edits with their fields.
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length != 4)
			{
				Console.WriteLine("usage: Example METAFILE EDITSETTAG LAYOUTTAG RECORDFILE");
				return 1;
			}

			EditsEngine engine = new EditsEngine();
			engine.Initialize(args[0]);
			engine.LoadEditset(args[1], args[2]);
			int number = 0;
			foreach (string record in File.ReadLines(args[3]))
			{
				number++;
				Console.WriteLine("Record " + number + ":");
				foreach (EditError error in engine.RunEditset(args[1], args[2], record, 0))
				{
					Console.WriteLine("  " + error.EditName + " (" + error.MsgType + "): " + error.Message);
					foreach (ErrorField field in error.ErrorFields)
					{
						Console.WriteLine("    " + field.FieldName + " = '" + field.Value + "'");
					}
				}
			}
			return 0;
		}
	}
}
