-- The support service's job queue (061 SupportService/JobsData, JobsHistoryData; 072 ServiceManager's dispatch loop). State is
-- 034's JobState (0 Created, 1 Scheduled, 2 Queued, 3 Running, 4 Success, 5 Failed, 10 Starting), Code its JobCode (2-7 model
-- training, 8 FileAnalysis, 9 MaintenanceJob). TenantJob: the FileAnalysis job's analysis job (TenantJobs.JobId) as text.
CREATE TABLE [Jobs] (
    [JobID] uniqueidentifier NOT NULL PRIMARY KEY,
    [Code] int NOT NULL,
    [CustomFields] nvarchar(max) NULL,
    [State] int NOT NULL DEFAULT 0,
    [IsDeleted] bit NOT NULL DEFAULT 0,
    [ScheduleDate] datetime NULL,
    [LeaseExpiryDate] datetime NULL,
    [ControllingJobID] uniqueidentifier NULL,
    [TenantJob] nvarchar(256) NULL,
    [Tenant] nvarchar(256) NULL,
    [CoreJobId] uniqueidentifier NULL,
    [ServerID] int NULL,
    [LockHost] nvarchar(256) NULL,
    [StartDate] datetime NULL,
    [EndDate] datetime NULL,
    [CreatedDate] datetime NOT NULL DEFAULT CURRENT_TIMESTAMP
);
CREATE TABLE [JobsHistory] (
    [JobID] uniqueidentifier NOT NULL,
    [Message] nvarchar(max) NULL,
    [StackTrace] nvarchar(max) NULL,
    [Created] datetime NOT NULL DEFAULT CURRENT_TIMESTAMP
);
CREATE TYPE [dbo].[JobLeaseType] AS TABLE ([JobID] nvarchar(64), [LeaseExpiryDate] datetime);
-- The maintenance job stands in the queue: nothing submits it, the service asks for it every 30 s (proc_SS_CheckMaintenanceJob).
INSERT INTO [Jobs] ([JobID], [Code]) VALUES (NEWID(), 9);
GO
CREATE PROCEDURE [dbo].[proc_SS_SubmitJob] @Code int, @CustomFields nvarchar(max), @ScheduleDate datetime, @LeaseExpiryDate datetime,
    @ControllingJobID uniqueidentifier, @TenantJob nvarchar(256), @Tenant nvarchar(256), @CoreJobId uniqueidentifier
AS
    INSERT INTO [Jobs] ([JobID], [Code], [CustomFields], [ScheduleDate], [LeaseExpiryDate], [ControllingJobID], [TenantJob], [Tenant], [CoreJobId])
        VALUES (NEWID(), @Code, @CustomFields, @ScheduleDate, @LeaseExpiryDate, @ControllingJobID, @TenantJob, @Tenant, @CoreJobId);
    SELECT [JobID] FROM [Jobs] WHERE rowid = last_insert_rowid();
GO
-- Hands the oldest due job (Created or Queued, not the maintenance job) to the server: Scheduled on it. A training job only
-- while fewer than @ModelTrainingServerLimit training jobs are on a server.
CREATE PROCEDURE [dbo].[proc_SS_GetJob] @ModelTrainingServerLimit int, @ServerID int, @LockHost nvarchar(256)
AS
    UPDATE [Jobs] SET [State] = 1, [ServerID] = @ServerID, [LockHost] = @LockHost WHERE [JobID] = (SELECT [JobID] FROM [Jobs]
        WHERE [State] IN (0, 2) AND [Code] <> 9 AND [IsDeleted] = 0 AND ([ScheduleDate] IS NULL OR datetime([ScheduleDate]) <= datetime('now'))
            AND ([Code] NOT BETWEEN 2 AND 7 OR (SELECT COUNT(*) FROM [Jobs] WHERE [Code] BETWEEN 2 AND 7 AND [State] IN (1, 3, 10)) < @ModelTrainingServerLimit)
        ORDER BY [CreatedDate], rowid LIMIT 1);
    SELECT [JobID], [Code], [CustomFields], [IsDeleted], [TenantJob], [CoreJobId], [LeaseExpiryDate] FROM [Jobs]
        WHERE changes() > 0 AND [State] = 1 AND [ServerID] = @ServerID AND [LockHost] = @LockHost ORDER BY rowid DESC LIMIT 1;
GO
-- The maintenance job (@Code) whenever it is not running, for one server at a time.
CREATE PROCEDURE [dbo].[proc_SS_CheckMaintenanceJob] @Code int, @LockHost nvarchar(256)
AS
    UPDATE [Jobs] SET [State] = 1, [LockHost] = @LockHost WHERE [JobID] = (SELECT [JobID] FROM [Jobs]
        WHERE [Code] = @Code AND [State] NOT IN (1, 3, 6, 7, 10) AND ([ScheduleDate] IS NULL OR datetime([ScheduleDate]) <= datetime('now'))
            AND NOT EXISTS (SELECT 1 FROM [Jobs] WHERE [Code] = @Code AND [State] IN (1, 3, 10)) ORDER BY [CreatedDate] LIMIT 1);
    SELECT [JobID], [Code], [CustomFields], [IsDeleted], [TenantJob], [CoreJobId], [LeaseExpiryDate] FROM [Jobs]
        WHERE changes() > 0 AND [Code] = @Code AND [State] = 1 AND [LockHost] = @LockHost LIMIT 1;
