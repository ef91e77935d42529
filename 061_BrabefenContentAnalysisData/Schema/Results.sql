-- Files of the analysis jobs and their results (061 FileAnalysisData, FileAnalysisJobData, TagData; 034 TenantFilesInfo,
-- AnalysisJobDetailInfo, SeverityDetailInfo, TagResultInfo read through 012's SqlTableStorage from the views). A file
-- is scored by its job's profile (Score, ScoreLevel: None, Mild, Moderate, Severe); AnalysisStatus is 034's
-- FileAnalysisStatus (0 queued, 1 queued for a server, 2 running, 3 processed, 4 error, 5 partially processed).
CREATE TABLE [TenantFiles] (
    [FileID] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [JobId] uniqueidentifier NOT NULL,
    [TenantFileID] nvarchar(256) NULL,
    [FileName] nvarchar(max) NULL,
    [FileType] nvarchar(32) NULL,
    [ParentFileID] int NULL,
    [ProfileID] int NULL,
    [AnalysisStatus] smallint NOT NULL DEFAULT 0,
    [Message] nvarchar(max) NULL,
    [UserName] nvarchar(256) NULL,
    [HashValue] varbinary(64) NULL,
    [Score] int NULL,
    [ScoreLevel] nvarchar(32) NULL,
    [CreatedDate] datetime NOT NULL DEFAULT CURRENT_TIMESTAMP,
    [StartDate] datetime NULL,
    [EndDate] datetime NULL,
    [LastModifiedDate] datetime NULL,
    [ControllingJobId] uniqueidentifier NULL,
    [ConnectionId] uniqueidentifier NULL,
    [ImpersonateUserId] nvarchar(256) NULL
);
CREATE TABLE [FileRegexMatches] ([FileID] int NOT NULL, [Name] nvarchar(256) NOT NULL, [RegexMatchCount] int NOT NULL);
CREATE TABLE [FileContentTypes] ([FileID] int NOT NULL, [ContentType] nvarchar(256) NOT NULL);
CREATE TABLE [FileTags] ([FileID] int NOT NULL, [TagId] int NOT NULL);
-- The matches found in a file (CanCollectMatches), encrypted by the support service's machine key.
CREATE TABLE [FileMatches] ([FileID] int NOT NULL, [SubQuestionID] int NULL, [ModelTypeID] int NULL, [RegexID] int NULL, [Matches] nvarchar(max) NULL, [Tenant] nvarchar(256) NULL);
CREATE TYPE [dbo].[FileContentType] AS TABLE ([SubQuestionID] int);
CREATE TYPE [dbo].[FileTagType] AS TABLE ([TagId] int);
CREATE TYPE [dbo].[FileMatchesType] AS TABLE ([SubQuestionId] int, [ModelTypeId] int, [RegexId] int, [Matches] nvarchar(max));
GO
CREATE TYPE [dbo].[TenantFileType] AS TABLE ([TenantFileId] nvarchar(256));
GO
CREATE VIEW [vw_Tenant_Files] AS
    SELECT f.[FileID] AS [FileId], f.[JobId], f.[FileType], f.[FileName], f.[TenantFileID] AS [TenantFileId], f.[Message], f.[AnalysisStatus],
        f.[CreatedDate], f.[UserName], f.[StartDate], f.[EndDate], f.[ParentFileID] AS [ParentFileId],
        'core' AS [Tenant], f.[CreatedDate] AS [Created], f.[LastModifiedDate] AS [LastModified]
    FROM [TenantFiles] f;
GO
CREATE VIEW [vw_JobResults] AS
    SELECT j.[TenantJobId], f.[FileID] AS [FileId], f.[TenantFileID] AS [TenantFileId], f.[FileName], f.[ScoreLevel], f.[Score],
        CAST(f.[AnalysisStatus] AS nvarchar(8)) AS [AnalysisStatus],
        (SELECT MIN(c.[ContentType]) FROM [FileContentTypes] c WHERE c.[FileID] = f.[FileID]) AS [ContentTypes],
        f.[UserName], j.[TenantId] AS [Tenant], f.[CreatedDate] AS [Created], f.[LastModifiedDate] AS [LastModified]
    FROM [TenantFiles] f JOIN [TenantJobs] j ON j.[JobId] = f.[JobId];
GO
CREATE VIEW [vw_SeverityLevel] AS
    SELECT f.[FileID] AS [FileId], f.[FileName], f.[ScoreLevel], f.[Score], f.[UserName], f.[TenantFileID] AS [TenantFileId], j.[TenantJobId],
        j.[TenantId] AS [Tenant], f.[CreatedDate] AS [Created], f.[LastModifiedDate] AS [LastModified], f.[EndDate]
    FROM [TenantFiles] f JOIN [TenantJobs] j ON j.[JobId] = f.[JobId];
GO
CREATE VIEW [vw_TagResult] AS
    SELECT ft.[TagId], f.[FileID] AS [FileId], f.[FileName], f.[UserName], f.[ScoreLevel], CAST(f.[AnalysisStatus] AS nvarchar(8)) AS [Status],
        j.[TenantId] AS [Tenant], f.[CreatedDate] AS [Created], f.[LastModifiedDate] AS [LastModified]
    FROM [FileTags] ft JOIN [TenantFiles] f ON f.[FileID] = ft.[FileID] JOIN [TenantJobs] j ON j.[JobId] = f.[JobId];
GO
CREATE PROCEDURE [dbo].[proc_WS_GetFileTenancy] @FileID int
AS
    SELECT j.[TenantId] AS [TenantID], f.[UserName] FROM [TenantFiles] f JOIN [TenantJobs] j ON j.[JobId] = f.[JobId] WHERE f.[FileID] = @FileID;
GO
CREATE PROCEDURE [dbo].[proc_WS_GetFileTags] @FileID int
AS
    SELECT t.[TagId], t.[TagName], t.[Operator] FROM [FileTags] ft JOIN [Tags] t ON t.[TagId] = ft.[TagId] WHERE ft.[FileID] = @FileID;
GO
-- The job's counts (ExecutionTime: seconds from the job's start to its end), then its files with profile result and regex matches.
CREATE PROCEDURE [dbo].[proc_WS_GetJobResult] @TenantJobID nvarchar(256), @TenantID nvarchar(256), @IsSummary int, @UserName nvarchar(256)
AS
    SELECT COUNT(f.[FileID]) AS [FilesUploaded], COALESCE(SUM(CASE WHEN f.[AnalysisStatus] IN (3, 5) THEN 1 ELSE 0 END), 0) AS [FilesProcessed],
        CAST((julianday(MAX(j.[EndDate])) - julianday(MIN(j.[StartDate]))) * 86400 AS int) AS [ExecutionTime]
        FROM [TenantJobs] j LEFT JOIN [TenantFiles] f ON f.[JobId] = j.[JobId] WHERE j.[TenantJobId] = @TenantJobID AND j.[TenantId] = @TenantID;
    SELECT f.[FileID], f.[TenantFileID], f.[FileName], f.[AnalysisStatus], f.[Message], p.[Title], f.[ScoreLevel], f.[Score], r.[Name], r.[RegexMatchCount]
        FROM [TenantJobs] j JOIN [TenantFiles] f ON f.[JobId] = j.[JobId] LEFT JOIN [Profiles] p ON p.[ProfileID] = f.[ProfileID]
        LEFT JOIN [FileRegexMatches] r ON r.[FileID] = f.[FileID] WHERE j.[TenantJobId] = @TenantJobID AND j.[TenantId] = @TenantID;
