/*
 * Stand-in for the native edits engine, edits50.dll, which can't be had here. It is a small
 * working replacement over the system SQLite with only the functions that the library calls
 * (../../../shared/engine-api.md is the contract). An edit's logic is one SQLite expression
 * over the edit's fields, bound as ?1, ?2, ... in field order; the edit fails when it is not
 * true. Of the edit options only suppress is acted on; of the run options, skip empty (1) and
 * suppress warnings (128).
 */
#include <sqlite3.h>
#include <string.h>

#define MAX_FILES 32
#define MAX_CURSORS 8
#define MAX_ERRORS 32
#define OPT_SKIPEMPTY 1
#define OPT_SUPPRESSWARN 128

typedef void (*CbRunEdits)(void *obj, const char *tag, const char *name, const char *admin, const char *type, const char *message);
typedef void (*CbDetails)(void *obj, int pkey, int start, int number, int order, const char *name, const char *display,
	int length, const char *type, const char *value);
typedef void (*CbReadData)(void *obj, const char *table, int pkey, int order, const char *name, const char *type, const char *value);
typedef void (*CbTableName)(void *obj, const char *table);
typedef void (*CbStructure)(void *obj, const char *table, int order, const char *name, const char *type, const char *nullable,
	int trigger, const char *dflt, const char *list, const char *between);
typedef void (*CbPKeys)(void *obj, const char *table, int pkey);
typedef void (*CbLine)(void *obj, int line, int executed, const char *text);
typedef void (*CbVars)(void *obj, int line, int iteration, const char *name, const char *value, int isString);
typedef void (*CbFields)(void *obj, const char *name);

typedef struct
{
	char *name;
	sqlite3_stmt *stmt;
	int onRow;
} Cursor;

typedef struct
{
	sqlite3 *db;
	char *layout;
	char *record;
	Cursor cursors[MAX_CURSORS];
} Metafile;

static Metafile files[MAX_FILES];
static int fileCount;
static char *errors[MAX_ERRORS];
static int errorCount;

/* The fields of an edit in field order, with their values cut from the record. */
static const char *FIELDS_SQL =
	"SELECT f.PKey, ifnull(p.StartPos, 0), f.FieldNumber, e.FieldOrder, f.FieldName, f.FieldLength, f.DataType,"
	" ifnull(substr(?3, p.StartPos, f.FieldLength), '')"
	" FROM EE_Edits d JOIN EE_EditFieldsPivot e ON e.EditPKey = d.PKey JOIN EE_Fields f ON f.PKey = e.FieldPKey"
	" LEFT JOIN EE_LayoutFieldsPivot p ON p.FieldPKey = f.PKey"
	" AND p.LayoutPKey = (SELECT PKey FROM EE_Layouts WHERE LayoutTag = ?2)"
	" WHERE d.EditTag = ?1 ORDER BY e.FieldOrder";

static const char *EDIT_SQL =
	"SELECT d.EditTag, d.EditName, ifnull(m.MessageType, 'ERROR'), ifnull(m.Message, ''), d.EditLogic"
	" FROM EE_Edits d LEFT JOIN EE_Messages m ON m.PKey = d.MessagePKey";

static int fail(const char *message)
{
	if (errorCount < MAX_ERRORS)
	{
		errors[errorCount++] = sqlite3_mprintf("%s", message);
	}
	return -1;
}

static void clear_errors(void)
{
	while (errorCount > 0)
	{
		sqlite3_free(errors[--errorCount]);
	}
}

/* Empties the error list and finds the metafile of the index, or NULL. */
static Metafile *get(int idx)
{
	clear_errors();
	if (idx < 0 || idx >= fileCount)
	{
		fail("Unknown metafile index");
		return NULL;
	}
	return &files[idx];
}

static const char *text(sqlite3_stmt *stmt, int column)
{
	const char *value = (const char *)sqlite3_column_text(stmt, column);
	return value ? value : "";
}

/* Prepares sql and binds the count strings that follow as ?1, ?2, ...; NULL and an error on failure. */
static sqlite3_stmt *prepare(Metafile *m, const char *sql, int count, const char *a, const char *b, const char *c)
{
	const char *values[3] = { a, b, c };
	sqlite3_stmt *stmt = NULL;
	if (sqlite3_prepare_v2(m->db, sql, -1, &stmt, NULL) != SQLITE_OK)
	{
		fail(sqlite3_errmsg(m->db));
		return NULL;
	}
	for (int i = 0; i < count; i++)
	{
		sqlite3_bind_text(stmt, i + 1, values[i], -1, SQLITE_TRANSIENT);
	}
	return stmt;
}

