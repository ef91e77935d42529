-- System status of the results service (061 ServiceData, ServerData, FileAnalysisData): the web services with their
-- health (the support service writes them), and the system health the maintenance job last wrote.
CREATE TABLE [WebServices] (
    [ServiceID] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [ServiceName] nvarchar(256) NOT NULL,
    [ServiceEndpoint] nvarchar(1024) NOT NULL,
    [RequestType] nvarchar(16) NULL,
    [ServiceType] smallint NULL,
    [ServiceHealth] smallint NULL,
    [ServiceHealthDate] datetime NULL
);
CREATE TABLE [SystemHealth] (
    [Health] nvarchar(64) NOT NULL,
    [Message] nvarchar(max) NULL,
    [ModifyDate] datetime NULL
);
GO
CREATE PROCEDURE [dbo].[proc_SS_GetWebServices]
AS
    SELECT [ServiceID], [ServiceEndpoint], [ServiceName], [ServiceHealth], [RequestType], [ServiceHealthDate], [ServiceType] FROM [WebServices];
GO
CREATE PROCEDURE [dbo].[proc_GetSystemHealth]
AS
    SELECT [Health], [Message] FROM [SystemHealth];
GO
CREATE PROCEDURE [dbo].[proc_SS_UpsertSystemHealthStatus] @Health nvarchar(64), @Message nvarchar(max)
AS
    UPDATE [SystemHealth] SET [Health] = @Health, [Message] = @Message, [ModifyDate] = CURRENT_TIMESTAMP;
    INSERT INTO [SystemHealth] ([Health], [Message], [ModifyDate])
        SELECT @Health, @Message, CURRENT_TIMESTAMP WHERE NOT EXISTS (SELECT 1 FROM [SystemHealth]);
GO
-- The files of all jobs waiting for analysis (FileAnalysisStatus Created or Queued).
CREATE PROCEDURE [dbo].[proc_WS_GetGlobalQueueLength]
AS
    SELECT COUNT(*) FROM [TenantFiles] WHERE [AnalysisStatus] IN (0, 1);
GO