GO
CREATE PROCEDURE [dbo].[proc_WS_GetJobResultWithContentType] @TenantJobID nvarchar(256), @TenantID nvarchar(256), @IsSummary int, @UserName nvarchar(256)
AS
    SELECT COUNT(f.[FileID]) AS [FilesUploaded], COALESCE(SUM(CASE WHEN f.[AnalysisStatus] IN (3, 5) THEN 1 ELSE 0 END), 0) AS [FilesProcessed],
        COALESCE(SUM(CASE WHEN f.[AnalysisStatus] = 2 THEN 1 ELSE 0 END), 0) AS [FilesInProcess],
        CAST((julianday(MAX(j.[EndDate])) - julianday(MIN(j.[StartDate]))) * 86400 AS int) AS [ExecutionTime]
        FROM [TenantJobs] j LEFT JOIN [TenantFiles] f ON f.[JobId] = j.[JobId] WHERE j.[TenantJobId] = @TenantJobID AND j.[TenantId] = @TenantID;
    SELECT f.[FileID], f.[TenantFileID], f.[FileName], f.[AnalysisStatus], f.[Message], f.[HashValue], p.[Title], f.[ScoreLevel], f.[Score],
        r.[Name], r.[RegexMatchCount], c.[ContentType], t.[TagName]
        FROM [TenantJobs] j JOIN [TenantFiles] f ON f.[JobId] = j.[JobId] LEFT JOIN [Profiles] p ON p.[ProfileID] = f.[ProfileID]
        LEFT JOIN [FileRegexMatches] r ON r.[FileID] = f.[FileID] LEFT JOIN [FileContentTypes] c ON c.[FileID] = f.[FileID]
        LEFT JOIN [FileTags] ft ON ft.[FileID] = f.[FileID] LEFT JOIN [Tags] t ON t.[TagId] = ft.[TagId]
        WHERE j.[TenantJobId] = @TenantJobID AND j.[TenantId] = @TenantID;
