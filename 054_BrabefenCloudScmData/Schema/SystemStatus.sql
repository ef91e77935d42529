-- System status (054 ServerData, ServiceData, FileTypeData): the analysis servers with their heartbeat, the web services
-- with their health, and the file types the analysis reads. The analysis service and its support service write them.
CREATE TABLE [Servers] (
    [ServerID] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [HostName] nvarchar(256) NOT NULL UNIQUE,
    [IPAddress] nvarchar(64) NULL,
    [Active] int NOT NULL,
    [HeartBeat] datetime NULL
);
CREATE TABLE [WebServices] (
    [ServiceID] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [ServiceName] nvarchar(256) NOT NULL,
    [ServiceEndpoint] nvarchar(1024) NOT NULL,
    [RequestType] nvarchar(16) NULL,
    [ServiceType] smallint NULL,
    [ServiceHealth] smallint NULL,
    [ServiceHealthDate] datetime NULL
);
CREATE TABLE [SupportedFileTypes] ([FileType] nvarchar(64) NOT NULL, [Extension] nvarchar(16) NOT NULL);
INSERT INTO [SupportedFileTypes] ([FileType], [Extension]) VALUES
    ('Text', '.txt'), ('Text', '.csv'), ('Word', '.doc'), ('Word', '.docx'), ('Excel', '.xls'), ('Excel', '.xlsx'), ('Excel', '.xlsm'),
    ('PowerPoint', '.ppt'), ('PowerPoint', '.pptx'), ('PowerPoint', '.pps'), ('PowerPoint', '.ppsx'), ('Pdf', '.pdf'),
    ('Email', '.msg'), ('Email', '.eml'), ('Archive', '.zip');
GO
CREATE PROCEDURE [dbo].[proc_SS_GetAllServer]
AS
    SELECT [ServerID], [Active], [HostName], [HeartBeat], [IPAddress] FROM [Servers] ORDER BY [HostName];
GO
CREATE PROCEDURE [dbo].[proc_SS_GetWebServices]
AS
    SELECT [ServiceID], [ServiceEndpoint], [ServiceName], [ServiceHealth], [RequestType], [ServiceHealthDate], [ServiceType] FROM [WebServices];
GO
CREATE PROCEDURE [dbo].[proc_GetSystemHealth]
AS
    SELECT CASE WHEN EXISTS (SELECT 1 FROM [Servers] WHERE [Active] = 1) THEN 'Good' ELSE 'Error' END AS [Health],
        CASE WHEN EXISTS (SELECT 1 FROM [Servers] WHERE [Active] = 1) THEN 'The analysis service is running.' ELSE 'No analysis server is running.' END AS [Message];
GO
CREATE PROCEDURE [dbo].[proc_GetSupportedFileTypes]
AS
    SELECT [FileType], [Extension] FROM [SupportedFileTypes];
GO