/* Prepares format with the string insert put in its one %s, or %w for a quoted identifier, and a bound as ?1 unless NULL. */
static sqlite3_stmt *prepare_format(Metafile *m, const char *format, const char *insert, const char *a)
{
	char *sql = sqlite3_mprintf(format, insert);
	sqlite3_stmt *stmt = prepare(m, sql, a ? 1 : 0, a, NULL, NULL);
	sqlite3_free(sql);
	return stmt;
}

static void set_record(Metafile *m, const char *layout, const char *record)
{
	sqlite3_free(m->layout);
	sqlite3_free(m->record);
	m->layout = sqlite3_mprintf("%s", layout);
	m->record = sqlite3_mprintf("%s", record);
}

/*
 * Runs one edit (a row of EDIT_SQL) on the current record and reports it through cbRunEdits when
 * it fails. Returns 1 for a reported failure, 0 otherwise, -1 on an error.
 */
static int run_edit(Metafile *m, sqlite3_stmt *edit, int option, void *obj, CbRunEdits cbRunEdits, CbVars cbVars, CbFields cbFields)
{
	const char *type = text(edit, 2);
	sqlite3_stmt *logic = prepare_format(m, "SELECT (%s)", text(edit, 4), NULL);
	sqlite3_stmt *fields = prepare(m, FIELDS_SQL, 3, text(edit, 0), m->layout, m->record);
	int blank = 1, count = 0, result = 0;
	while (logic && fields && sqlite3_step(fields) == SQLITE_ROW)
	{
		const char *value = text(fields, 7);
		blank = blank && value[strspn(value, " ")] == '\0';
		sqlite3_bind_text(logic, ++count, value, -1, SQLITE_TRANSIENT);
		if (cbFields)
		{
			cbFields(obj, text(fields, 4));
			cbVars(obj, 1, 0, text(fields, 4), value, 1);
		}
	}
	if (logic == NULL || fields == NULL)
	{
		result = -1;
	}
	else if (!((option & OPT_SKIPEMPTY) && blank) && !((option & OPT_SUPPRESSWARN) && strcmp(type, "WARNING") == 0))
	{
		int rc = sqlite3_step(logic);
		if (rc != SQLITE_ROW)
		{
			result = fail(sqlite3_errmsg(m->db));
		}
		else if (sqlite3_column_type(logic, 0) == SQLITE_NULL || !sqlite3_column_int(logic, 0))
		{
			cbRunEdits(obj, text(edit, 0), text(edit, 1), "", type, text(edit, 3));
			result = 1;
		}
	}
	sqlite3_finalize(fields);
	sqlite3_finalize(logic);
	return result;
}

/* The PKey of the edit set when both tags exist, else -1 and an error. */
static int editset_key(Metafile *m, const char *setTag, const char *layoutTag)
{
	int key = -1;
	sqlite3_stmt *stmt = prepare(m, "SELECT s.PKey FROM EE_EditSets s, EE_Layouts l WHERE s.EditSetTag = ?1 AND l.LayoutTag = ?2",
		2, setTag, layoutTag, NULL);
	if (stmt && sqlite3_step(stmt) == SQLITE_ROW)
	{
		key = sqlite3_column_int(stmt, 0);
	}
	else if (stmt)
	{
		fail("Unknown edit set or layout");
	}
	sqlite3_finalize(stmt);
	return key;
}

static Cursor *find_cursor(Metafile *m, const char *name)
{
	for (int i = 0; i < MAX_CURSORS; i++)
	{
		if (m->cursors[i].name && strcmp(m->cursors[i].name, name) == 0)
		{
			return &m->cursors[i];
		}
	}
	fail("Unknown cursor");
	return NULL;
}

int Edit_GetEngineErrorsCount(int idx, int *count)
{
	*count = errorCount;
	return 0;
}

int Edit_GetEngineErrorByIndex(int idx, int i, char *buf, int size)
{
	if (i < 1 || i > errorCount || size < 1)
	{
		return -1;
	}
	sqlite3_snprintf(size, buf, "%s", errors[i - 1]);
	return 0;
}