GO
-- The tenant's files named in @TenantFiles with their sub-files (ExecutionTime as above, over the files' jobs).
CREATE PROCEDURE [dbo].[proc_WS_GetFileResultWithSubFiles] @TenantFiles [dbo].[TenantFileType] READONLY, @TenantId nvarchar(256), @UserName nvarchar(256)
AS
    SELECT CAST((julianday(MAX(f.[EndDate])) - julianday(MIN(f.[StartDate]))) * 86400 AS int) AS [ExecutionTime]
        FROM [TenantFiles] f JOIN [TenantJobs] j ON j.[JobId] = f.[JobId]
        WHERE j.[TenantId] = @TenantId AND f.[TenantFileID] IN (SELECT [TenantFileId] FROM @TenantFiles);
    SELECT f.[FileID], f.[TenantFileID], f.[FileName], f.[AnalysisStatus], f.[Message], f.[HashValue], COALESCE(f.[ParentFileID], 0) AS [ParentFileID],
        p.[Title], f.[ScoreLevel], f.[Score], r.[Name], r.[RegexMatchCount], c.[ContentType], t.[TagName]
        FROM [TenantFiles] f JOIN [TenantJobs] j ON j.[JobId] = f.[JobId] LEFT JOIN [Profiles] p ON p.[ProfileID] = f.[ProfileID]
        LEFT JOIN [FileRegexMatches] r ON r.[FileID] = f.[FileID] LEFT JOIN [FileContentTypes] c ON c.[FileID] = f.[FileID]
        LEFT JOIN [FileTags] ft ON ft.[FileID] = f.[FileID] LEFT JOIN [Tags] t ON t.[TagId] = ft.[TagId]
        WHERE j.[TenantId] = @TenantId AND (f.[TenantFileID] IN (SELECT [TenantFileId] FROM @TenantFiles)
            OR f.[ParentFileID] IN (SELECT p2.[FileID] FROM [TenantFiles] p2 WHERE p2.[TenantFileID] IN (SELECT [TenantFileId] FROM @TenantFiles)));
