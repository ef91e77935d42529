-- The training corpus (061 CorpusData, CorpusItemAnswersData, CorpusStatisticData): imports of files (CorpusImports), their
-- files (CorpusItemSource, ImportStatusId: the import) and paragraphs (Corpus items), which analysts answer per default search
-- term (CorpusAnswers, ItemAnswer 1: the item holds the search term). An item is analysed when it is answered for every default
-- search term, partially analysed when for some; a file (ProcessStatus 0 waiting, 1 partially processed, 2 processed) likewise.
CREATE TABLE [CorpusImports] (
    [ImportId] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [UploadType] smallint NOT NULL,
    [ImportSourceName] nvarchar(256) NULL,
    [Tenant] nvarchar(256) NULL,
    [UserName] nvarchar(256) NULL,
    [UploadedDate] datetime NOT NULL DEFAULT CURRENT_TIMESTAMP,
    [CompletedDate] datetime NULL
);
CREATE TABLE [CorpusItemSource] (
    [SourceId] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [SourceDesc] nvarchar(max) NULL,
    [ImportStatusId] int NOT NULL,
    [FileExtension] nvarchar(32) NULL,
    [Tenant] nvarchar(256) NULL,
    [UserName] nvarchar(256) NULL,
    [ParagraphsImported] int NOT NULL DEFAULT 0,
    [ParagraphsSkipped] int NOT NULL DEFAULT 0,
    [FileUploadStatus] int NOT NULL DEFAULT 0,
    [ProcessStatus] int NOT NULL DEFAULT 0
);
CREATE TABLE [Corpus] (
    [ItemID] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [SourceID] int NOT NULL,
    [ItemText] nvarchar(max) NOT NULL,
    [PresentationDate] datetime NULL
);
CREATE TABLE [CorpusAnswers] (
    [ItemID] int NOT NULL,
    [SubQuestionID] int NOT NULL,
    [ItemAnswer] int NOT NULL,
    [AnswerBy] nvarchar(256) NULL,
    [AnswerDate] datetime NOT NULL DEFAULT CURRENT_TIMESTAMP
);
CREATE TYPE [dbo].[CorpusAnswerType] AS TABLE ([SubQuestionID] int, [ItemAnswer] int, [AnswerBy] nvarchar(256));
GO
CREATE PROCEDURE [dbo].[proc_InsertCorpusImports] @UploadType smallint, @ImportSourceName nvarchar(256), @Tenant nvarchar(256), @UserName nvarchar(256)
AS
    INSERT INTO [CorpusImports] ([UploadType], [ImportSourceName], [Tenant], [UserName]) VALUES (@UploadType, @ImportSourceName, @Tenant, @UserName);
    SELECT last_insert_rowid();
GO
CREATE PROCEDURE [dbo].[proc_UpdateCorpusImports] @ImportId int
AS
    UPDATE [CorpusImports] SET [CompletedDate] = CURRENT_TIMESTAMP WHERE [ImportId] = @ImportId;
GO
-- The imports since @UploadedDate with their files' and paragraphs' counts (FileUploadStatus 1: imported).
CREATE PROCEDURE [dbo].[proc_GetCorpusImports] @UploadedDate datetime
AS
    SELECT i.[ImportId], i.[ImportSourceName], i.[UploadedDate], i.[UploadType],
        (SELECT COUNT(*) FROM [CorpusItemSource] s WHERE s.[ImportStatusId] = i.[ImportId] AND s.[FileUploadStatus] = 1) AS [FilesImported],
        (SELECT COUNT(*) FROM [CorpusItemSource] s WHERE s.[ImportStatusId] = i.[ImportId] AND s.[FileUploadStatus] <> 1) AS [FilesSkipped],
        (SELECT COUNT(*) FROM [CorpusItemSource] s WHERE s.[ImportStatusId] = i.[ImportId]) AS [FilesUploaded],
        (SELECT COALESCE(SUM(s.[ParagraphsImported]), 0) FROM [CorpusItemSource] s WHERE s.[ImportStatusId] = i.[ImportId]) AS [ParagraphsImported],
        (SELECT COALESCE(SUM(s.[ParagraphsSkipped]), 0) FROM [CorpusItemSource] s WHERE s.[ImportStatusId] = i.[ImportId]) AS [ParagraphsSkipped]
    FROM [CorpusImports] i WHERE datetime(i.[UploadedDate]) >= datetime(@UploadedDate) ORDER BY i.[UploadedDate] DESC;
GO
CREATE PROCEDURE [dbo].[proc_InsertCorpusItemSource] @SourceDesc nvarchar(max), @ImportStatusId int, @FileExtension nvarchar(32), @Tenant nvarchar(256), @UserName nvarchar(256)
AS
    INSERT INTO [CorpusItemSource] ([SourceDesc], [ImportStatusId], [FileExtension], [Tenant], [UserName]) VALUES (@SourceDesc, @ImportStatusId, @FileExtension, @Tenant, @UserName);
    SELECT last_insert_rowid();