int Edit_Initialize(int *idx, const char *path, char *errBuf, int errSize, int *version)
{
	sqlite3 *db = NULL;
	clear_errors();
	*idx = -1;
	if (fileCount == MAX_FILES)
	{
		fail("Too many metafiles open");
	}
	else if (sqlite3_open_v2(path, &db, SQLITE_OPEN_READWRITE, NULL) != SQLITE_OK
		|| sqlite3_exec(db, "CREATE TEMP TABLE EE_Options(EditSetTag TEXT, EditTag TEXT, Suppress INT, SkipEmpty INT,"
			" SkipFailed INT, NoSkips INT, PRIMARY KEY (EditSetTag, EditTag))", NULL, NULL, NULL) != SQLITE_OK
		|| sqlite3_exec(db, "SELECT count(*) FROM sqlite_master", NULL, NULL, NULL) != SQLITE_OK)
	{
		fail(db ? sqlite3_errmsg(db) : "Out of memory");
		sqlite3_close(db);
	}
	else
	{
		files[fileCount].db = db;
		*idx = fileCount++;
		*version = 0;
		return 0;
	}
	sqlite3_snprintf(errSize, errBuf, "%s", errors[errorCount - 1]);
	return -1;
}

int Edit_LoadEditSet(int idx, const char *setTag, const char *layoutTag)
{
	Metafile *m = get(idx);
	return m ? editset_key(m, setTag, layoutTag) : -2;
}

int Edit_SetEditOptions(int idx, const char *setTag, const char *editTag, int suppress, int skipEmpty, int skipFailed, int noSkips)
{
	Metafile *m = get(idx);
	sqlite3_stmt *stmt;
	int found, result;
	if (m == NULL)
	{
		return -2;
	}
	stmt = prepare(m, "SELECT 1 FROM EE_EditSets s JOIN EE_EditSetEditsPivot p ON p.EditSetPKey = s.PKey"
		" JOIN EE_Edits d ON d.PKey = p.EditPKey WHERE s.EditSetTag = ?1 AND d.EditTag = ?2", 2, setTag, editTag, NULL);
	found = stmt && sqlite3_step(stmt) == SQLITE_ROW;
	sqlite3_finalize(stmt);
	if (!found)
	{
		char *message = sqlite3_mprintf("Edit %s is not in edit set %s", editTag, setTag);
		fail(message);
		sqlite3_free(message);
		return -1;
	}
	stmt = prepare(m, "INSERT OR REPLACE INTO temp.EE_Options VALUES (?1, ?2, ?3, ?4, ?5, ?6)", 2, setTag, editTag, NULL);
	if (stmt == NULL)
	{
		return -1;
	}
	sqlite3_bind_int(stmt, 3, suppress);
	sqlite3_bind_int(stmt, 4, skipEmpty);
	sqlite3_bind_int(stmt, 5, skipFailed);
	sqlite3_bind_int(stmt, 6, noSkips);
	result = sqlite3_step(stmt) == SQLITE_DONE ? 0 : fail(sqlite3_errmsg(m->db));
	sqlite3_finalize(stmt);
	return result;
}

int Edit_RunEdits(int idx, const char *setTag, const char *layoutTag, const char *record, int option, int *errorsOut, void *obj,
	CbRunEdits cbRunEdits)
{
	Metafile *m = get(idx);
	sqlite3_stmt *edits;
	int result = 0;
	if (m == NULL)
	{
		return -2;
	}
	*errorsOut = 0;
	if (editset_key(m, setTag, layoutTag) < 0)
	{
		return -1;
	}
	set_record(m, layoutTag, record);
	edits = prepare_format(m, "%s JOIN EE_EditSetEditsPivot p ON p.EditPKey = d.PKey JOIN EE_EditSets s ON s.PKey = p.EditSetPKey"
		" WHERE s.EditSetTag = ?1 AND NOT EXISTS (SELECT 1 FROM temp.EE_Options o"
		" WHERE o.EditSetTag = ?1 AND o.EditTag = d.EditTag AND o.Suppress <> 0) ORDER BY d.PKey", EDIT_SQL, setTag);
	while (edits && result >= 0 && sqlite3_step(edits) == SQLITE_ROW)
	{
		result = run_edit(m, edits, option, obj, cbRunEdits, NULL, NULL);
		*errorsOut += result > 0;
	}
	sqlite3_finalize(edits);
	return edits && result >= 0 ? 0 : -1;
}