GO
CREATE PROCEDURE [dbo].[proc_SS_UpdateJobState] @JobID uniqueidentifier, @State int
AS
    UPDATE [Jobs] SET [State] = @State WHERE [JobID] = @JobID;
GO
CREATE PROCEDURE [dbo].[proc_SS_UpdateJobDate] @JobID uniqueidentifier, @Date datetime, @IsStartDate bit
AS
    UPDATE [Jobs] SET [StartDate] = CASE WHEN @IsStartDate = 1 THEN @Date ELSE [StartDate] END,
        [EndDate] = CASE WHEN @IsStartDate = 1 THEN [EndDate] ELSE @Date END WHERE [JobID] = @JobID;
GO
CREATE PROCEDURE [dbo].[proc_SS_InsertJobHistory] @JobID uniqueidentifier, @Message nvarchar(max), @StackTrace nvarchar(max)
AS
    INSERT INTO [JobsHistory] ([JobID], [Message], [StackTrace]) VALUES (@JobID, @Message, @StackTrace);
GO
CREATE PROCEDURE [dbo].[proc_SS_IsDeletedJob] @JobID uniqueidentifier
AS
    SELECT [IsDeleted] FROM [Jobs] WHERE [JobID] = @JobID;
GO
CREATE PROCEDURE [dbo].[proc_SS_GetJobStatus] @JobID uniqueidentifier
AS
    SELECT [State] FROM [Jobs] WHERE [JobID] = @JobID;
GO
-- Queued or running jobs of a code (a training or export job is submitted once).
CREATE PROCEDURE [dbo].[proc_SS_CheckJobExists] @Code int
AS
    SELECT COUNT(*) FROM [Jobs] WHERE [Code] = @Code AND [State] IN (0, 1, 2, 3, 10);
GO
-- Jobs left running or starting by a server that no longer runs them (no activity row): they are queued again.
CREATE PROCEDURE [dbo].[proc_SS_CheckOrphanJobs]
AS
    SELECT [JobID] AS [TmpJobID], [Code] AS [TmpCode], [CustomFields] AS [TmpCustomFields] FROM [Jobs]
        WHERE [State] IN (1, 3, 10) AND [JobID] NOT IN (SELECT [JobId] FROM [ServersActivity]);
    UPDATE [Jobs] SET [State] = 2, [ServerID] = NULL, [LockHost] = NULL
        WHERE [State] IN (1, 3, 10) AND [JobID] NOT IN (SELECT [JobId] FROM [ServersActivity]);
GO
CREATE PROCEDURE [dbo].[proc_SS_UpdateFileStatusForOrphanJobs] @FileID int
AS
    UPDATE [TenantFiles] SET [AnalysisStatus] = 1, [LastModifiedDate] = CURRENT_TIMESTAMP WHERE [FileID] = @FileID;
GO
-- Queued or running jobs with a lease (cloud jobs), whose lease the maintenance job extends.
CREATE PROCEDURE [dbo].[proc_SS_GetJobsForLeaseExtend]
AS
    SELECT [JobID], [CustomFields], [CoreJobId], [Tenant], [CreatedDate] FROM [Jobs] WHERE [LeaseExpiryDate] IS NOT NULL AND [State] IN (0, 1, 2, 3, 10);
GO
-- @Jobs' JobID is the GUID as text; the table holds GUIDs as .NET stores them (16 bytes, the first three groups reversed).
CREATE PROCEDURE [dbo].[proc_SS_UpdateLeaseExpiryDate] @Jobs [dbo].[JobLeaseType] READONLY
AS
    UPDATE [Jobs] SET [LeaseExpiryDate] = (SELECT t.[LeaseExpiryDate] FROM @Jobs t WHERE upper(substr(t.[JobID], 7, 2) || substr(t.[JobID], 5, 2) || substr(t.[JobID], 3, 2)
        || substr(t.[JobID], 1, 2) || substr(t.[JobID], 12, 2) || substr(t.[JobID], 10, 2) || substr(t.[JobID], 17, 2) || substr(t.[JobID], 15, 2)
        || substr(t.[JobID], 20, 4) || substr(t.[JobID], 25, 12)) = hex([Jobs].[JobID]))
    WHERE hex([JobID]) IN (SELECT upper(substr(t.[JobID], 7, 2) || substr(t.[JobID], 5, 2) || substr(t.[JobID], 3, 2) || substr(t.[JobID], 1, 2)
        || substr(t.[JobID], 12, 2) || substr(t.[JobID], 10, 2) || substr(t.[JobID], 17, 2) || substr(t.[JobID], 15, 2) || substr(t.[JobID], 20, 4)
        || substr(t.[JobID], 25, 12)) FROM @Jobs t);
