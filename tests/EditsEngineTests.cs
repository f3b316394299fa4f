/*
 * xUnit tests that open the sample.smf metafile and check EditsEngine lookups, table reads, edit
 * runs and error reporting against fixed 12-character records. Each test builds its own engine
 * through Open or new EditsEngine, so options and suppressions set in one test cannot change the
 * results of another. Clean and Faulty are the two main records, and field numbers 220, 230, 390
 * and 400 belong to the four layout fields in that order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace RegistryPlus.Edits.Tests
{
	/// <summary>
	/// EditsEngine on sample.smf (stubs/edits50/sample.sql) through the engine stand-in.
	/// Records are Sex (1), Primary Site (2-5), Age at Diagnosis (6-8), Year of Diagnosis (9-12).
	/// </summary>
	public class EditsEngineTests
	{
		/// <summary>
		/// Splits as Sex '1', Primary Site 'C500', Age '065', Year '2019', and passes every edit in
		/// ALL.
		/// </summary>
		private const string Clean = "1C5000652019";
		// Fails E003 (age 130), E005 (prostate, sex 2) and the warning E006 (born before 1900).
		private const string Faulty = "2C6191302019";

		/// <summary>
		/// The one-argument Initialize throws on failure, so a test that cannot open the metafile
		/// stops here.
		/// </summary>
		private static EditsEngine Open()
		{
			EditsEngine engine = new EditsEngine();
			engine.Initialize("sample.smf");
			return engine;
		}

		/// <summary>
		/// Keeps the engine's report order, so the assertions that use it check order as well as
		/// content.
		/// </summary>
		private static List<string> Failed(List<EditError> errors)
		{
			return errors.Select(e => e.EditName).ToList();
		}

		[Fact]
		public void Initialize_OpensMetafile()
		{
			int version = -1;
			// The version starts at -1, so the second assertion proves the call wrote it through
			// ref.
			Assert.Equal(0, new EditsEngine().Initialize("sample.smf", ref version, new StringBuilder(500)));
			Assert.Equal(0, version);
		}

		[Fact]
		public void Initialize_MissingOrUnreadableFile_ThrowsEngineMessage()
		{
			int version = 0;
			// Both overloads throw a plain Exception that carries the engine's own message text.
			Exception missing = Assert.Throws<Exception>(() => new EditsEngine().Initialize("missing.smf"));
			Assert.Contains("unable to open database file", missing.Message);
			missing = Assert.Throws<Exception>(() => new EditsEngine().Initialize("missing.smf", ref version, new StringBuilder(500)));
			Assert.Contains("unable to open database file", missing.Message);

			string text = Path.GetTempFileName();
			// The file exists but holds 2000 'x' characters, so the engine fails with a different
			// message than for a missing file.
			File.WriteAllText(text, new string('x', 2000));
			Exception unreadable = Assert.Throws<Exception>(() => new EditsEngine().Initialize(text));
			Assert.Contains("not a database", unreadable.Message);
			File.Delete(text);
		}

		[Fact]
		public void ListsLayoutsEditsetsAndEdits()
		{
			EditsEngine engine = Open();
			Assert.Equal(new[] { "Sample Record" }, engine.GetRecordLayouts());
			Assert.Equal(new[] { "All Edits", "Sex Only" }, engine.GetEditsets());
			// GetEdits takes an editset tag and returns edit names.
			Assert.Equal(new[] { "Sex" }, engine.GetEdits("SEX"));
		}

		[Fact]
		public void LooksUpNamesTagsAndDescriptions()
		{
			EditsEngine engine = Open();
			Assert.Equal("Primary Site, Sex", engine.GetEditNameByTag("E005"));
			Assert.Equal("Prostate is reported for males only", engine.GetEditDescriptionByTag("E005"));
			Assert.Equal("Prostate is reported for males only", engine.GetEditDescriptionByName("Primary Site, Sex"));
			Assert.Equal("Sample Record", engine.GetLayoutNameByTag("SAMPLE"));
			Assert.Equal("Sex Only", engine.GetEditsetNameByTag("SEX"));
			Assert.Equal("E002", engine.GetEditTagByName("Primary Site"));
			Assert.Equal("SAMPLE", engine.GetLayoutTagByName("Sample Record"));
			Assert.Equal("ALL", engine.GetEditsetTagByName("All Edits"));
			Assert.Equal("The Sex edit alone", engine.GetEditsetDescriptionByTagName("SEX"));
			Assert.Equal("Every edit of the sample", engine.GetEditsetDescriptionByName("All Edits"));
			// A name that matches no editset, here one containing a quote mark, yields an empty
			// string and no exception.
			Assert.Equal("", engine.GetEditsetTagByName("O'Brien"));
		}

		[Fact]
		public void FindsTheEditsOfAField()
		{
			EditsEngine engine = Open();
			Assert.Equal(new[] { "E001", "E005" }, engine.GetEditTagsByFieldName("Sex").OrderBy(t => t));
			// Field 230 is Age at Diagnosis, so its edits are the age range check E003 and the
			// age-and-year warning E006.
			Assert.Equal(new[] { "E003", "E006" }, engine.GetEditTagsByFieldNumber(230).OrderBy(t => t));
			Assert.Empty(engine.GetEditTagsByFieldName("Grade"));
		}

		[Fact]
		public void GivesFieldNumbersOfLayoutEditsetAndEdit()
		{
			EditsEngine engine = Open();
			// Field numbers come in ascending order, and an unknown layout tag gives an empty
			// result without throwing.
			Assert.Equal(new[] { 220, 230, 390, 400 }, engine.GetLayoutFields("SAMPLE"));
			Assert.Equal(new[] { 220, 230, 390, 400 }, engine.GetEditsetFields("ALL"));
			Assert.Equal(new[] { 220, 400 }, engine.GetEditFields("E005").OrderBy(n => n));
			Assert.Empty(engine.GetLayoutFields("NONE"));
		}

		[Fact]
		public void GetCursorData_ReadsQueryIntoTable()
		{
			EditsEngine engine = Open();
			System.Data.DataTable table = engine.GetCursorData("select FieldName, FieldLength from ee_fields order by FieldNumber");
			Assert.Equal(new[] { "FieldName", "FieldLength" }, table.Columns.Cast<System.Data.DataColumn>().Select(c => c.ColumnName));
			Assert.Equal(4, table.Rows.Count);
			// The lowercase lookup works because DataTable column names match case-insensitively
			// when there is no exact match.
			Assert.Equal("Sex", table.Rows[0]["fieldname"]);
			// Values are stored as text, so FieldLength comes back as "3" and not as the number 3.
			Assert.Equal("3", table.Rows[1]["FieldLength"]);
		}

		[Fact]
		public void ReadsLookupTables()
		{
			EditsEngine engine = Open();
			Assert.Equal(new[] { "SITE_CODES" }, engine.GetTableNames());
			// A second call returns the same single name, so repeated calls do not pile up names.
			Assert.Equal(new[] { "SITE_CODES" }, engine.GetTableNames());

			List<TableColumn> columns = engine.GetTableStructure("SITE_CODES");
			Assert.Equal(new[] { "PKey", "Code", "Description" }, columns.Select(c => c.FieldName));
			Assert.False(columns[1].Nullable);
			Assert.True(columns[2].Nullable);
			// The default is the two-character text with the quotes included.
			Assert.Equal("''", columns[2].Default);

			System.Data.DataTable data = engine.GetTableData("SITE_CODES");
			Assert.Equal(4, data.Rows.Count);
			Assert.Equal("C619", data.Rows[3]["Code"]);
			Assert.Equal("Prostate", data.Rows[3]["Description"]);
		}

		[Fact]
		public void LoadEditset_KeepsHandle_AndSetEditOptionsSuppressesAnEdit()
		{
			EditsEngine engine = Open();
			// An editset object is set first so that LoadEditset has somewhere to store the handle
			// it receives.
			engine.CurrentEditset = new Editset();
			engine.LoadEditset("SEX", "SAMPLE");
			Assert.Equal(2, engine.CurrentEditset.Handle);

			engine.SetEditOptions("ALL", "E003", 1, 0, 0);
			// Suppressing E003 leaves two of the three failures that Faulty normally gives (see
			// RunEditset_ReportsEachFailureWithItsFields).
			Assert.Equal(new[] { "Primary Site, Sex", "Age, Year of Diagnosis" }, Failed(engine.RunEditset("ALL", "SAMPLE", Faulty, 0)));
		}

		[Fact]
		public void SuppressEditsByFieldNumber_StopsReportingThem()
		{
			EditsEngine engine = Open();
			// Field 400 is Primary Site, so E005 drops out. An empty string means the suppression
			// succeeded.
			Assert.Equal("", engine.SuppressEditsByFieldNumber(400, "ALL", "SAMPLE"));
			Assert.Equal(new[] { "Age at Diagnosis", "Age, Year of Diagnosis" }, Failed(engine.RunEditset("ALL", "SAMPLE", Faulty, 0)));
		}

		[Fact]
		public void RunEditset_ReportsEachFailureWithItsFields()
		{
			EditsEngine engine = Open();
			// A record that passes gives an empty list, not null.
			Assert.Empty(engine.RunEditset("ALL", "SAMPLE", Clean, 0));

			List<EditError> errors = engine.RunEditset("ALL", "SAMPLE", Faulty, 0);
			Assert.Equal(new[] { "Age at Diagnosis", "Primary Site, Sex", "Age, Year of Diagnosis" }, Failed(errors));
			EditError prostate = errors[1];
			Assert.Equal("ERROR", prostate.MsgType);
			Assert.Equal("Primary Site C619 (prostate) requires Sex 1 (male)", prostate.Message);
			Assert.Equal(new[] { "Sex", "Primary Site" }, prostate.ErrorFields.Select(f => f.FieldName));
			Assert.Equal(new[] { 220, 400 }, prostate.ErrorFields.Select(f => f.FieldNumber));
			// The start positions match the layout, where Sex is at 1 and Primary Site at 2-5, and
			// Value is the text cut from those positions.
			Assert.Equal(new[] { 1, 2 }, prostate.ErrorFields.Select(f => f.StartPos));
			Assert.Equal(new[] { "2", "C619" }, prostate.ErrorFields.Select(f => f.Value));
			Assert.Equal("WARNING", errors[2].MsgType);
			Assert.Equal(new[] { "130", "2019" }, errors[2].ErrorFields.Select(f => f.Value));

			// The execute option passed with each call changes what is reported: here 128 gives
			// two errors instead of three.
			Assert.Equal(2, engine.RunEditset("ALL", "SAMPLE", Faulty, 128).Count);
		}

		[Fact]
		public void RunSingleFieldEdit_RunsTheFieldsOneEdit()
		{
			EditsEngine engine = Open();
			List<EditError> errors = engine.RunSingleFieldEdit("ALL", "SAMPLE", Faulty, "Age at Diagnosis");
			Assert.Equal(new[] { "Age at Diagnosis" }, Failed(errors));
			Assert.Equal("Age at Diagnosis must be 000-120", errors[0].Message);
			// The SEX editset has no edit for Primary Site, so the lookup fails with an exception
			// rather than an empty list.
			Assert.Contains("Unknown edit", Assert.Throws<Exception>(() => engine.RunSingleFieldEdit("SEX", "SAMPLE", Faulty, "Primary Site")).Message);
		}

		[Fact]
		public void EditsetPreference_GivesTheRunOptionOfCurrentEditset()
		{
			// Blank year: E004 fails unless empty fields are skipped, E006 warns unless warnings are suppressed.
			string blankYear = "1C500065    ";
			EditsetPreference preference = new EditsetPreference { SkipEmpty = true, SkipFail = true, SuppressWarning = true };
			Assert.Equal(131, preference.ExeOption);

			EditsEngine engine = Open();
			// Option 0 reports both E004 and E006 for the blank year.
			Assert.Equal(2, engine.RunEditset("ALL", "SAMPLE", blankYear, 0).Count);
			// The run then uses the current editset's ExecuteOption even though 0 is still passed,
			// and so reports nothing.
			engine.CurrentEditset = new Editset { ExecuteOption = preference.ExeOption };
			Assert.Empty(engine.RunEditset("ALL", "SAMPLE", blankYear, 0));
		}

		[Fact]
		public void FailedCalls_ThrowOrReturnTheEngineMessage()
		{
			EditsEngine engine = Open();
			Assert.Throws<Exception>(() => engine.GetCursorData("select nothing from nowhere"));
			Assert.Contains("Unknown edit set", Assert.Throws<Exception>(() => engine.RunEditset("NONE", "SAMPLE", Clean, 0)).Message);
			Assert.Contains("Edit E999 is not in edit set ALL", Assert.Throws<Exception>(() => engine.SetEditOptions("ALL", "E999", 1, 0, 0)).Message);
			// Unlike SetEditOptions, this returns the engine's message instead of throwing. Field
			// 220 (Sex) has edits E001 and E005, but only E001 is in SEX.
			Assert.Contains("Edit E005 is not in edit set SEX", engine.SuppressEditsByFieldNumber(220, "SEX", "SAMPLE"));
		}
	}
}
