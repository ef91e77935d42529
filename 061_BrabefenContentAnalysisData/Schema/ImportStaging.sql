-- The staging table proc_Import_CreateStagingTables makes for the model types of an imported model version (061 Import/ModelTypeTableInfo.cs),
-- filled by ImportBase.BulkImport through SqlBulkCopy.
CREATE TABLE [CA-ModelTypes_Staging] (
    [ModelTypeID] int NOT NULL,
    [Name] nvarchar(max) NULL,
    [LastTrainingDate] datetime NULL
);
GO
-- The model import (061 Import/ImportData, MergeImportData): the staging tables of the model data this schema holds (their
-- columns: 061 Import/*TableInfo.cs), filled by SqlBulkCopy, then copied over the default models in one transaction.
CREATE PROCEDURE [dbo].[proc_Import_CreateStagingTables]
AS
    CREATE TABLE IF NOT EXISTS [CA-ModelTypes_Staging] ([ModelTypeID] int NOT NULL, [Name] nvarchar(max) NULL, [LastTrainingDate] datetime NULL);
    CREATE TABLE IF NOT EXISTS [CA-Models_Staging] ([ModelID] int NOT NULL, [SubQuestionID] int NOT NULL, [ModelTypeID] int NOT NULL, [MinThreshold] float NULL,
        [MaxThreshold] float NULL, [Weight] int NOT NULL, [ExpectedAccuracy] float NULL, [FalsePositiveRate] float NULL, [FalseNegativeRate] float NULL);
    CREATE TABLE IF NOT EXISTS [CA-SubQuestions_Staging] ([SubQuestionID] int NOT NULL, [Title] nvarchar(256) NULL, [SubQuestionDesc] nvarchar(max) NULL);
    CREATE TABLE IF NOT EXISTS [CA-SubQuestion_Tenants_Staging] ([SubQuestion_TenantID] int NOT NULL, [SubQuestionID] int NOT NULL, [TenantID] nvarchar(256) NULL);
    CREATE TABLE IF NOT EXISTS [WS-Model_Regex_Staging] ([ID] int NOT NULL, [ModelID] int NOT NULL, [RegularExpression] nvarchar(max) NULL);
    CREATE TABLE IF NOT EXISTS [CA-Replacements_Staging] ([RegexID] int NOT NULL, [Name] nvarchar(max) NULL, [RegularExpression] nvarchar(max) NULL,
        [ReplaceValue] nvarchar(max) NULL, [TenantID] nvarchar(256) NULL, [Sequence] int NULL);
GO
CREATE PROCEDURE [dbo].[proc_Import_DropStagingTables]
AS
    DROP TABLE IF EXISTS [CA-ModelTypes_Staging];
    DROP TABLE IF EXISTS [CA-Models_Staging];
    DROP TABLE IF EXISTS [CA-SubQuestions_Staging];
    DROP TABLE IF EXISTS [CA-SubQuestion_Tenants_Staging];
    DROP TABLE IF EXISTS [WS-Model_Regex_Staging];
    DROP TABLE IF EXISTS [CA-Replacements_Staging];
GO
-- Foreign keys are checked at the commit of the import's transaction.
CREATE PROCEDURE [dbo].[proc_Import_DisableConstraints]
AS
    PRAGMA defer_foreign_keys = ON;
GO
CREATE PROCEDURE [dbo].[proc_Import_EnableConstraints]
AS
    PRAGMA defer_foreign_keys = OFF;
GO
-- The tables' only indexes are their keys, which stay; proc_Import_RebuildIndexes (Vectors.sql) rebuilds them after the import.
CREATE PROCEDURE [dbo].[proc_Import_DisableIndexes]
AS
    SELECT 0;
GO
CREATE PROCEDURE [dbo].[proc_Import_CleanModelData]
AS
    DELETE FROM [ModelRegex];
    DELETE FROM [Models];
    DELETE FROM [ModelTypes];
    DELETE FROM [Replacements];
    DELETE FROM [SubQuestions] WHERE [TenantID] IS NULL;
GO
CREATE PROCEDURE [dbo].[proc_Import_CopyDataFromStaging]
AS
    INSERT INTO [ModelTypes] ([ModelTypeID], [Name], [LastTrainingDate]) SELECT [ModelTypeID], [Name], [LastTrainingDate] FROM [CA-ModelTypes_Staging];
    INSERT INTO [SubQuestions] ([SubQuestionID], [Title], [SubQuestionDesc]) SELECT [SubQuestionID], [Title], [SubQuestionDesc] FROM [CA-SubQuestions_Staging];
    INSERT INTO [Models] ([ModelID], [SubQuestionID], [ModelTypeID], [MinThreshold], [MaxThreshold], [Weight], [ExpectedAccuracy], [FalsePositiveRate], [FalseNegativeRate])
        SELECT [ModelID], [SubQuestionID], [ModelTypeID], [MinThreshold], [MaxThreshold], [Weight], [ExpectedAccuracy], [FalsePositiveRate], [FalseNegativeRate] FROM [CA-Models_Staging];
    INSERT INTO [ModelRegex] ([ModelRegexId], [ModelID], [RegularExpression]) SELECT [ID], [ModelID], [RegularExpression] FROM [WS-Model_Regex_Staging];
    INSERT INTO [Replacements] ([RegexID], [Name], [RegularExpression], [ReplaceValue], [TenantID], [Sequence])
        SELECT [RegexID], [Name], [RegularExpression], [ReplaceValue], [TenantID], [Sequence] FROM [CA-Replacements_Staging];
GO
-- Files of a corpus import held until the FileFolderUpload job parses them (061 SupportService/TmpImportData).
CREATE TABLE [TmpImports] (
    [ImportID] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [SourceName] nvarchar(256) NULL,
    [UploadType] int NOT NULL,
    [Created] datetime NOT NULL DEFAULT CURRENT_TIMESTAMP
);
CREATE TABLE [TmpImportFiles] (
    [FileID] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [ImportID] int NOT NULL,
    [FileName] nvarchar(max) NULL,
    [Stream] varbinary(max) NULL
);
GO
CREATE PROCEDURE [dbo].[proc_SS_InsertTmpImport] @SourceName nvarchar(256), @UploadType int
AS
    INSERT INTO [TmpImports] ([SourceName], [UploadType]) VALUES (@SourceName, @UploadType);
    SELECT last_insert_rowid();
GO
CREATE PROCEDURE [dbo].[proc_SS_InsertTmpImportFiles] @ImportID int, @FileName nvarchar(max), @Stream varbinary(max)
AS
    INSERT INTO [TmpImportFiles] ([ImportID], [FileName], [Stream]) VALUES (@ImportID, @FileName, @Stream);
    SELECT last_insert_rowid();
GO
CREATE PROCEDURE [dbo].[proc_SS_GetImportInfo] @ImportID int
AS
    SELECT i.[SourceName], i.[UploadType], (SELECT COUNT(*) FROM [TmpImportFiles] f WHERE f.[ImportID] = i.[ImportID]) AS [TotalFiles]
        FROM [TmpImports] i WHERE i.[ImportID] = @ImportID;
GO
-- The next @NumberOfFiles files of the import after file @FileID.
CREATE PROCEDURE [dbo].[proc_SS_GetImportFilesInfo] @ImportID int, @FileID int, @NumberOfFiles int
AS
    SELECT [FileID], [FileName], [Stream] FROM [TmpImportFiles] WHERE [ImportID] = @ImportID AND [FileID] > @FileID ORDER BY [FileID] LIMIT @NumberOfFiles;
GO
CREATE PROCEDURE [dbo].[proc_SS_DeleteTmpImportData] @ImportID int
AS
    DELETE FROM [TmpImportFiles] WHERE [ImportID] = @ImportID;
    DELETE FROM [TmpImports] WHERE [ImportID] = @ImportID;
GO