GO
-- The files of each analysis job still waiting for analysis.
CREATE PROCEDURE [dbo].[proc_SS_GetTenantWiseJobs]
AS
    SELECT j.[TenantId], j.[TenantJobId], COUNT(*) AS [Count] FROM [TenantFiles] f JOIN [TenantJobs] j ON j.[JobId] = f.[JobId]
        WHERE f.[AnalysisStatus] IN (0, 1) GROUP BY j.[TenantId], j.[TenantJobId];
GO
-- The maintenance job's statistics of the analysis jobs (TenantJobs' counts), as of @LastTime.
CREATE PROCEDURE [dbo].[proc_WS_CalculateRegexMatchCount] @LastTime datetime
AS
    UPDATE [TenantJobs] SET [RegexMatchCount] = (SELECT COALESCE(SUM(r.[RegexMatchCount]), 0) FROM [FileRegexMatches] r
        JOIN [TenantFiles] f ON f.[FileID] = r.[FileID] WHERE f.[JobId] = [TenantJobs].[JobId]), [LastStatisticsModifiedDate] = @LastTime;
GO
CREATE PROCEDURE [dbo].[proc_WS_CalculateThresholdCount] @LastTime datetime
AS
    UPDATE [TenantJobs] SET
        [NoneCount] = (SELECT COUNT(*) FROM [TenantFiles] f WHERE f.[JobId] = [TenantJobs].[JobId] AND f.[ScoreLevel] = 'None'),
        [MildCount] = (SELECT COUNT(*) FROM [TenantFiles] f WHERE f.[JobId] = [TenantJobs].[JobId] AND f.[ScoreLevel] = 'Mild'),
        [ModerateCount] = (SELECT COUNT(*) FROM [TenantFiles] f WHERE f.[JobId] = [TenantJobs].[JobId] AND f.[ScoreLevel] = 'Moderate'),
        [SevereCount] = (SELECT COUNT(*) FROM [TenantFiles] f WHERE f.[JobId] = [TenantJobs].[JobId] AND f.[ScoreLevel] = 'Severe'),
        [UnableToDetermineCount] = (SELECT COUNT(*) FROM [TenantFiles] f WHERE f.[JobId] = [TenantJobs].[JobId] AND f.[Score] < 0),
        [LastStatisticsModifiedDate] = @LastTime;
GO
CREATE PROCEDURE [dbo].[proc_WS_CalculateHighRiskSearchTermsCount] @LastTime datetime
AS
    UPDATE [TenantJobs] SET [HighRiskSearchTermsCount] = (SELECT COUNT(*) FROM [FileContentTypes] c JOIN [TenantFiles] f ON f.[FileID] = c.[FileID]
        WHERE f.[JobId] = [TenantJobs].[JobId] AND f.[ScoreLevel] = 'Severe'), [LastStatisticsModifiedDate] = @LastTime;
GO
CREATE PROCEDURE [dbo].[proc_WS_CalculateFilesCount] @LastTime datetime
AS
    UPDATE [TenantJobs] SET
        [ParentFilesCount] = (SELECT COUNT(*) FROM [TenantFiles] f WHERE f.[JobId] = [TenantJobs].[JobId] AND f.[ParentFileID] IS NULL),
        [ChildFilesCount] = (SELECT COUNT(*) FROM [TenantFiles] f WHERE f.[JobId] = [TenantJobs].[JobId] AND f.[ParentFileID] IS NOT NULL),
        [ErrorFilesCount] = (SELECT COUNT(*) FROM [TenantFiles] f WHERE f.[JobId] = [TenantJobs].[JobId] AND f.[AnalysisStatus] = 4),
        [UnableToReadCount] = (SELECT COUNT(*) FROM [TenantFiles] f WHERE f.[JobId] = [TenantJobs].[JobId] AND f.[Message] = 'Unable to Read'),
        [PendingFilesCount] = (SELECT COUNT(*) FROM [TenantFiles] f WHERE f.[JobId] = [TenantJobs].[JobId] AND f.[AnalysisStatus] IN (0, 1, 2)),
        [SuccessFilesCount] = (SELECT COUNT(*) FROM [TenantFiles] f WHERE f.[JobId] = [TenantJobs].[JobId] AND f.[AnalysisStatus] IN (3, 5)),
        [LastStatisticsModifiedDate] = @LastTime;
GO
-- The files analysed per tenant (the metric service's count).
CREATE PROCEDURE [dbo].[proc_WS_GetFileCountForMetric]
AS
    SELECT j.[TenantId] AS [TenantID], COUNT(*) AS [FileAnalyzed] FROM [TenantFiles] f JOIN [TenantJobs] j ON j.[JobId] = f.[JobId]
        WHERE f.[AnalysisStatus] IN (3, 5) GROUP BY j.[TenantId];
GO