int Edit_GetEditDetails(int idx, const char *editTag, void *obj, CbDetails cbDetails)
{
	Metafile *m = get(idx);
	sqlite3_stmt *stmt;
	if (m == NULL)
	{
		return -2;
	}
	stmt = prepare(m, FIELDS_SQL, 3, editTag, m->layout, m->record);
	while (stmt && sqlite3_step(stmt) == SQLITE_ROW)
	{
		cbDetails(obj, sqlite3_column_int(stmt, 0), sqlite3_column_int(stmt, 1), sqlite3_column_int(stmt, 2),
			sqlite3_column_int(stmt, 3), text(stmt, 4), text(stmt, 4), sqlite3_column_int(stmt, 5), text(stmt, 6), text(stmt, 7));
	}
	sqlite3_finalize(stmt);
	return stmt ? 0 : -1;
}

int Edit_UpdateRecordByTag(int idx, const char *layoutTag, const char *record)
{
	Metafile *m = get(idx);
	if (m == NULL)
	{
		return -2;
	}
	set_record(m, layoutTag, record);
	return 0;
}

int Edit_DebugEdit(int idx, const char *editTag, const char *layoutTag, const char *record, void *obj, CbLine cbLine, CbVars cbVars,
	CbFields cbFields, CbRunEdits cbRunEdits)
{
	Metafile *m = get(idx);
	sqlite3_stmt *edit;
	int result = -1;
	if (m == NULL)
	{
		return -2;
	}
	set_record(m, layoutTag, record);
	edit = prepare_format(m, "%s WHERE d.EditTag = ?1", EDIT_SQL, editTag);
	if (edit && sqlite3_step(edit) == SQLITE_ROW)
	{
		cbLine(obj, 1, 1, text(edit, 4));
		result = run_edit(m, edit, 0, obj, cbRunEdits, cbVars, cbFields) < 0 ? -1 : 0;
	}
	else if (edit)
	{
		fail("Unknown edit");
	}
	sqlite3_finalize(edit);
	return result;
}

int Edit_OpenCursor(int idx, const char *name, const char *sql)
{
	Metafile *m = get(idx);
	Cursor *cursor = NULL;
	int rc;
	if (m == NULL)
	{
		return -2;
	}
	for (int i = 0; i < MAX_CURSORS; i++)
	{
		if (m->cursors[i].name && strcmp(m->cursors[i].name, name) == 0)
		{
			sqlite3_finalize(m->cursors[i].stmt);
			sqlite3_free(m->cursors[i].name);
			m->cursors[i].name = NULL;
		}
		if (m->cursors[i].name == NULL && cursor == NULL)
		{
			cursor = &m->cursors[i];
		}
	}
	if (cursor == NULL)
	{
		return fail("Too many cursors open");
	}
	cursor->stmt = prepare(m, sql, 0, NULL, NULL, NULL);
	if (cursor->stmt == NULL)
	{
		return -1;
	}
	rc = sqlite3_step(cursor->stmt);
	if (rc != SQLITE_ROW && rc != SQLITE_DONE)
	{
		fail(sqlite3_errmsg(m->db));
		sqlite3_finalize(cursor->stmt);
		return -1;
	}
	cursor->onRow = rc == SQLITE_ROW;
	cursor->name = sqlite3_mprintf("%s", name);
	return 0;
}

int Edit_CursorRowCount(int idx, const char *name, int *count)
{
	Metafile *m = get(idx);
	Cursor *cursor = m ? find_cursor(m, name) : NULL;
	sqlite3_stmt *stmt;
	if (cursor == NULL)
	{
		return m ? -1 : -2;
	}
	/* Counts the rows of the same query apart from the cursor, which stays on its row. */
	stmt = prepare(m, sqlite3_sql(cursor->stmt), 0, NULL, NULL, NULL);
	for (*count = 0; stmt && sqlite3_step(stmt) == SQLITE_ROW; (*count)++)
	{
	}
	sqlite3_finalize(stmt);
	return stmt ? 0 : -1;
}

int Edit_CursorColCount(int idx, const char *name, int *count)
{
	Metafile *m = get(idx);
	Cursor *cursor = m ? find_cursor(m, name) : NULL;
	if (cursor == NULL)
	{
		return m ? -1 : -2;
	}
	*count = sqlite3_column_count(cursor->stmt);
	return 0;
}

