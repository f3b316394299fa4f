/*
 * Wraps a native edits engine, reached through APIWrapper, for a single metafile. Initialize opens
 * that metafile and sets MetafileIndex, which every later engine call passes. Metadata questions
 * are SQL strings sent through GetCursorData, which builds a DataTable from engine callbacks; the
 * lookup methods turn that table into lists or single strings. Running edits hands the engine a
 * delegate that it calls once per failure, and the handlers append to EditErrors and ErrorFields,
 * which the running method then returns. Each delegate is held with GC.KeepAlive until its native
 * call returns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Runtime.InteropServices;
using System.Linq;
using System.Text;
using RegistryPlus.NAACCRLayout;

namespace RegistryPlus.Edits
{
	/// <summary>
	/// Wraps one loaded metafile, identified by MetafileIndex, and funnels engine callbacks into
	/// instance state, so one instance must not run two calls at once.
	/// </summary>
	public class EditsEngine
	{
		/// <summary>
		/// Filled by TableStructureHandler during GetTableStructure and replaced with a new list on
		/// each call, so a list returned earlier does not change later.
		/// </summary>
		List<TableColumn> columns = new List<TableColumn>();
		/// <summary>
		/// Reused across GetTableStructure calls, so it holds the name and columns of the last
		/// table asked for.
		/// </summary>
		TableHelper structure = new TableHelper();
		/// <summary>
		/// Filled by TableNameHandler; GetTableNames replaces it before each engine call.
		/// </summary>
		List<string> tables = new List<string>();

		/// <summary>
		/// Both Initialize overloads set this from the product version of edits50.dll, not from the
		/// version number the engine reports.
		/// </summary>
		public string Version {get; set;}
		/// <summary>
		/// Set by Edit_Initialize and passed to every later engine call; the first Initialize
		/// overload checks it for -1 after a failed open.
		/// </summary>
		private int MetafileIndex;
		private EditError currentError;
		/// <summary>
		/// Shared with ReadDataHandler: while currentrow is null the callbacks define columns, and
		/// otherwise they fill that row's values.
		/// </summary>
		private DataTable currenttable;
		private DataRow currentrow;
		/// <summary>
		/// Created fresh by RunEditset and RunSingleFieldEdit, and appended to by the run callbacks
		/// during the native call.
		/// </summary>
		private List<EditError> EditErrors;
		/// <summary>
		/// Replaced for each failed edit in RunEditsHandler, then filled by GetDetailsHandler.
		/// </summary>
		private List<ErrorField> ErrorFields;

		public Dictionary<Int32, NAACCRDictionaryItem> NAACCRDictionary { get; set; }
		public List<Editset> Editsets { get; set; }
		public Editset CurrentEditset { get; set; }

		/// <summary>
		/// Doubles each single quote so the value stays inside a quoted SQL literal, e.g. it's
		/// becomes it''s; null stays null, and concatenating null into the query gives the empty
		/// literal ''.
		/// </summary>
		private static string EscapeSql(string value)
		{
			if (value == null)
			{
				return null;
			}
			return value.Replace("'", "''");
		}

		/// <summary>
		/// Opens the metafile and sets MetafileIndex; the engine fills Version with its number and
		/// may write text into ErrBuffer, whose size it is told is 500. Any non-zero result throws,
		/// so a normal return is always 0.
		/// </summary>
		public int Initialize(string FileName, ref int Version,StringBuilder  ErrBuffer)
		{
			int result = APIWrapper.Edit_Initialize(ref  MetafileIndex, FileName, ErrBuffer, 500,ref Version);

			//We seem to be getting errors when the connection to Oracle read-only fails and there isn't an error that is captured by the Engine error buffer
			if (MetafileIndex == -1 && (ErrBuffer.ToString() != ""))
			{
				// This check runs before the status check, so when the index is -1 and the buffer
				// holds text, that text is thrown instead of the engine error list.
				throw new Exception(ErrBuffer.ToString());
			}

			if (result != 0)
			{
				throw new Exception(Common.GetEngineErrors(MetafileIndex).ToString());
			}

			System.Diagnostics.FileVersionInfo info = System.Diagnostics.FileVersionInfo.GetVersionInfo("edits50.dll");
			this.Version = info.ProductVersion;
			return result;
		}


		/// <summary>
		/// Opens the metafile without caller buffers: it allocates 1000 spaces but tells the engine
		/// 500, discards the reported version number, and sets Version before checking the result,
		/// so Version is set even when it throws.
		/// </summary>
		public void Initialize(string FileName)
		{
			StringBuilder ErrBuffer = new StringBuilder(new string(' ', 1000));
			int IntVersion = 0;
			int result = APIWrapper.Edit_Initialize(ref  MetafileIndex, FileName, ErrBuffer, 500, ref IntVersion);
			System.Diagnostics.FileVersionInfo info = System.Diagnostics.FileVersionInfo.GetVersionInfo("edits50.dll");
			this.Version = info.ProductVersion;
			if (result != 0)
			{
				throw new Exception(Common.GetEngineErrors(MetafileIndex).ToString());
			}
		}


		/// <summary>
		/// Returns one tag per matching row of the edit-to-field pivot, so a tag can repeat, and an
		/// unknown field gives an empty list.
		/// </summary>
		public List<string> GetEditTagsByFieldName(string FieldName)
		{
            string sql = @"select editname, edittag, fieldpkey, fieldname, fieldnumber from EE_EditFieldsPivot A 
                        join EE_Edits B on a.EditPKey = b.pkey join ee_fields c on a.fieldpkey = c.pkey
                        where fieldname = '" + EscapeSql(FieldName) + "'";

			DataTable IEdits = GetCursorData(sql);
			List<string> EditTags = new List<string>();

			foreach (DataRow row in IEdits.Rows)
			{
				EditTags.Add(row["edittag"].ToString());
			}

			return EditTags;
		}


		/// <summary>
		/// Works like GetEditTagsByFieldName but matches on the number, which goes into the SQL
		/// unquoted; an unknown number gives an empty list.
		/// </summary>
		public List<string> GetEditTagsByFieldNumber(int FieldNumber)
		{
            string sql = @"select editname, edittag, fieldpkey, fieldname, fieldnumber from EE_EditFieldsPivot A 
                        join EE_Edits B on a.EditPKey = b.pkey join ee_fields c on a.fieldpkey = c.pkey
                        where fieldnumber = " + FieldNumber;

			DataTable IEdits = GetCursorData(sql);
			List<string> EditTags = new List<string>();

			foreach (DataRow row in IEdits.Rows)
			{
				EditTags.Add(row["edittag"].ToString());
			}

			return EditTags;
		}




		/// <summary>
		/// Loads the edit set, then sets the suppress flag on every edit tied to the field; on
		/// failure it returns the message instead of throwing, and it returns an empty string on
		/// success.
		/// </summary>
		public string SuppressEditsByFieldNumber(int FieldNumber, string EditsetTag, string LayoutTag)
		{

			try
			{
				// Runs before the option loop, so if loading throws, no edit is changed and the
				// loading message is returned.
				LoadEditset(EditsetTag, LayoutTag);


				List<string> EditTags = GetEditTagsByFieldNumber(FieldNumber);
				foreach (string Tag in EditTags)
				{
					// Arguments 1, 0, 0, 0 turn Suppress on and SkipEmpty, SkipFail and the
					// override off; a failing tag throws and stops the loop, leaving the earlier
					// tags suppressed.
					SetEditOptions(EditsetTag, Tag, 1, 0, 0, 0);
				}
			}
			catch (Exception ex)
            {
                return ex.Message;
            }

			return "";
		}




		/// <summary>
		/// Returns every layout name in query order, one per row.
		/// </summary>
		public List<string> GetRecordLayouts()
		{
			DataTable RDTLayout = GetCursorData("select layoutname from ee_layouts");
			List<string> RDTLayouts = new List<string>();

			foreach (DataRow row in RDTLayout.Rows)
			{
				RDTLayouts.Add(row["layoutname"].ToString());
			}

			return RDTLayouts;
		}


		public List<string> GetEditsets()
		{
			DataTable IEditsets = GetCursorData("select editsetname from ee_editsets");
			List<string> EditSets = new List<string>();

			foreach (DataRow row in IEditsets.Rows)
			{
				EditSets.Add(row["editsetname"].ToString());
			}

			return EditSets;
		}


		/// <summary>
		/// Takes the edit set tag, not its name, and returns the names of the edits linked through
		/// the edit set pivot; an unknown tag gives an empty list.
		/// </summary>
		public List<string> GetEdits(string EditsetTag)
		{
			DataTable IEdits = GetCursorData(@"select editname from ee_edits a join ee_editseteditspivot b on a.pkey = b.editpkey join ee_editsets c on c.pkey = b.editsetpkey where editsettag = '" + EscapeSql(EditsetTag) + "'");
			List<string> Edits = new List<string>();

			foreach (DataRow row in IEdits.Rows)
			{
				Edits.Add(row["editname"].ToString());
			}

			return Edits;
		}



		//Only Edit Sets need to be loaded before running
		public void LoadEditset(string EditsetTag, string LayoutTag)
		{
			// The handle is kept only when a current edit set object exists; otherwise the loaded
			// handle is dropped.
			if (CurrentEditset != null)
			{
				CurrentEditset.Handle = APIWrapper.Edit_LoadEditSet(MetafileIndex, EditsetTag, LayoutTag);
			}
			else
			{
				APIWrapper.Edit_LoadEditSet(MetafileIndex, EditsetTag, LayoutTag);
			}


		}


		/// <summary>
		/// Registers TableStructureHandler, which the engine calls once per column during
		/// Edit_GetTableStructure; the new columns list it fills is also stored on the shared
		/// structure object and returned.
		/// </summary>
		public List<TableColumn> GetTableStructure(string TableName)
		{
			structure.Name = TableName;
			APIWrapper.CallbackTableStructure FunctionPointer = new APIWrapper.CallbackTableStructure(TableStructureHandler);
			IntPtr ptr2Function = System.IntPtr.Zero;
			columns = new List<TableColumn>();
			ptr2Function = Marshal.GetFunctionPointerForDelegate(FunctionPointer);
			APIWrapper.Edit_GetTableStructure(MetafileIndex, TableName, IntPtr.Zero, ptr2Function);
			// Keeps the delegate reachable until the native call has returned, so the function
			// pointer given to the engine stays valid throughout.
			GC.KeepAlive(FunctionPointer);
			return (structure.Columns = columns);
		}


		/// <summary>
		/// Collects each name the engine passes to TableNameHandler during the call; the list is
		/// new each time, so repeated calls do not accumulate names.
		/// </summary>
		public List<string> GetTableNames()
		{
			APIWrapper.CallbackGetTableNames FunctionPointer = new APIWrapper.CallbackGetTableNames(TableNameHandler);
			IntPtr ptr2Function = System.IntPtr.Zero;
			tables = new List<string>();
			ptr2Function = Marshal.GetFunctionPointerForDelegate(FunctionPointer);
			APIWrapper.Edit_GetTableNames(MetafileIndex, IntPtr.Zero, ptr2Function);
			GC.KeepAlive(FunctionPointer);
			return tables;
		}



		/// <summary>
		/// Sends the SQL through the engine twice: a first pass with no current row only builds the
		/// columns, then a second cursor is read row by row into them.
		/// </summary>
		public System.Data.DataTable GetCursorData(string sql)
		{
			APIWrapper.CallbackReadData FunctionPointer = new APIWrapper.CallbackReadData(ReadDataHandler);
			IntPtr ptr2Function = System.IntPtr.Zero;
			ptr2Function = Marshal.GetFunctionPointerForDelegate(FunctionPointer);
			// Reset before the first pass so ReadDataHandler adds columns rather than writing
			// values.
			currenttable = new DataTable();
			currentrow = null;

			// A non-zero status throws with the engine's error text before any data is read.
			int status = APIWrapper.Edit_OpenCursor(MetafileIndex, "nullcursor", sql);
			if (status != 0)
			{
				throw new Exception(Common.GetEngineErrors(MetafileIndex));
			}


			// With currentrow still null, each callback from this read adds a column named for its
			// field, so the table's columns follow the field order the engine reports.
			APIWrapper.Edit_ReadCursorData(MetafileIndex, "nullcursor", IntPtr.Zero, ptr2Function);
			APIWrapper.Edit_CloseCursor(MetafileIndex, "nullcursor");
			status = APIWrapper.Edit_OpenCursor(MetafileIndex, "mycursor", sql);
			int row_count = 0;
			// The row count sets how many times the loop reads, e.g. 3 rows means three reads,
			// each followed by a cursor advance; 0 leaves a table with columns only.
			APIWrapper.Edit_CursorRowCount(MetafileIndex, "mycursor", ref row_count);

			int column_count = 0;
			APIWrapper.Edit_CursorColCount(MetafileIndex, "mycursor", ref column_count);
			for (int i = 0; i < row_count; i++)
			{
				// A new row must be current before the read, since ReadDataHandler writes values
				// into currentrow by field name.
				currentrow = currenttable.NewRow();
				APIWrapper.Edit_ReadCursorData(MetafileIndex, "mycursor", IntPtr.Zero, ptr2Function);
				// Added after the read, once the callbacks have filled every field of the row.
				currenttable.Rows.Add(currentrow);
				APIWrapper.Edit_CursorNext(MetafileIndex, "mycursor");
			}
			APIWrapper.Edit_CloseCursor(MetafileIndex, "mycursor");
			GC.KeepAlive(FunctionPointer);

			return currenttable;
		}


		/// <summary>
		/// Needs exactly one layout with the tag; zero or several leave the list empty. The field
		/// query is distinct and ordered by fieldnumber, so the numbers come back without repeats.
		/// </summary>
		public List<int> GetLayoutFields(string LayoutTag)
		{
			List<int> fields = new List<int>();
			string sql = "select pkey from ee_layouts where layouttag = '" + EscapeSql(LayoutTag) + "'";

			DataTable ICheck = GetCursorData(sql);
			if (ICheck.Rows.Count == 1)
			{
				// int.Parse throws if the key text is not a whole number.
				int layoutpkey = int.Parse(ICheck.Rows[0][0].ToString());

				sql = "select distinct fieldnumber from ee_layoutfieldspivot a join ee_fields b on a.fieldpkey = b.pkey where layoutpkey = " + layoutpkey.ToString() + " order by fieldnumber";
				ICheck = GetCursorData(sql);
				foreach (DataRow row in ICheck.Rows)
				{
					fields.Add(int.Parse(row[0].ToString()));
				}
			}

			return fields;
		}


		/// <summary>
		/// The query can repeat a field once for each edit that uses it, so duplicates are dropped
		/// here while keeping ascending order.
		/// </summary>
		public List<int> GetEditsetFields(string EditsetTag)
		{
			List<int> fields = new List<int>();
			string sql = "select pkey from ee_editsets where editsettag = '" + EscapeSql(EditsetTag) + "'";

			DataTable ICheck = GetCursorData(sql);
			if (ICheck.Rows.Count == 1)
			{
				// As in GetLayoutFields, an edit set tag that matches no row, or several, returns
				// an empty list.
				int editsetpkey = int.Parse(ICheck.Rows[0][0].ToString());

				sql = @"select fieldnumber from (
                    select fieldpkey from ee_editfieldspivot where editpkey in 
                    (select editpkey from ee_editseteditspivot where editsetpkey = " + editsetpkey.ToString() + " ) ) a join ee_fields b " +
                        "on a.fieldpkey=b.pkey order by fieldnumber";

				ICheck = GetCursorData(sql);
				foreach (DataRow row in ICheck.Rows)
				{
					// Rows arrive ordered from the SQL, so e.g. 10, 10, 20 becomes 10, 20.
					if (!fields.Contains(int.Parse(row[0].ToString()))) 
							fields.Add(int.Parse(row[0].ToString()));
				}
			}

			return fields;
		}


		/// <summary>
		/// Filled by PKeysHandler during GetTableData and replaced at the start of each call.
		/// </summary>
		private List<int> PKeys = new List<int>();


		/// <summary>
		/// Collects every primary key of the table first, builds columns from the table structure,
		/// then reads each key's row through ReadDataHandler, so rows follow the key order the
		/// engine reported.
		/// </summary>
		public System.Data.DataTable GetTableData(string TableName)
		{
			PKeys = new List<int>();
			currenttable = new DataTable();
			APIWrapper.CallbackPKeys FunctionPointer = new APIWrapper.CallbackPKeys(PKeysHandler);
			IntPtr ptr2Function = System.IntPtr.Zero;
			ptr2Function = Marshal.GetFunctionPointerForDelegate(FunctionPointer);
			APIWrapper.Edit_GetPKeys(MetafileIndex, TableName, "", IntPtr.Zero, ptr2Function);
			GC.KeepAlive(FunctionPointer);

			ptr2Function = IntPtr.Zero;
			APIWrapper.CallbackReadData ReadFunctionPointer = new APIWrapper.CallbackReadData(ReadDataHandler);
			ptr2Function = Marshal.GetFunctionPointerForDelegate(ReadFunctionPointer);

			//Create all the columns first so data in rows can be added properly
			List<TableColumn> cols = GetTableStructure(TableName);
			foreach (TableColumn col in cols)
			{
				// A DataRow indexer throws for a column name the table lacks, so every field the
				// read returns needs a column added by this loop.
				currenttable.Columns.Add(col.FieldName);
			}


			//Now read all the primary keys just read by APIWrapper.Edit_GetPKeys above.
			foreach (int pkey in PKeys)
			{
				currentrow = currenttable.NewRow();
				// Each call reports one value per field for this key through ReadDataHandler into
				// currentrow.
				APIWrapper.Edit_ReadData(MetafileIndex, TableName, pkey, IntPtr.Zero, ptr2Function);
				currenttable.Rows.Add(currentrow);
			}
			GC.KeepAlive(ReadFunctionPointer);

			return currenttable;

		}


		/// <summary>
		/// Returns the first matching name, or an empty string when the tag matches nothing; the
		/// lookups below follow the same pattern with their own table and column.
		/// </summary>
		public string GetEditNameByTag(string TagName)
		{
			DataTable IName = GetCursorData(@"select editname from ee_edits where edittag = '" + EscapeSql(TagName) + "'");
			if (IName.Rows.Count > 0)
			{
				return IName.Rows[0][0].ToString();
			}
			return "";
		}
		public string GetEditDescriptionByTag(string TagName)
		{
			DataTable IName = GetCursorData(@"select description from ee_edits where edittag = '" + EscapeSql(TagName) + "'");
			if (IName.Rows.Count > 0)
			{
				return IName.Rows[0][0].ToString();
			}
			return "";
		}
		public string GetEditDescriptionByName(string Name)
		{
			DataTable IName = GetCursorData(@"select description from ee_edits where editname = '" + EscapeSql(Name) + "'");
			if (IName.Rows.Count > 0)
			{
				return IName.Rows[0][0].ToString();
			}
			return "";
		}
		public string GetLayoutNameByTag(string TagName)
		{
			DataTable IName = GetCursorData(@"select layoutname from ee_layouts where layouttag = '" + EscapeSql(TagName) + "'");
			if (IName.Rows.Count > 0)
			{
				return IName.Rows[0][0].ToString();
			}
			return "";
		}
		public string GetEditsetNameByTag(string TagName)
		{
			DataTable IName = GetCursorData(@"select editsetname from ee_editsets where editsettag = '" + EscapeSql(TagName) + "'");
			if (IName.Rows.Count > 0)
			{
				return IName.Rows[0][0].ToString();
			}
			return "";
		}



		public string GetEditTagByName(string Name)
		{
			DataTable IName = GetCursorData(@"select edittag from ee_edits where editname = '" + EscapeSql(Name) + "'");
			if (IName.Rows.Count > 0)
			{
				return IName.Rows[0][0].ToString();
			}
			return "";
		}
		public string GetLayoutTagByName(string Name)
		{
			DataTable IName = GetCursorData(@"select layouttag from ee_layouts where layoutname = '" + EscapeSql(Name) + "'");
			if (IName.Rows.Count > 0)
			{
				return IName.Rows[0][0].ToString();
			}
			return "";
		}
		public string GetEditsetTagByName(string Name)
		{
			DataTable IName = GetCursorData(@"select editsettag from ee_editsets where editsetname = '" + EscapeSql(Name) + "'");
			if (IName.Rows.Count > 0)
			{
				return IName.Rows[0][0].ToString();
			}
			return "";
		}

		public string GetEditsetDescriptionByTagName(string tagName)
		{
			DataTable IName = GetCursorData(@"select description from ee_editsets where editsettag = '" + EscapeSql(tagName) + "'");
			if (IName.Rows.Count > 0)
			{
				return IName.Rows[0][0].ToString();
			}
			return "";
		}


		public string GetEditsetDescriptionByName(string Name)
		{
			DataTable IName = GetCursorData(@"select description from ee_editsets where editsetname = '" + EscapeSql(Name) + "'");
			if (IName.Rows.Count > 0)
			{
				return IName.Rows[0][0].ToString();
			}
			return "";
		}



		private void PKeysHandler(IntPtr ptr2object, string table, int pkey)
		{
			PKeys.Add(pkey);
		}


		/// <summary>
		/// Copies the name, type, default and nullability into a new column and appends it to the
		/// list GetTableStructure set up; the other arguments are not stored.
		/// </summary>
		private void TableStructureHandler(IntPtr ptr2object, string table, int column_order, string FieldName,
					string DataType, string Nullability, int is_trigger_field, string default_value,
					string check_limit_to_list, string check_between)
		{
			TableColumn newcol = new TableColumn();
			newcol.FieldName = FieldName;
			newcol.DataType = DataType;
			// Only the exact text NULLABLE counts as nullable; any other value, including null,
			// gives false.
			newcol.Nullable = Nullability == "NULLABLE";
			newcol.Default = default_value;
			columns.Add(newcol);
		}

		/// <summary>
		/// The mode depends on currentrow: when it is null, a column named FieldName is added and
		/// the value is ignored; otherwise the value is stored as text in that column of the
		/// current row.
		/// </summary>
		private void ReadDataHandler(IntPtr ptr2object, string table, int pkey, int colOrder, string FieldName, string DataType, string DataValue)
		{
			if (currentrow == null)
			{
				currenttable.Columns.Add(FieldName);
			}
			else
			{
				currentrow[FieldName] = DataValue;
			}
		}



		private void TableNameHandler(IntPtr ptr2object, string table)
		{
			tables.Add(table);
		}

		/// <summary>
		/// Passes Suppress, SkipEmpty and SkipFail to the engine for one edit in the edit set, and
		/// throws on any non-zero status.
		/// </summary>
		public void SetEditOptions(string EditsetTag, string EditTag, int Suppress, int SkipEmpty, int SkipFailed, int NoSkipsOverride=0)
		{
			int status = APIWrapper.Edit_SetEditOptions(MetafileIndex, EditsetTag, EditTag, Suppress, SkipEmpty, SkipFailed, 0);
			if (status != 0)
			{
				int count = 0;
				APIWrapper.Edit_GetEngineErrorsCount(MetafileIndex, ref count);
				StringBuilder buffer = new StringBuilder(new string(' ', 1000));
				// Errors are fetched by 1-based index into one shared buffer, so the thrown text
				// holds whatever the last fetch wrote; with a count of 0 it is the 1000 spaces the
				// buffer started with.
				for (int i = 1; i <= count; i++)
				{
					APIWrapper.Edit_GetEngineErrorByIndex(MetafileIndex, i, buffer, 1000);
				}

				throw new Exception(buffer.ToString());
			}
		}

		/// <summary>
		/// A non-null CurrentEditset supplies its own ExecuteOption, and the argument is then
		/// ignored.
		/// </summary>
		public List<EditError> RunEditset(string EditsetTag, string LayoutTag, string DataRecord, int ExecuteOption)
		{
			// A new list for each run, so errors from an earlier run are not returned again.
			EditErrors = new List<EditError>();
			int errors = 0;
			APIWrapper.CallbackRunEdits FunctionPointer = new APIWrapper.CallbackRunEdits(RunEditsHandler);
			IntPtr ptr2Function = System.IntPtr.Zero;
			ptr2Function = Marshal.GetFunctionPointerForDelegate(FunctionPointer);

			IntPtr MyHandle = IntPtr.Zero;

			// Pins this instance behind a handle that is passed as the engine's user pointer; it
			// is freed right after the run returns.
			MyHandle = GCHandle.ToIntPtr(GCHandle.Alloc(this));

			int status = 0;
			if (CurrentEditset != null)
			{
				status = APIWrapper.Edit_RunEdits(MetafileIndex, EditsetTag, LayoutTag, DataRecord, CurrentEditset.ExecuteOption, ref errors, MyHandle, ptr2Function);
			}
			else
			{
				status = APIWrapper.Edit_RunEdits(MetafileIndex, EditsetTag, LayoutTag, DataRecord, ExecuteOption, ref errors, MyHandle, ptr2Function);
			}
			GC.KeepAlive(FunctionPointer);
			// Freed before the status check, so a non-zero status still releases the handle before
			// throwing.
			GCHandle.FromIntPtr(MyHandle).Free();


			if (status != 0)
			{
				throw new Exception(Common.GetEngineErrors(MetafileIndex));
			}
			return EditErrors;
		}

		/// <summary>
		/// Called once per failed edit. It asks the engine for the edit's fields, which arrive
		/// synchronously through GetDetailsHandler into ErrorFields.
		/// </summary>
		private void RunEditsHandler(IntPtr ptr2object, string edit_tag, string edit_name, string admin_code, string error_type, string message)
		{
			// A new delegate for each failure, kept alive only until Edit_GetEditDetails returns.
			APIWrapper.CallbackDisplayDataRecord FunctionPointer = new APIWrapper.CallbackDisplayDataRecord(GetDetailsHandler);
			IntPtr ptr2Function = System.IntPtr.Zero;
			ptr2Function = Marshal.GetFunctionPointerForDelegate(FunctionPointer);




			EditError err = new EditError();
			err.Message = message;
			err.MsgType = error_type;
			err.EditName = edit_name;
			// A fresh list per failure keeps the fields of one edit from mixing with another's.
			ErrorFields = new List<ErrorField>();

			//Error Fields are sent back through a callback function in response to a call to APIWrapper.Edit_GetEditDetails
			APIWrapper.Edit_GetEditDetails(MetafileIndex, edit_tag, ptr2object, ptr2Function);
			GC.KeepAlive(FunctionPointer);


			// Assigned after the details call, when GetDetailsHandler has added every field for
			// this edit.
			err.ErrorFields = ErrorFields;

			EditErrors.Add(err);
		}



		private void GetDetailsHandler(IntPtr ptr2object, int pkey, int start_pos, int field_number, int field_macro_order,
			string field_name, string display_name, int field_length, string data_type, string value)
		{
			// Copies six of the reported values into a new field and appends it to the list
			// RunEditsHandler created for the current edit.
			ErrorField fld = new ErrorField();
			fld.FieldName = field_name;
			fld.FieldNumber = field_number;
			fld.DisplayName = display_name;
			fld.DataType = data_type;
			fld.StartPos = start_pos;
			fld.Value = value;
			ErrorFields.Add(fld);
		}



		/// <summary>
		/// Runs the one single-field edit tied to the field in the edit set; if the name or edit
		/// lookup does not match exactly one row, an empty tag or field number 0 is used.
		/// </summary>
		public List<EditError> RunSingleFieldEdit(string editset_tag, string layout_tag, string data, string field_name)
		{
            //debug function calls parameters below
			IntPtr funcDebug = IntPtr.Zero;
			IntPtr funcVars = IntPtr.Zero;
			IntPtr funcFlds = IntPtr.Zero;
			IntPtr editResults = IntPtr.Zero;

			//Create a pointer to the callback mapped to this class
			IntPtr MyHandle = IntPtr.Zero;
			// GCHandle.Alloc is called again below, so the first handle is freed there.
			MyHandle = GCHandle.ToIntPtr(GCHandle.Alloc(this));
			//Map delegates to callback, maps to APIWrapper.CallbackDebugFunction
			APIWrapper.CallbackDebugFunction debugPtr = new APIWrapper.CallbackDebugFunction(MyDebugLogic);

			APIWrapper.CallbackDebugVarsFunction debugVarsPtr = new APIWrapper.CallbackDebugVarsFunction(MyDebugVariables);

			APIWrapper.CallbackDebugFieldsFunction debugFldsPtr = new APIWrapper.CallbackDebugFieldsFunction(MyDebugFields);

			APIWrapper.CallbackRunEdits MyRunEdits = new APIWrapper.CallbackRunEdits(MyEditResults);
			GCHandle.FromIntPtr(MyHandle).Free();
			MyHandle = GCHandle.ToIntPtr(GCHandle.Alloc(this));

			//Create pointers based on the mapped callback functions
			debugPtr = new APIWrapper.CallbackDebugFunction(MyDebugLogic);
			debugVarsPtr = new APIWrapper.CallbackDebugVarsFunction(MyDebugVariables);
			debugFldsPtr = new APIWrapper.CallbackDebugFieldsFunction(MyDebugFields);
			MyRunEdits = new APIWrapper.CallbackRunEdits(MyEditResults);

			//Create pointers for the method calls
			funcDebug = Marshal.GetFunctionPointerForDelegate(debugPtr);
			funcVars = Marshal.GetFunctionPointerForDelegate(debugVarsPtr);
			funcFlds = Marshal.GetFunctionPointerForDelegate(debugFldsPtr);
			editResults = Marshal.GetFunctionPointerForDelegate(MyRunEdits);


			//Call the engine code

			EditErrors = new List<EditError>();

			//First get the field number based on field name
			DataTable IField = GetCursorData(@"select fieldnumber from ee_fields where fieldname = '" + EscapeSql(field_name) + @"'");
			int fieldnum = 0;
			if (IField.Rows.Count == 1)
			{
				fieldnum = int.Parse(IField.Rows[0][0].ToString());
			}



			string sel = @"SELECT b.EditTag 
            FROM EE_EditFieldsPivot a, EE_Edits b, EE_Fields c, 
            EE_EditSetEditsPivot d, EE_EditSets e
            WHERE a.EditPKey = b.PKey
            AND a.FieldPKey = c.PKey
            AND a.EditPKey = d.EditPKey
            AND d.EditSetPKey = e.PKey 
            AND b.IsMultiField = 0
            AND c.FieldNumber = " + fieldnum + @" AND e.EditSetTag = '" + EscapeSql(editset_tag) + "'";
			IField = GetCursorData(sel);



			string edit_tag = "";
			if (IField.Rows.Count == 1)
			{
				edit_tag = IField.Rows[0][0].ToString();
			}


			//The current record isn't updated with the new data. Call Edit_UpdateRecordbyTag first.


			APIWrapper.Edit_UpdateRecordByTag(MetafileIndex, layout_tag, data);
			// Debug-runs the chosen edit against the record: MyDebugLogic, MyDebugVariables and
			// MyDebugFields print to the console, and MyEditResults adds each failure to
			// EditErrors.
			APIWrapper.Edit_DebugEdit(MetafileIndex, edit_tag, layout_tag, data, MyHandle, funcDebug, funcVars, funcFlds, editResults);
			GC.KeepAlive(debugPtr);
			GC.KeepAlive(debugVarsPtr);
			GC.KeepAlive(debugFldsPtr);
			GC.KeepAlive(MyRunEdits);
			// The handle from the second GCHandle.Alloc is freed here, after the engine call
			// returns.
			GCHandle.FromIntPtr(MyHandle).Free();




			int count = 0;
			//Error check
			APIWrapper.Edit_GetEngineErrorsCount(MetafileIndex, ref count);
			string errMsg = "";

			// Throws only when the engine has errors and their text is not empty; otherwise the
			// failures found by the edit are returned, not thrown.
			if (count != 0)
			{
				errMsg = Common.GetEngineErrors(MetafileIndex);
				if (errMsg != "")
				{
					throw new Exception("Error running RunSingleFieldEdit: " + errMsg);
				}

			}

			return EditErrors;
		}


		/// <summary>
		/// Returns one number per pivot row for the edit tag, in query order and with repeats kept;
		/// an unknown tag gives an empty list.
		/// </summary>
		public List<int> GetEditFields(string EditTag)
		{
			List<int> Fields = new List<int>();
            string sql = @"select c.fieldnumber  from EE_editfieldspivot a, EE_edits b, ee_fields c where  b.pkey=a.editpkey and c.pkey=a.fieldpkey and edittag = '" + EscapeSql(EditTag) + "'";
			DataTable IFields = GetCursorData(sql);
			foreach (DataRow row in IFields.Rows)
			{
				Fields.Add(int.Parse(row[0].ToString()));
			}
			return Fields;
		}


		/// <summary>
		/// Prints only the line number; the executed flag and the text are not written.
		/// </summary>
		private void MyDebugLogic(IntPtr ptr2object, int line_number, int line_executed, [In][MarshalAs(UnmanagedType.LPStr)] string AString)
		{
			System.Console.WriteLine(line_number);
		}


		/// <summary>
		/// Prints only the line number, not the variable name or value.
		/// </summary>
		private void MyDebugVariables(IntPtr ptr2object, int line_number, int iteration, [In][MarshalAs(UnmanagedType.LPStr)] string variable, [In][MarshalAs(UnmanagedType.LPStr)] string var_value, int is_string_var)
		{
			System.Console.WriteLine(line_number);
		}

		/// <summary>
		/// Unlike RunEditsHandler, this sets ErrorFields to null, so callers of RunSingleFieldEdit
		/// get no field details.
		/// </summary>
		private void MyEditResults(IntPtr ptr2object, [In][MarshalAs(UnmanagedType.LPStr)] string edit_tag, [In][MarshalAs(UnmanagedType.LPStr)] string edit_name, [In][MarshalAs(UnmanagedType.LPStr)] string admin_code, [In][MarshalAs(UnmanagedType.LPStr)] string error_type, [In][MarshalAs(UnmanagedType.LPStr)] string message)
		{
			currentError = new EditError();
			currentError.Message = message;
			currentError.MsgType = error_type;
			currentError.EditName = edit_name;
			currentError.ErrorFields = null;

			EditErrors.Add(currentError);
		}


		/// <summary>
		/// Prints each field name the engine reports while debugging.
		/// </summary>
		private void MyDebugFields(IntPtr ptr2Object, [In][MarshalAs(UnmanagedType.LPStr)] string fieldName)
		{
			System.Console.WriteLine(fieldName);
		}
	}
}