GO
CREATE PROCEDURE [dbo].[proc_WS_GetJobSummary] @TenantJobID nvarchar(256), @TenantID nvarchar(256), @UserName nvarchar(256)
AS
    SELECT COUNT(f.[FileID]) AS [FilesUploaded], COALESCE(SUM(CASE WHEN f.[AnalysisStatus] IN (3, 5) THEN 1 ELSE 0 END), 0) AS [FilesProcessed],
        COALESCE(SUM(CASE WHEN f.[AnalysisStatus] = 2 THEN 1 ELSE 0 END), 0) AS [FilesInProcess]
        FROM [TenantJobs] j LEFT JOIN [TenantFiles] f ON f.[JobId] = j.[JobId] WHERE j.[TenantJobId] = @TenantJobID AND j.[TenantId] = @TenantID;
    SELECT COUNT(*) AS [ScoreMatch] FROM [TenantJobs] j JOIN [TenantFiles] f ON f.[JobId] = j.[JobId]
        WHERE j.[TenantJobId] = @TenantJobID AND j.[TenantId] = @TenantID AND f.[ScoreLevel] IN ('Mild', 'Moderate', 'Severe');
    SELECT COALESCE(SUM(r.[RegexMatchCount]), 0) AS [RegexMatchCount] FROM [TenantJobs] j JOIN [TenantFiles] f ON f.[JobId] = j.[JobId]
        JOIN [FileRegexMatches] r ON r.[FileID] = f.[FileID] WHERE j.[TenantJobId] = @TenantJobID AND j.[TenantId] = @TenantID;
GO
-- The tag's files: uploaded and processed, per score level, and the regex matches in them.
CREATE PROCEDURE [dbo].[proc_WS_GetTagReportDetail] @TenantID nvarchar(256), @TagId int, @UserName nvarchar(256)
AS
    SELECT COUNT(*) AS [FilesUploaded], COALESCE(SUM(CASE WHEN f.[AnalysisStatus] IN (3, 5) THEN 1 ELSE 0 END), 0) AS [FilesProcessed]
        FROM [FileTags] ft JOIN [TenantFiles] f ON f.[FileID] = ft.[FileID] JOIN [TenantJobs] j ON j.[JobId] = f.[JobId]
        WHERE ft.[TagId] = @TagId AND j.[TenantId] = @TenantID;
    SELECT f.[ScoreLevel], COUNT(*) AS [Count] FROM [FileTags] ft JOIN [TenantFiles] f ON f.[FileID] = ft.[FileID] JOIN [TenantJobs] j ON j.[JobId] = f.[JobId]
        WHERE ft.[TagId] = @TagId AND j.[TenantId] = @TenantID AND f.[ScoreLevel] IS NOT NULL GROUP BY f.[ScoreLevel];
    SELECT COALESCE(SUM(r.[RegexMatchCount]), 0) AS [RegexCheckMatches] FROM [FileTags] ft JOIN [TenantFiles] f ON f.[FileID] = ft.[FileID]
        JOIN [TenantJobs] j ON j.[JobId] = f.[JobId] JOIN [FileRegexMatches] r ON r.[FileID] = f.[FileID] WHERE ft.[TagId] = @TagId AND j.[TenantId] = @TenantID;
GO
-- @TenantJobIDs: the tenant's job ids, comma-separated.
CREATE PROCEDURE [dbo].[proc_WS_DeleteJobsByJobID] @TenantID nvarchar(256), @TenantJobIDs nvarchar(max)
AS
    DELETE FROM [FileRegexMatches] WHERE [FileID] IN (SELECT f.[FileID] FROM [TenantFiles] f JOIN [TenantJobs] j ON j.[JobId] = f.[JobId]
        WHERE j.[TenantId] = @TenantID AND CHARINDEX(CONCAT(',', j.[TenantJobId], ','), CONCAT(',', @TenantJobIDs, ',')) > 0);
    DELETE FROM [FileContentTypes] WHERE [FileID] IN (SELECT f.[FileID] FROM [TenantFiles] f JOIN [TenantJobs] j ON j.[JobId] = f.[JobId]
        WHERE j.[TenantId] = @TenantID AND CHARINDEX(CONCAT(',', j.[TenantJobId], ','), CONCAT(',', @TenantJobIDs, ',')) > 0);
    DELETE FROM [FileTags] WHERE [FileID] IN (SELECT f.[FileID] FROM [TenantFiles] f JOIN [TenantJobs] j ON j.[JobId] = f.[JobId]
        WHERE j.[TenantId] = @TenantID AND CHARINDEX(CONCAT(',', j.[TenantJobId], ','), CONCAT(',', @TenantJobIDs, ',')) > 0);
    DELETE FROM [TenantFiles] WHERE [JobId] IN (SELECT [JobId] FROM [TenantJobs]
        WHERE [TenantId] = @TenantID AND CHARINDEX(CONCAT(',', [TenantJobId], ','), CONCAT(',', @TenantJobIDs, ',')) > 0);
    DELETE FROM [TenantJobs] WHERE [TenantId] = @TenantID AND CHARINDEX(CONCAT(',', [TenantJobId], ','), CONCAT(',', @TenantJobIDs, ',')) > 0;
