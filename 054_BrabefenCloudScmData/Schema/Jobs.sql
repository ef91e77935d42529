-- Analysis jobs and their files with the results the dashboard and the search-term report read (054 DashboardData,
-- FileAnalysisJobData, FileAnalysisData, SearchTermsData, JobData); the analysis service writes them. AnalysisStatus:
-- 0 created, 1 queued, 2 running, 3 success, 4 failed; ScoreLevel: None, Mild, Moderate, Severe.
-- vw_AnalysisJobs is the [SqlTable] of 054's AnalysisJobInfo (the Jobs list, through 012's SqlTableStorage).
CREATE TABLE [FileAnalysisJobs] (
    [JobID] uniqueidentifier NOT NULL PRIMARY KEY,
    [TenantJobID] nvarchar(256) NULL,
    [TenantID] nvarchar(256) NOT NULL,
    [JobType] nvarchar(64) NULL,
    [UserName] nvarchar(256) NULL,
    [CreatedDate] datetime NOT NULL DEFAULT CURRENT_TIMESTAMP,
    [EndDate] datetime NULL,
    [ExecutionTime] int NULL,
    [ParentFilesCount] int NULL,
    [ContentScanMatches] int NULL,
    [RegexMatchCount] int NULL,
    [RiskScore] float NULL,
    [Created] datetime NULL,
    [LastModified] datetime NULL
);
CREATE TABLE [Files] (
    [FileID] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [JobID] uniqueidentifier NULL,
    [TenantID] nvarchar(256) NOT NULL,
    [TenantFileID] nvarchar(256) NULL,
    [FileName] nvarchar(1024) NULL,
    [UserName] nvarchar(256) NULL,
    [AnalysisStatus] int NOT NULL DEFAULT 0,
    [Message] nvarchar(max) NULL,
    [Score] int NULL,
    [ScoreLevel] nvarchar(64) NULL,
    [UploadDate] datetime NULL,
    [StartDate] datetime NULL,
    [EndDate] datetime NULL
);
CREATE TABLE [FileSearchTermResults] ([FileID] int NOT NULL, [SubQuestionID] int NOT NULL, [Score] int NULL, [ScoreLevel] nvarchar(64) NOT NULL);
CREATE TABLE [FileRegexMatches] ([FileID] int NOT NULL, [Regex] nvarchar(256) NOT NULL, [MatchCount] int NOT NULL);
CREATE TABLE [FileContentTypes] ([FileID] int NOT NULL, [ContentType] nvarchar(256) NOT NULL);
CREATE TABLE [JobQueue] (
    [JobQueueID] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [JobCode] int NOT NULL,
    [CustomFields] nvarchar(max) NULL,
    [ScheduleDate] datetime NULL,
    [LeaseExpiryDate] datetime NULL,
    [ControllingJobID] nvarchar(256) NULL,
    [TenantJob] nvarchar(256) NULL,
    [Tenant] nvarchar(256) NULL,
    [CoreJobID] nvarchar(256) NULL,
    [CreatedDate] datetime NOT NULL DEFAULT CURRENT_TIMESTAMP
);
CREATE VIEW [vw_AnalysisJobs] AS
    SELECT [JobID] AS [JobId], [TenantJobID] AS [TenantJobId], [CreatedDate], [EndDate], [ExecutionTime], [ParentFilesCount],
        [ContentScanMatches], [RegexMatchCount], [JobType], [TenantID], [Created], [LastModified] FROM [FileAnalysisJobs];
GO
CREATE PROCEDURE [dbo].[proc_WS_GetFileAnalysisThresholdCount] @TenantID nvarchar(256)
AS
    SELECT COALESCE(SUM(CASE WHEN [ScoreLevel] = 'Severe' THEN 1 ELSE 0 END), 0) AS [Severe],
        COALESCE(SUM(CASE WHEN [ScoreLevel] = 'Moderate' THEN 1 ELSE 0 END), 0) AS [Moderate],
        COALESCE(SUM(CASE WHEN [ScoreLevel] = 'Mild' THEN 1 ELSE 0 END), 0) AS [Mild],
        COUNT(*) AS [FilesAnalyzed]
    FROM [Files] WHERE [TenantID] = @TenantID AND [AnalysisStatus] = 3;
GO
CREATE PROCEDURE [dbo].[proc_WS_GetLastJobAnalysisCount] @TenantID nvarchar(256)
AS
    SELECT (SELECT COUNT(*) FROM [Files] f WHERE f.[JobID] = j.[JobID] AND f.[ScoreLevel] = 'Severe') AS [SevereCount],
        (SELECT COUNT(*) FROM [Files] f WHERE f.[JobID] = j.[JobID] AND f.[ScoreLevel] = 'Moderate') AS [ModerateCount],
        (SELECT COUNT(*) FROM [Files] f WHERE f.[JobID] = j.[JobID] AND f.[ScoreLevel] = 'Mild') AS [MildCount],
        (SELECT COUNT(*) FROM [Files] f WHERE f.[JobID] = j.[JobID] AND f.[ScoreLevel] = 'None') AS [NoneCount],
        j.[EndDate]
    FROM [FileAnalysisJobs] j WHERE j.[TenantID] = @TenantID AND j.[EndDate] IS NOT NULL ORDER BY j.[EndDate] DESC LIMIT 1;
