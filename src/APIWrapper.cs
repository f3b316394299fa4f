/*
 * Declares the entry points of the native edits50.dll engine and the delegate types for the
 * callbacks it reports results through. Every function returns an int status, and all but
 * Edit_Initialize take the MetafileIndex that Edit_Initialize writes through its ref parameter, so
 * Edit_Initialize must come first. Functions that report rows, errors or details take an opaque
 * ptr2object and a callback typed as IntPtr. The caller turns one of the delegates below into a
 * function pointer, for example with Marshal.GetFunctionPointerForDelegate, and must keep that
 * delegate reachable until the call returns, or the pointer can outlive it.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace RegistryPlus.Edits
{
	/// <summary>
	/// The native edits engine, edits50.dll: its functions and the callbacks it calls back into.
	/// </summary>
	public static class APIWrapper
	{
		/// <summary>
		/// Signature to hand to Edit_GetTableStructure; the nullability, default and check values
		/// arrive as strings.
		/// </summary>
		public delegate void CallbackTableStructure(IntPtr ptr2object, string table, int column_order, string FieldName,
					string DataType, string Nullability, int is_trigger_field, string default_value,
					string check_limit_to_list, string check_between);
		public delegate void CallbackGetTableNames(IntPtr ptr2object, string table);
		public delegate void CallbackReadData(IntPtr ptr2object, string table, int pkey, int colOrder, string FieldName, string DataType, string DataValue);
		public delegate void CallbackPKeys(IntPtr ptr2object, string table, int pkey);
		/// <summary>
		/// Signature to hand to Edit_RunEdits and Edit_DebugEdit; error_type and message come as
		/// the engine gives them.
		/// </summary>
		public delegate void CallbackRunEdits(IntPtr ptr2object, string edit_tag, string edit_name, string admin_code, string error_type, string message);
		/// <summary>
		/// Signature to hand to Edit_GetEditDetails; start_pos and field_length give where a field
		/// lies in the fixed-width data record.
		/// </summary>
		public delegate void CallbackDisplayDataRecord(IntPtr ptr2object, int pkey, int start_pos, int field_number, int field_macro_order,
			string field_name, string display_name, int field_length, string data_type, string value);
		public delegate void CallbackDebugFunction(IntPtr ptr2object, int line_number, int line_executed, string AString);
		public delegate void CallbackDebugVarsFunction(IntPtr ptr2object, int line_number, int iteration, string variable, string var_value, int is_string_var);
		public delegate void CallbackDebugFieldsFunction(IntPtr ptr2Object, string fieldName);

		/// <summary>
		/// ErrBufferSize should not exceed the StringBuilder's capacity, because the engine writes
		/// up to that many characters. Version receives the metafile version through ref.
		/// </summary>
		[DllImport("edits50.dll")]
		public static extern int Edit_Initialize(ref int MetafileIndex, string FileName, StringBuilder ErrBuffer, int ErrBufferSize, ref int Version);

		[DllImport("edits50.dll")]
		public static extern int Edit_GetEngineErrorsCount(int MetafileIndex, ref int Count);

		[DllImport("edits50.dll")]
		public static extern int Edit_GetEngineErrorByIndex(int MetafileIndex, int Index, StringBuilder Buffer, int BufferSize);

		[DllImport("edits50.dll")]
		public static extern int Edit_LoadEditSet(int MetafileIndex, string EditsetTag, string LayoutTag);

		[DllImport("edits50.dll")]
		public static extern int Edit_SetEditOptions(int MetafileIndex, string EditsetTag, string EditTag, int Suppress, int SkipEmpty, int SkipFailed, int NoSkipsOverride);

		/// <summary>
		/// Errors receives a count through ref, while the failures themselves arrive through the
		/// callback pointer. ExecuteOption is passed to the engine unchanged.
		/// </summary>
		[DllImport("edits50.dll")]
		public static extern int Edit_RunEdits(int MetafileIndex, string EditsetTag, string LayoutTag, string DataRecord, int ExecuteOption, ref int Errors, IntPtr ptr2object, IntPtr CallbackRunEdits);

		[DllImport("edits50.dll")]
		public static extern int Edit_GetEditDetails(int MetafileIndex, string EditTag, IntPtr ptr2object, IntPtr CallbackDisplayDataRecord);

		[DllImport("edits50.dll")]
		public static extern int Edit_UpdateRecordByTag(int MetafileIndex, string LayoutTag, string DataRecord);

		/// <summary>
		/// Takes four callback pointers, one for each of the debug delegate types and one for
		/// run-edit results.
		/// </summary>
		[DllImport("edits50.dll")]
		public static extern int Edit_DebugEdit(int MetafileIndex, string EditTag, string LayoutTag, string DataRecord, IntPtr ptr2object,
			IntPtr CallbackDebugFunction, IntPtr CallbackDebugVarsFunction, IntPtr CallbackDebugFieldsFunction, IntPtr CallbackRunEdits);

		/// <summary>
		/// Each cursor function refers to the cursor by the CursorName given here, under the same
		/// MetafileIndex.
		/// </summary>
		[DllImport("edits50.dll")]
		public static extern int Edit_OpenCursor(int MetafileIndex, string CursorName, string Sql);

		[DllImport("edits50.dll")]
		public static extern int Edit_CursorRowCount(int MetafileIndex, string CursorName, ref int RowCount);

		[DllImport("edits50.dll")]
		public static extern int Edit_CursorColCount(int MetafileIndex, string CursorName, ref int ColCount);

		[DllImport("edits50.dll")]
		public static extern int Edit_ReadCursorData(int MetafileIndex, string CursorName, IntPtr ptr2object, IntPtr CallbackReadData);

		[DllImport("edits50.dll")]
		public static extern int Edit_CursorNext(int MetafileIndex, string CursorName);

		[DllImport("edits50.dll")]
		public static extern int Edit_CloseCursor(int MetafileIndex, string CursorName);

		[DllImport("edits50.dll")]
		public static extern int Edit_GetTableNames(int MetafileIndex, IntPtr ptr2object, IntPtr CallbackGetTableNames);

		[DllImport("edits50.dll")]
		public static extern int Edit_GetTableStructure(int MetafileIndex, string TableName, IntPtr ptr2object, IntPtr CallbackTableStructure);

		/// <summary>
		/// The pkey values reported through CallbackPKeys have the same type that Edit_ReadData
		/// takes as PKey.
		/// </summary>
		[DllImport("edits50.dll")]
		public static extern int Edit_GetPKeys(int MetafileIndex, string TableName, string WhereClause, IntPtr ptr2object, IntPtr CallbackPKeys);

		[DllImport("edits50.dll")]
		public static extern int Edit_ReadData(int MetafileIndex, string TableName, int PKey, IntPtr ptr2object, IntPtr CallbackReadData);
	}
}