GO
-- A file submitted for analysis into its analysis job (a file already in the job by its name and tenant file id answers itself).
CREATE PROCEDURE [dbo].[proc_WS_InsertFile] @FileName nvarchar(max), @FileType nvarchar(32), @TenantFileID nvarchar(256), @JobID uniqueidentifier,
    @UserName nvarchar(256), @ParentFileID int, @ControllingJobId uniqueidentifier, @ConnectionId uniqueidentifier, @ImpersonateUserId nvarchar(256), @Tenant nvarchar(256)
AS
    INSERT INTO [TenantFiles] ([JobId], [TenantFileID], [FileName], [FileType], [ParentFileID], [UserName], [ControllingJobId], [ConnectionId], [ImpersonateUserId], [LastModifiedDate])
        SELECT @JobID, @TenantFileID, @FileName, @FileType, NULLIF(@ParentFileID, 0), @UserName, @ControllingJobId, @ConnectionId, @ImpersonateUserId, CURRENT_TIMESTAMP
        WHERE NOT EXISTS (SELECT 1 FROM [TenantFiles] WHERE [JobId] = @JobID AND [FileName] = @FileName AND [TenantFileID] IS @TenantFileID
            AND COALESCE([ParentFileID], 0) = COALESCE(@ParentFileID, 0));
    SELECT [JobId] AS [JobID], [FileID] FROM [TenantFiles] WHERE [JobId] = @JobID AND [FileName] = @FileName AND [TenantFileID] IS @TenantFileID
        AND COALESCE([ParentFileID], 0) = COALESCE(@ParentFileID, 0) ORDER BY [FileID] DESC LIMIT 1;
GO
-- The file of an analysis job (its content is in the file storage, not here: FileStream is NULL).
CREATE PROCEDURE [dbo].[proc_WS_GetFileData] @JobID uniqueidentifier, @FileID int
AS
    SELECT f.[FileType], NULL AS [FileStream], j.[TenantId] AS [TenantID], j.[TenantJobId] AS [TenantJobID], f.[FileName]
        FROM [TenantFiles] f JOIN [TenantJobs] j ON j.[JobId] = f.[JobId] WHERE f.[JobId] = @JobID AND f.[FileID] = @FileID;
GO
CREATE PROCEDURE [dbo].[proc_WS_UpdateFileStatus] @FileID int, @AnalysisStatus smallint, @Message nvarchar(max)
AS
    UPDATE [TenantFiles] SET [AnalysisStatus] = @AnalysisStatus, [Message] = NULLIF(@Message, ''), [LastModifiedDate] = CURRENT_TIMESTAMP,
        [StartDate] = CASE WHEN @AnalysisStatus = 2 THEN CURRENT_TIMESTAMP ELSE [StartDate] END,
        [EndDate] = CASE WHEN @AnalysisStatus IN (3, 4, 5) THEN CURRENT_TIMESTAMP ELSE [EndDate] END
    WHERE [FileID] = @FileID;
GO
CREATE PROCEDURE [dbo].[proc_WS_UpdateLastFileAnalysedEndDate] @JobID uniqueidentifier, @FileID int
AS
    UPDATE [TenantJobs] SET [LastFileAnalysedEndDate] = CURRENT_TIMESTAMP, [EndDate] = CURRENT_TIMESTAMP, [LastModifiedDate] = CURRENT_TIMESTAMP,
        [StartDate] = COALESCE([StartDate], (SELECT [StartDate] FROM [TenantFiles] WHERE [FileID] = @FileID))
    WHERE [JobId] = @JobID;
