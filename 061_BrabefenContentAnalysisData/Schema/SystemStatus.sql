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
CREATE TYPE [dbo].[ServiceListType] AS TABLE ([ServiceID] int, [ServiceHealth] smallint);
GO
-- The health the maintenance job found for each web service.
CREATE PROCEDURE [dbo].[proc_SS_UpdateWebServices] @ServiceList [dbo].[ServiceListType] READONLY
AS
    UPDATE [WebServices] SET [ServiceHealth] = (SELECT t.[ServiceHealth] FROM @ServiceList t WHERE t.[ServiceID] = [WebServices].[ServiceID]),
        [ServiceHealthDate] = CURRENT_TIMESTAMP WHERE [ServiceID] IN (SELECT [ServiceID] FROM @ServiceList);
GO
-- The file types the analysis reads (by extension, as 054's list), none of them redacted here.
CREATE TABLE [SupportedFileTypes] ([FileType] nvarchar(64) NOT NULL, [Extension] nvarchar(16) NOT NULL, [Redaction] bit NOT NULL DEFAULT 0);
INSERT INTO [SupportedFileTypes] ([FileType], [Extension]) VALUES
    ('Text', '.txt'), ('Text', '.csv'), ('Word', '.doc'), ('Word', '.docx'), ('Excel', '.xls'), ('Excel', '.xlsx'), ('Excel', '.xlsm'),
    ('PowerPoint', '.ppt'), ('PowerPoint', '.pptx'), ('PowerPoint', '.pps'), ('PowerPoint', '.ppsx'), ('Pdf', '.pdf'),
    ('Email', '.msg'), ('Email', '.eml'), ('Archive', '.zip');
-- The users the admin portal knows (061 UsersData, 033 UserAuthenticationService): their type and role.
CREATE TABLE [Users] ([Username] nvarchar(256) NOT NULL PRIMARY KEY, [UserType] smallint NOT NULL, [Role] smallint NOT NULL);
GO
CREATE PROCEDURE [dbo].[proc_GetSupportedFileTypes]
AS
    SELECT [FileType], [Extension], [Redaction] FROM [SupportedFileTypes];
GO
CREATE PROCEDURE [dbo].[proc_GetUser] @Username nvarchar(256)
AS
    SELECT [UserType], [Role] FROM [Users] WHERE [Username] = @Username;
GO
