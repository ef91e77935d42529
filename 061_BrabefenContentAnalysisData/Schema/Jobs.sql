-- Analysis jobs of the tenants with their file statistics (034 TenantJobsInfo, TenantwiseJobInfo, read through 012's
-- SqlTableStorage from the views; 061 JobsData.InsertJob, SuspendResume).
-- 061's DataLayerModule reads TenantJobsInfo (and TenantFilesInfo) in the core storage scope: their views' Tenant is 'core'.
CREATE TABLE [TenantJobs] (
    [JobId] uniqueidentifier NOT NULL PRIMARY KEY,
    [TenantId] nvarchar(256) NOT NULL,
    [JobType] int NOT NULL,
    [TenantJobId] nvarchar(256) NULL,
    [Status] int NOT NULL DEFAULT 0,
    [CreatedDate] datetime NOT NULL DEFAULT CURRENT_TIMESTAMP,
    [StartDate] datetime NULL,
    [EndDate] datetime NULL,
    [LastFileAnalysedEndDate] datetime NULL,
    [ParentFilesCount] int NULL,
    [ChildFilesCount] int NULL,
    [RegexMatchCount] int NULL,
    [HighRiskSearchTermsCount] int NULL,
    [NoneCount] int NULL,
    [MildCount] int NULL,
    [ModerateCount] int NULL,
    [SevereCount] int NULL,
    [ErrorFilesCount] int NULL,
    [UnableToReadCount] int NULL,
    [PendingFilesCount] int NULL,
    [SuccessFilesCount] int NULL,
    [UnableToDetermineCount] int NULL,
    [LastModifiedDate] datetime NULL,
    [LastStatisticsModifiedDate] datetime NULL,
    [TempLastStatisticsModifiedDate] datetime NULL
);
GO
CREATE VIEW [vw_Tenant_Jobs] AS
    SELECT [JobId], [TenantId], [JobType], [CreatedDate], [TenantJobId], [StartDate], [EndDate], [LastFileAnalysedEndDate],
        [ParentFilesCount], [ChildFilesCount], [RegexMatchCount], [HighRiskSearchTermsCount], [NoneCount], [MildCount], [ModerateCount],
        [SevereCount], [ErrorFilesCount], [UnableToReadCount], [PendingFilesCount], [SuccessFilesCount], [UnableToDetermineCount],
        [LastModifiedDate], [LastStatisticsModifiedDate], [TempLastStatisticsModifiedDate],
        'core' AS [Tenant], [CreatedDate] AS [Created], [LastModifiedDate] AS [LastModified]
    FROM [TenantJobs];
GO
-- Status: the JobState number (034).
CREATE VIEW [vw_Tenantwise_Jobs] AS
    SELECT [JobId], [TenantJobId], CAST([Status] AS nvarchar(16)) AS [Status], [TenantId] AS [Tenant], [CreatedDate] AS [Created], [LastModifiedDate] AS [LastModified]
    FROM [TenantJobs];
GO
CREATE PROCEDURE [dbo].[proc_SS_UpdateSuspendResumeJobs] @JobId uniqueidentifier, @Status int
AS
    UPDATE [TenantJobs] SET [Status] = @Status, [LastModifiedDate] = CURRENT_TIMESTAMP WHERE [JobId] = @JobId;
GO
-- A job submitted by name (the tenant's job id); a name already submitted answers its job.
CREATE PROCEDURE [dbo].[proc_WS_InsertJob] @TenantID nvarchar(256), @JobType int, @TenantJobID nvarchar(256)
AS
    INSERT INTO [TenantJobs] ([JobId], [TenantId], [JobType], [TenantJobId], [LastModifiedDate])
        SELECT NEWID(), @TenantID, @JobType, @TenantJobID, CURRENT_TIMESTAMP
        WHERE NOT EXISTS (SELECT 1 FROM [TenantJobs] WHERE [TenantId] = @TenantID AND [TenantJobId] = @TenantJobID);
    SELECT [JobId] FROM [TenantJobs] WHERE [TenantId] = @TenantID AND [TenantJobId] = @TenantJobID;
GO