GO
-- The file's score by the profile and its level: the profile's threshold whose range holds the score.
CREATE PROCEDURE [dbo].[proc_WS_UpdateFileScore] @FileID int, @Score int, @ProfileID int
AS
    UPDATE [TenantFiles] SET [Score] = @Score, [ProfileID] = @ProfileID, [LastModifiedDate] = CURRENT_TIMESTAMP,
        [ScoreLevel] = (SELECT [ThresholdName] FROM [ProfileThresholds] WHERE [ProfileID] = @ProfileID AND @Score >= [StartRange]
            AND ([EndRange] IS NULL OR @Score <= [EndRange]) ORDER BY [StartRange] DESC LIMIT 1)
    WHERE [FileID] = @FileID;
GO
-- @ProfileRegex: <ProfileRegex><Regex RegexID=".." RegexMatchCount=".." />...</ProfileRegex>, the matches of the profile's regular expressions.
CREATE PROCEDURE [dbo].[proc_WS_InsertFileRegex] @FileID int, @ProfileRegex nvarchar(max)
AS
    WITH RECURSIVE [Items] ([Rest], [RegexID], [RegexMatchCount]) AS (SELECT @ProfileRegex, NULL, NULL UNION ALL
        SELECT substr([Rest], instr([Rest], 'RegexMatchCount="') + 17),
            CAST(substr([Rest], instr([Rest], 'RegexID="') + 9, instr(substr([Rest], instr([Rest], 'RegexID="') + 9), '"') - 1) AS int),
            CAST(substr([Rest], instr([Rest], 'RegexMatchCount="') + 17, instr(substr([Rest], instr([Rest], 'RegexMatchCount="') + 17), '"') - 1) AS int)
        FROM [Items] WHERE instr([Rest], 'RegexID="') > 0)
    INSERT INTO [FileRegexMatches] ([FileID], [Name], [RegexMatchCount])
        SELECT @FileID, COALESCE((SELECT MIN(p.[Name]) FROM [ProfileRegex] p WHERE p.[RegexId] = i.[RegexID]),
            (SELECT r.[Name] FROM [Regex] r WHERE r.[RegexId] = i.[RegexID]), CAST(i.[RegexID] AS nvarchar(16))), i.[RegexMatchCount]
        FROM [Items] i WHERE i.[RegexID] IS NOT NULL;
GO
-- The search terms found in the file (its content types, by title) and the profile's tags they make up.
CREATE PROCEDURE [dbo].[proc_WS_InsertFileContentTypes] @FileContentTypes [dbo].[FileContentType] READONLY, @FileID int
AS
    INSERT INTO [FileContentTypes] ([FileID], [ContentType]) SELECT @FileID, s.[Title] FROM @FileContentTypes t JOIN [SubQuestions] s ON s.[SubQuestionID] = t.[SubQuestionID];
GO
CREATE PROCEDURE [dbo].[proc_WS_InsertFileTags] @FileTagType [dbo].[FileTagType] READONLY, @FileID int
AS
    INSERT INTO [FileTags] ([FileID], [TagId]) SELECT @FileID, [TagId] FROM @FileTagType;
GO
CREATE PROCEDURE [dbo].[proc_InsertFileMatches] @fileMatches [dbo].[FileMatchesType] READONLY, @FileID int, @Tenant nvarchar(256)
AS
    INSERT INTO [FileMatches] ([FileID], [SubQuestionID], [ModelTypeID], [RegexID], [Matches], [Tenant])
        SELECT @FileID, NULLIF([SubQuestionId], ''), NULLIF([ModelTypeId], ''), NULLIF([RegexId], ''), [Matches], @Tenant FROM @fileMatches;
