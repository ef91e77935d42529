-- Files of the analysis jobs and their results (061 FileAnalysisData, FileAnalysisJobData, TagData; 034 TenantFilesInfo,
-- AnalysisJobDetailInfo, SeverityDetailInfo, TagResultInfo read through 012's SqlTableStorage from the views). A file
-- is scored by its job's profile (Score, ScoreLevel: None, Mild, Moderate, Severe); AnalysisStatus is 034's
-- FileAnalysisStatus (0 queued, 1 queued for a server, 2 running, 3 processed, 4 error, 5 partially processed).
CREATE TABLE [TenantFiles] (
    [FileID] int NOT NULL PRIMARY KEY,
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
    [LastModifiedDate] datetime NULL
);
CREATE TABLE [FileRegexMatches] ([FileID] int NOT NULL, [Name] nvarchar(256) NOT NULL, [RegexMatchCount] int NOT NULL);
CREATE TABLE [FileContentTypes] ([FileID] int NOT NULL, [ContentType] nvarchar(256) NOT NULL);
CREATE TABLE [FileTags] ([FileID] int NOT NULL, [TagId] int NOT NULL);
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