GO
CREATE PROCEDURE [dbo].[proc_WS_GetAnalysisJobs] @TenantID nvarchar(256)
AS
    SELECT [TenantJobID] FROM [FileAnalysisJobs] WHERE [TenantID] = @TenantID ORDER BY [CreatedDate] DESC;
GO
CREATE PROCEDURE [dbo].[proc_WS_GetSearchTermsCount] @TenantID nvarchar(256)
AS
    SELECT q.[Title] AS [SearchTerms], COUNT(r.[FileID]) AS [SearchTermCount] FROM [SubQuestions] q
        JOIN [FileSearchTermResults] r ON r.[SubQuestionID] = q.[SubQuestionID] AND r.[ScoreLevel] <> 'None'
        WHERE q.[TenantID] = @TenantID GROUP BY q.[Title] ORDER BY [SearchTermCount] DESC;
GO
CREATE PROCEDURE [dbo].[proc_WS_GetHighRiskSearchTermsCount] @TenantID nvarchar(256)
AS
    SELECT (SELECT COUNT(*) FROM [SubQuestions] q WHERE q.[TenantID] = @TenantID
            AND EXISTS (SELECT 1 FROM [FileSearchTermResults] r WHERE r.[SubQuestionID] = q.[SubQuestionID] AND r.[ScoreLevel] = 'Severe')) AS [HighRiskSearchTermsCount],
        (SELECT COUNT(*) FROM [SubQuestions] q WHERE q.[TenantID] = @TenantID
            AND NOT EXISTS (SELECT 1 FROM [FileSearchTermResults] r WHERE r.[SubQuestionID] = q.[SubQuestionID] AND r.[ScoreLevel] <> 'None')) AS [NoRiskSearchTermsCount];
GO
CREATE PROCEDURE [dbo].[proc_WS_GetRiskScore] @TenantID nvarchar(256), @ScanSequence int
AS
    SELECT [TenantJobID], [RiskScore] FROM [FileAnalysisJobs] WHERE [TenantID] = @TenantID AND [EndDate] IS NOT NULL
        ORDER BY [EndDate] DESC LIMIT 1 OFFSET (@ScanSequence - 1);
GO
CREATE PROCEDURE [dbo].[proc_WS_GetScanCount] @TenantID nvarchar(256)
AS
    SELECT COUNT(*) AS [ScanCount] FROM [FileAnalysisJobs] WHERE [TenantID] = @TenantID;
GO
CREATE PROCEDURE [dbo].[proc_WS_GetJobCount] @TenantID nvarchar(256)
AS
    SELECT COUNT(*) FROM [FileAnalysisJobs] WHERE [TenantID] = @TenantID;
GO
CREATE PROCEDURE [dbo].[proc_GetFileAnalysisJobHistory] @TenantID nvarchar(256), @SkipRecords int, @TopRecords int
AS
    SELECT [JobID], [TenantJobID], [CreatedDate] AS [Submitted], [EndDate] AS [Completed], [ExecutionTime], [ParentFilesCount] AS [FileSubmitted],
        [ContentScanMatches], [RegexMatchCount] AS [RegexMatches]
    FROM [FileAnalysisJobs] WHERE [TenantID] = @TenantID ORDER BY [CreatedDate] DESC LIMIT @TopRecords OFFSET @SkipRecords;
GO
CREATE PROCEDURE [dbo].[proc_GetJobDetail] @JobID uniqueidentifier, @UserName nvarchar(256)
AS
    SELECT j.[TenantJobID], j.[ContentScanMatches], j.[RegexMatchCount] AS [RegexMatchs], j.[ParentFilesCount] AS [FileSubmitted],
        (SELECT COUNT(*) FROM [Files] f WHERE f.[JobID] = j.[JobID] AND f.[AnalysisStatus] IN (0, 1, 2)) AS [TotalInProcessFileCount],
        (SELECT COUNT(*) FROM [Files] f WHERE f.[JobID] = j.[JobID] AND f.[AnalysisStatus] = 4) AS [TotalFileErrorCount],
        (SELECT COUNT(*) FROM [Files] f WHERE f.[JobID] = j.[JobID] AND f.[AnalysisStatus] = 3) AS [TotalAnalyzedFileCount],
        (SELECT MIN(f.[StartDate]) FROM [Files] f WHERE f.[JobID] = j.[JobID]) AS [FirstFileStarted],
        (SELECT MIN(f.[UploadDate]) FROM [Files] f WHERE f.[JobID] = j.[JobID]) AS [FirstFileUploaded],
        (SELECT MAX(f.[UploadDate]) FROM [Files] f WHERE f.[JobID] = j.[JobID]) AS [LastFileUploaded],
        (SELECT MAX(f.[EndDate]) FROM [Files] f WHERE f.[JobID] = j.[JobID]) AS [LastFileCompleted],
        CASE WHEN j.[EndDate] IS NULL THEN 'In Progress' ELSE 'Completed' END AS [JobStatus]
    FROM [FileAnalysisJobs] j WHERE j.[JobID] = @JobID;