GO
CREATE PROCEDURE [dbo].[proc_UpdateCorpusItemSource] @ParagraphsImported int, @ParagraphsSkipped int, @SourceId int, @FileUploadStatus int
AS
    UPDATE [CorpusItemSource] SET [ParagraphsImported] = @ParagraphsImported, [ParagraphsSkipped] = @ParagraphsSkipped, [FileUploadStatus] = @FileUploadStatus
        WHERE [SourceId] = @SourceId;
GO
CREATE PROCEDURE [dbo].[proc_GetCorpusItemSourceFileInfo] @ImportStatusId int
AS
    SELECT [ImportStatusId], [SourceDesc], [FileUploadStatus] FROM [CorpusItemSource] WHERE [ImportStatusId] = @ImportStatusId;
GO
CREATE PROCEDURE [dbo].[proc_InsertCorpus] @SourceID int, @ItemText nvarchar(max)
AS
    INSERT INTO [Corpus] ([SourceID], [ItemText]) VALUES (@SourceID, @ItemText);
    SELECT changes();
GO
-- The next item nobody has answered (the one presented longest ago), other than @ItemID.
CREATE PROCEDURE [dbo].[proc_GetUnAnalyzedCorpusItems] @ItemID int
AS
    SELECT [ItemID], [ItemText] FROM [Corpus] WHERE [ItemID] <> @ItemID AND [ItemID] NOT IN (SELECT [ItemID] FROM [CorpusAnswers])
        ORDER BY [PresentationDate], [ItemID] LIMIT 1;
GO
CREATE PROCEDURE [dbo].[proc_GetPartiallyAnalyzedCorpusItems] @ItemID int
AS
    SELECT c.[ItemID], c.[ItemText] FROM [Corpus] c WHERE c.[ItemID] <> @ItemID AND c.[ItemID] IN (SELECT [ItemID] FROM [CorpusAnswers])
        AND (SELECT COUNT(DISTINCT a.[SubQuestionID]) FROM [CorpusAnswers] a WHERE a.[ItemID] = c.[ItemID]) < (SELECT COUNT(*) FROM [SubQuestions] WHERE [TenantID] IS NULL)
        ORDER BY c.[PresentationDate], c.[ItemID] LIMIT 1;
GO
-- The answered item after (@IsNext 1, CorpusNavigation.Next) or before (0) item @ItemID.
CREATE PROCEDURE [dbo].[proc_GetAnalyzedCorpusItems] @ItemID int, @IsNext int
AS
    SELECT [ItemID], [ItemText] FROM [Corpus] WHERE [ItemID] IN (SELECT [ItemID] FROM [CorpusAnswers])
        AND ((@IsNext = 1 AND [ItemID] > @ItemID) OR (@IsNext <> 1 AND [ItemID] < @ItemID))
        ORDER BY CASE WHEN @IsNext = 1 THEN [ItemID] ELSE -[ItemID] END LIMIT 1;
GO
CREATE PROCEDURE [dbo].[proc_GetAllAnalyzedCorpusItems]
AS
    SELECT [ItemID], [ItemText] FROM [Corpus] WHERE [ItemID] IN (SELECT [ItemID] FROM [CorpusAnswers]);
GO
CREATE PROCEDURE [dbo].[proc_UpdatePresentationDate] @ItemID int
AS
    UPDATE [Corpus] SET [PresentationDate] = CURRENT_TIMESTAMP WHERE [ItemID] = @ItemID;
    SELECT changes();
GO
-- @Checked, @UnChecked: the search term ids answered yes and no, comma-separated.
CREATE PROCEDURE [dbo].[proc_InsertCorpusAnswer] @ItemID int, @Checked nvarchar(max), @UnChecked nvarchar(max), @AnswerBy nvarchar(256)
AS
    DELETE FROM [CorpusAnswers] WHERE [ItemID] = @ItemID AND [AnswerBy] = @AnswerBy;
    INSERT INTO [CorpusAnswers] ([ItemID], [SubQuestionID], [ItemAnswer], [AnswerBy])
        SELECT @ItemID, [SubQuestionID], 1, @AnswerBy FROM [SubQuestions] WHERE CHARINDEX(CONCAT(',', [SubQuestionID], ','), CONCAT(',', @Checked, ',')) > 0;
    INSERT INTO [CorpusAnswers] ([ItemID], [SubQuestionID], [ItemAnswer], [AnswerBy])
        SELECT @ItemID, [SubQuestionID], 0, @AnswerBy FROM [SubQuestions] WHERE CHARINDEX(CONCAT(',', [SubQuestionID], ','), CONCAT(',', @UnChecked, ',')) > 0;
GO
CREATE PROCEDURE [dbo].[proc_GetCorpusItemAnswers] @ItemID int
AS
    SELECT [AnswerBy], [ItemID], [SubQuestionID], [ItemAnswer] FROM [CorpusAnswers] WHERE [ItemID] = @ItemID;
