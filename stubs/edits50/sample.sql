-- A small sample metafile for the engine stand-in: four fields in one 12-character layout,
-- six edits, two edit sets and one lookup table. Built into sample.smf with sqlite3.
CREATE TABLE EE_Fields(PKey INTEGER PRIMARY KEY, FieldNumber INT, FieldName TEXT, FieldLength INT, DataType TEXT);
CREATE TABLE EE_Layouts(PKey INTEGER PRIMARY KEY, LayoutTag TEXT, LayoutName TEXT);
CREATE TABLE EE_LayoutFieldsPivot(LayoutPKey INT, FieldPKey INT, StartPos INT);
CREATE TABLE EE_Messages(PKey INTEGER PRIMARY KEY, MessageType TEXT, Message TEXT);
CREATE TABLE EE_Edits(PKey INTEGER PRIMARY KEY, EditTag TEXT, EditName TEXT, Description TEXT, IsMultiField INT,
	EditLogic TEXT, MessagePKey INT);
CREATE TABLE EE_EditFieldsPivot(EditPKey INT, FieldPKey INT, FieldOrder INT);
CREATE TABLE EE_EditSets(PKey INTEGER PRIMARY KEY, EditSetTag TEXT, EditSetName TEXT, Description TEXT);
CREATE TABLE EE_EditSetEditsPivot(EditSetPKey INT, EditPKey INT);
CREATE TABLE EE_LookupTables(PKey INTEGER PRIMARY KEY, TableName TEXT);
CREATE TABLE SITE_CODES(PKey INTEGER PRIMARY KEY, Code TEXT NOT NULL, Description TEXT DEFAULT '');

INSERT INTO EE_Fields VALUES (1, 220, 'Sex', 1, 'Text'), (2, 400, 'Primary Site', 4, 'Text'),
	(3, 230, 'Age at Diagnosis', 3, 'Digits'), (4, 390, 'Year of Diagnosis', 4, 'Digits');
INSERT INTO EE_Layouts VALUES (1, 'SAMPLE', 'Sample Record');
INSERT INTO EE_LayoutFieldsPivot VALUES (1, 1, 1), (1, 2, 2), (1, 3, 6), (1, 4, 9);
INSERT INTO EE_Messages VALUES (1, 'ERROR', 'Sex is not a valid code'),
	(2, 'ERROR', 'Primary Site is not in SITE_CODES'),
	(3, 'ERROR', 'Age at Diagnosis must be 000-120'),
	(4, 'ERROR', 'Year of Diagnosis must be 1900-2100'),
	(5, 'ERROR', 'Primary Site C619 (prostate) requires Sex 1 (male)'),
	(6, 'WARNING', 'Age at Diagnosis and Year of Diagnosis give a birth year before 1900');
INSERT INTO EE_Edits VALUES
	(1, 'E001', 'Sex', 'Sex is one of the codes 1, 2, 3, 4, 9', 0, '?1 IN (''1'', ''2'', ''3'', ''4'', ''9'')', 1),
	(2, 'E002', 'Primary Site', 'Primary Site is in the lookup table SITE_CODES', 0, '?1 IN (SELECT Code FROM SITE_CODES)', 2),
	(3, 'E003', 'Age at Diagnosis', 'Age at Diagnosis is three digits, 000-120', 0,
		'?1 GLOB ''[0-9][0-9][0-9]'' AND CAST(?1 AS INTEGER) <= 120', 3),
	(4, 'E004', 'Year of Diagnosis', 'Year of Diagnosis is 1900-2100', 0, 'CAST(?1 AS INTEGER) BETWEEN 1900 AND 2100', 4),
	(5, 'E005', 'Primary Site, Sex', 'Prostate is reported for males only', 1, '?2 <> ''C619'' OR ?1 = ''1''', 5),
	(6, 'E006', 'Age, Year of Diagnosis', 'The birth year is 1900 or later', 1,
		'CAST(?2 AS INTEGER) - CAST(?1 AS INTEGER) >= 1900', 6);
INSERT INTO EE_EditFieldsPivot VALUES (1, 1, 1), (2, 2, 1), (3, 3, 1), (4, 4, 1), (5, 1, 1), (5, 2, 2), (6, 3, 1), (6, 4, 2);
INSERT INTO EE_EditSets VALUES (1, 'ALL', 'All Edits', 'Every edit of the sample'), (2, 'SEX', 'Sex Only', 'The Sex edit alone');
INSERT INTO EE_EditSetEditsPivot VALUES (1, 1), (1, 2), (1, 3), (1, 4), (1, 5), (1, 6), (2, 1);
INSERT INTO EE_LookupTables VALUES (1, 'SITE_CODES');
INSERT INTO SITE_CODES VALUES (1, 'C180', 'Colon'), (2, 'C340', 'Lung'), (3, 'C500', 'Breast'), (4, 'C619', 'Prostate');