GO
CREATE PROCEDURE [dbo].[proc_WS_GetFileDetails] @FileID int, @TenantID nvarchar(256)
AS
    SELECT [TenantFileID], [Score] FROM [Files] WHERE [FileID] = @FileID AND [TenantID] = @TenantID;
GO
CREATE PROCEDURE [dbo].[proc_WS_GetGlobalQueueLength]
AS
    SELECT COUNT(*) FROM [Files] WHERE [AnalysisStatus] IN (0, 1);
GO
CREATE PROCEDURE [dbo].[proc_GetScannedFileCountByTenant] @TenantID nvarchar(256)
AS
    SELECT COUNT(*) FROM [Files] WHERE [TenantID] = @TenantID AND [AnalysisStatus] = 3;
GO
CREATE PROCEDURE [dbo].[proc_WS_GetSearchTermsReport] @TenantID nvarchar(256), @SearchTerm int, @UserName nvarchar(256)
AS
    SELECT COUNT(*) AS [FilesUploaded], COALESCE(SUM(CASE WHEN [AnalysisStatus] = 3 THEN 1 ELSE 0 END), 0) AS [FilesProcessed]
        FROM [Files] WHERE [TenantID] = @TenantID;
    SELECT r.[ScoreLevel], COUNT(*) AS [Count] FROM [FileSearchTermResults] r JOIN [Files] f ON f.[FileID] = r.[FileID]
        WHERE f.[TenantID] = @TenantID AND r.[SubQuestionID] = @SearchTerm GROUP BY r.[ScoreLevel];
    SELECT COALESCE(SUM(m.[MatchCount]), 0) AS [RegexCheckMatches] FROM [FileRegexMatches] m JOIN [Files] f ON f.[FileID] = m.[FileID]
        WHERE f.[TenantID] = @TenantID;
GO
CREATE PROCEDURE [dbo].[proc_WS_GetSearchTermsReportPaging] @TenantID nvarchar(256), @SearchTerm int, @UserName nvarchar(256), @SkipRecords int, @TopRecords int
AS
    SELECT f.[FileID], f.[TenantFileID], f.[FileName], f.[AnalysisStatus], f.[Message], r.[ScoreLevel] FROM [Files] f
        JOIN [FileSearchTermResults] r ON r.[FileID] = f.[FileID] AND r.[SubQuestionID] = @SearchTerm
        WHERE f.[TenantID] = @TenantID ORDER BY f.[FileID] LIMIT @TopRecords OFFSET @SkipRecords;
GO
CREATE PROCEDURE [dbo].[proc_WS_GetSearchTermsFilesCount] @TenantID nvarchar(256), @SearchTerm int, @UserName nvarchar(256)
AS
    SELECT COUNT(*) FROM [Files] f JOIN [FileSearchTermResults] r ON r.[FileID] = f.[FileID] AND r.[SubQuestionID] = @SearchTerm
        WHERE f.[TenantID] = @TenantID;
GO
CREATE PROCEDURE [dbo].[proc_WS_GetSearchTermsRegexDetail] @FileID int, @TenantID nvarchar(256)
AS
    SELECT m.[Regex], m.[MatchCount] FROM [FileRegexMatches] m JOIN [Files] f ON f.[FileID] = m.[FileID]
        WHERE m.[FileID] = @FileID AND f.[TenantID] = @TenantID ORDER BY m.[Regex];
GO
CREATE PROCEDURE [dbo].[proc_WS_GetFileContentTypes] @FileID int, @TenantID nvarchar(256)
AS
    SELECT c.[ContentType] FROM [FileContentTypes] c JOIN [Files] f ON f.[FileID] = c.[FileID]
        WHERE c.[FileID] = @FileID AND f.[TenantID] = @TenantID;
GO
CREATE PROCEDURE [dbo].[proc_SS_SubmitJob] @JobCode int, @CustomFields nvarchar(max), @ScheduleDate datetime, @LeaseExpiryDate datetime,
    @ControllingJobID nvarchar(256), @TenantJob nvarchar(256), @Tenant nvarchar(256), @CoreJobID nvarchar(256)
AS
    INSERT INTO [JobQueue] ([JobCode], [CustomFields], [ScheduleDate], [LeaseExpiryDate], [ControllingJobID], [TenantJob], [Tenant], [CoreJobID])
        VALUES (@JobCode, @CustomFields, @ScheduleDate, @LeaseExpiryDate, @ControllingJobID, @TenantJob, @Tenant, @CoreJobID);
    SELECT last_insert_rowid() AS [JobQueueID];
GO