GO
CREATE PROCEDURE [dbo].[proc_GetAnalyzedMatchCollection] @FileID int, @Tenant nvarchar(256)
AS
    SELECT [FileID] AS [FileId], [SubQuestionID], [Matches] FROM [FileMatches] WHERE [FileID] = @FileID AND [Tenant] = @Tenant;
GO
-- Keeps the file's content hash and answers an earlier file of the same content analysed by the same profile (0: none).
CREATE PROCEDURE [dbo].[proc_WS_GetMatchedScanFiles] @FileID int, @ProfileID int, @HashValue varbinary(64)
AS
    UPDATE [TenantFiles] SET [HashValue] = @HashValue WHERE [FileID] = @FileID;
    SELECT COALESCE(MAX([FileID]), 0) FROM [TenantFiles] WHERE [HashValue] = @HashValue AND [ProfileID] = @ProfileID AND [FileID] <> @FileID AND [AnalysisStatus] = 3;
GO
-- The result of an earlier file of the same content and profile, copied to the file (with its matches when they are collected).
CREATE PROCEDURE [dbo].[proc_WS_CopyFileResult] @MatchedFileID int, @FileID int, @CanCollectMatches bit
AS
    UPDATE [TenantFiles] SET [Score] = (SELECT [Score] FROM [TenantFiles] WHERE [FileID] = @MatchedFileID),
        [ScoreLevel] = (SELECT [ScoreLevel] FROM [TenantFiles] WHERE [FileID] = @MatchedFileID),
        [ProfileID] = (SELECT [ProfileID] FROM [TenantFiles] WHERE [FileID] = @MatchedFileID), [LastModifiedDate] = CURRENT_TIMESTAMP
    WHERE [FileID] = @FileID;
    INSERT INTO [FileRegexMatches] ([FileID], [Name], [RegexMatchCount]) SELECT @FileID, [Name], [RegexMatchCount] FROM [FileRegexMatches] WHERE [FileID] = @MatchedFileID;
    INSERT INTO [FileContentTypes] ([FileID], [ContentType]) SELECT @FileID, [ContentType] FROM [FileContentTypes] WHERE [FileID] = @MatchedFileID;
    INSERT INTO [FileTags] ([FileID], [TagId]) SELECT @FileID, [TagId] FROM [FileTags] WHERE [FileID] = @MatchedFileID;
    INSERT INTO [FileMatches] ([FileID], [SubQuestionID], [ModelTypeID], [RegexID], [Matches], [Tenant])
        SELECT @FileID, [SubQuestionID], [ModelTypeID], [RegexID], [Matches], [Tenant] FROM [FileMatches] WHERE [FileID] = @MatchedFileID AND @CanCollectMatches = 1;
GO
-- 1 when files are analysed (status Running) while no FileAnalysis job (JobCode 8) runs.
CREATE PROCEDURE [dbo].[proc_WS_CheckDataInconsistency]
AS
    SELECT EXISTS (SELECT 1 FROM [TenantFiles] WHERE [AnalysisStatus] = 2) AND NOT EXISTS (SELECT 1 FROM [Jobs] WHERE [Code] = 8 AND [State] IN (1, 3, 10));
GO
-- 1 when a job holds the same file (name, tenant file id, parent) twice.
CREATE PROCEDURE [dbo].[proc_WS_CheckDataDuplicacy]
AS
    SELECT EXISTS (SELECT 1 FROM [TenantFiles] GROUP BY [JobId], [FileName], [TenantFileID], [ParentFileID] HAVING COUNT(*) > 1);
GO
CREATE PROCEDURE [dbo].[proc_WS_CheckFile] @TenantFileID nvarchar(256)
AS
    SELECT EXISTS (SELECT 1 FROM [TenantFiles] WHERE [TenantFileID] = @TenantFileID);
GO
CREATE PROCEDURE [dbo].[proc_GetScannedFileCountByTenant] @TenantID nvarchar(256)
AS
    SELECT COUNT(*) FROM [TenantFiles] f JOIN [TenantJobs] j ON j.[JobId] = f.[JobId] WHERE j.[TenantId] = @TenantID AND f.[AnalysisStatus] IN (3, 5);
GO