int Edit_ReadCursorData(int idx, const char *name, void *obj, CbReadData cbReadData)
{
	Metafile *m = get(idx);
	Cursor *cursor = m ? find_cursor(m, name) : NULL;
	if (cursor == NULL)
	{
		return m ? -1 : -2;
	}
	for (int i = 0; i < sqlite3_column_count(cursor->stmt); i++)
	{
		const char *type = sqlite3_column_decltype(cursor->stmt, i);
		cbReadData(obj, name, 0, i + 1, sqlite3_column_name(cursor->stmt, i), type ? type : "",
			cursor->onRow ? text(cursor->stmt, i) : "");
	}
	return 0;
}

int Edit_CursorNext(int idx, const char *name)
{
	Metafile *m = get(idx);
	Cursor *cursor = m ? find_cursor(m, name) : NULL;
	if (cursor == NULL)
	{
		return m ? -1 : -2;
	}
	cursor->onRow = cursor->onRow && sqlite3_step(cursor->stmt) == SQLITE_ROW;
	return cursor->onRow ? 0 : 1;
}

int Edit_CloseCursor(int idx, const char *name)
{
	Metafile *m = get(idx);
	Cursor *cursor = m ? find_cursor(m, name) : NULL;
	if (cursor == NULL)
	{
		return m ? -1 : -2;
	}
	sqlite3_finalize(cursor->stmt);
	sqlite3_free(cursor->name);
	cursor->name = NULL;
	return 0;
}

int Edit_GetTableNames(int idx, void *obj, CbTableName cbTableName)
{
	Metafile *m = get(idx);
	sqlite3_stmt *stmt;
	if (m == NULL)
	{
		return -2;
	}
	stmt = prepare(m, "SELECT TableName FROM EE_LookupTables ORDER BY PKey", 0, NULL, NULL, NULL);
	while (stmt && sqlite3_step(stmt) == SQLITE_ROW)
	{
		cbTableName(obj, text(stmt, 0));
	}
	sqlite3_finalize(stmt);
	return stmt ? 0 : -1;
}

int Edit_GetTableStructure(int idx, const char *table, void *obj, CbStructure cbStructure)
{
	Metafile *m = get(idx);
	sqlite3_stmt *stmt;
	if (m == NULL)
	{
		return -2;
	}
	stmt = prepare(m, "SELECT cid, name, type, \"notnull\", dflt_value FROM pragma_table_info(?1)", 1, table, NULL, NULL);
	while (stmt && sqlite3_step(stmt) == SQLITE_ROW)
	{
		cbStructure(obj, table, sqlite3_column_int(stmt, 0) + 1, text(stmt, 1), text(stmt, 2),
			sqlite3_column_int(stmt, 3) ? "NOT NULL" : "NULLABLE", 0, text(stmt, 4), "", "");
	}
	sqlite3_finalize(stmt);
	return stmt ? 0 : -1;
}

/* where is not used: the library's only call passes an empty one. */
int Edit_GetPKeys(int idx, const char *table, const char *where, void *obj, CbPKeys cbPKeys)
{
	Metafile *m = get(idx);
	sqlite3_stmt *stmt;
	if (m == NULL)
	{
		return -2;
	}
	stmt = prepare_format(m, "SELECT PKey FROM \"%w\" ORDER BY PKey", table, NULL);
	while (stmt && sqlite3_step(stmt) == SQLITE_ROW)
	{
		cbPKeys(obj, table, sqlite3_column_int(stmt, 0));
	}
	sqlite3_finalize(stmt);
	return stmt ? 0 : -1;
}

int Edit_ReadData(int idx, const char *table, int pkey, void *obj, CbReadData cbReadData)
{
	Metafile *m = get(idx);
	sqlite3_stmt *stmt;
	if (m == NULL)
	{
		return -2;
	}
	stmt = prepare_format(m, "SELECT * FROM \"%w\" WHERE PKey = ?1", table, NULL);
	if (stmt)
	{
		sqlite3_bind_int(stmt, 1, pkey);
	}
	while (stmt && sqlite3_step(stmt) == SQLITE_ROW)
	{
		for (int i = 0; i < sqlite3_column_count(stmt); i++)
		{
			const char *type = sqlite3_column_decltype(stmt, i);
			cbReadData(obj, table, pkey, i + 1, sqlite3_column_name(stmt, i), type ? type : "", text(stmt, i));
		}
	}
	sqlite3_finalize(stmt);
	return stmt ? 0 : -1;
}