GO
CREATE PROCEDURE [dbo].[proc_UpdateCorpusAnswers] @CorpusAnswers [dbo].[CorpusAnswerType] READONLY, @CorpusItemID int
AS
    DELETE FROM [CorpusAnswers] WHERE [ItemID] = @CorpusItemID AND [SubQuestionID] IN (SELECT [SubQuestionID] FROM @CorpusAnswers);
    INSERT INTO [CorpusAnswers] ([ItemID], [SubQuestionID], [ItemAnswer], [AnswerBy]) SELECT @CorpusItemID, [SubQuestionID], [ItemAnswer], [AnswerBy] FROM @CorpusAnswers;
GO
-- The process status of the item's file, from its items' answers.
CREATE PROCEDURE [dbo].[proc_UpdateCorpusSourceStatus] @ItemID int
AS
    UPDATE [CorpusItemSource] SET [ProcessStatus] = CASE
        WHEN NOT EXISTS (SELECT 1 FROM [Corpus] c WHERE c.[SourceID] = [CorpusItemSource].[SourceId] AND c.[ItemID] NOT IN (SELECT [ItemID] FROM [CorpusAnswers])) THEN 2
        WHEN EXISTS (SELECT 1 FROM [Corpus] c WHERE c.[SourceID] = [CorpusItemSource].[SourceId] AND c.[ItemID] IN (SELECT [ItemID] FROM [CorpusAnswers])) THEN 1 ELSE 0 END
    WHERE [SourceId] = (SELECT [SourceID] FROM [Corpus] WHERE [ItemID] = @ItemID);
GO
-- Analysts by the items they answered from @From to @To.
CREATE PROCEDURE [dbo].[proc_GetAnalystStatus] @From datetime, @To datetime
AS
    SELECT [AnswerBy], COUNT(DISTINCT [ItemID]) AS [AnalyzedCount], RANK() OVER (ORDER BY COUNT(DISTINCT [ItemID]) DESC) AS [Ranking] FROM [CorpusAnswers]
        WHERE datetime([AnswerDate]) BETWEEN datetime(@From) AND datetime(@To) GROUP BY [AnswerBy];
GO
CREATE PROCEDURE [dbo].[proc_GetModelAnalyzedData] @From datetime, @To datetime
AS
    SELECT s.[Title], COUNT(*) AS [TotalAnalyzed], COALESCE(SUM(CASE WHEN a.[ItemAnswer] = 1 THEN 1 ELSE 0 END), 0) AS [PresenceDetected],
        COALESCE(SUM(CASE WHEN a.[ItemAnswer] = 1 THEN 0 ELSE 1 END), 0) AS [PresenceNotDetected]
    FROM [CorpusAnswers] a JOIN [SubQuestions] s ON s.[SubQuestionID] = a.[SubQuestionID]
    WHERE datetime(a.[AnswerDate]) BETWEEN datetime(@From) AND datetime(@To) GROUP BY s.[Title];
GO
CREATE PROCEDURE [dbo].[proc_GetAnalystData] @From datetime, @To datetime
AS
    SELECT [AnswerBy], COUNT(*) AS [TotalAnalyzed], COALESCE(SUM(CASE WHEN [ItemAnswer] = 1 THEN 1 ELSE 0 END), 0) AS [PresenceDetected],
        COALESCE(SUM(CASE WHEN [ItemAnswer] = 1 THEN 0 ELSE 1 END), 0) AS [PresenceNotDetected]
    FROM [CorpusAnswers] WHERE datetime([AnswerDate]) BETWEEN datetime(@From) AND datetime(@To) GROUP BY [AnswerBy];
GO
CREATE PROCEDURE [dbo].[proc_GetCorpusProcessStatus]
AS
    SELECT (SELECT COUNT(*) FROM [CorpusItemSource] WHERE [ProcessStatus] = 1) AS [NoOfFilesPartiallyProcessed],
        (SELECT COUNT(*) FROM [CorpusItemSource] WHERE [ProcessStatus] = 2) AS [NoOfFilesProcessed],
        (SELECT COUNT(*) FROM [CorpusItemSource] WHERE [ProcessStatus] = 0) AS [NoOfFilesWaiting],
        (SELECT COUNT(*) FROM [Corpus] c WHERE (SELECT COUNT(DISTINCT a.[SubQuestionID]) FROM [CorpusAnswers] a WHERE a.[ItemID] = c.[ItemID])
            >= (SELECT COUNT(*) FROM [SubQuestions] WHERE [TenantID] IS NULL)) AS [NoOfItemsProcessed],
        (SELECT COUNT(*) FROM [Corpus] WHERE [ItemID] NOT IN (SELECT [ItemID] FROM [CorpusAnswers])) AS [NoOfItemsWaiting],
        (SELECT COUNT(*) FROM [Corpus] c WHERE c.[ItemID] IN (SELECT [ItemID] FROM [CorpusAnswers]) AND (SELECT COUNT(DISTINCT a.[SubQuestionID]) FROM [CorpusAnswers] a
            WHERE a.[ItemID] = c.[ItemID]) < (SELECT COUNT(*) FROM [SubQuestions] WHERE [TenantID] IS NULL)) AS [NoOfItemsPartiallyProcessed];
GO
