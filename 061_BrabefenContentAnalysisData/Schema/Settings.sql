-- Settings of the content-analysis programs (061 SettingData, loaded by 033's SettingManager into SettingHelper.Properties).
-- Every key the start of the support service (032/072), the CA Admin Portal (025) and the results service (086) reads has its row: a key that
-- is missing fails the read. No licence, key or trial date is written: the licence check decides.
CREATE TABLE [Settings] (
    [SettingID] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [KeyName] nvarchar(256) NOT NULL UNIQUE,
    [KeyValue] nvarchar(max) NULL,
    [Remarks] nvarchar(max) NULL
);
INSERT INTO [Settings] ([KeyName], [KeyValue], [Remarks]) VALUES
    ('Mode', 'OnPrem', 'OnPrem or Cloud'),
    ('Log4NetAppender', 'FileSystem', 'FileSystem: Logs/<program>.log beside the program; otherwise the Logs table (proc_InsertLog)'),
    ('LogLevel', 'INFO', NULL),
    ('SqlRetryAttempts', '3', NULL),
    ('AnalysisServiceName', 'Brabefen.ContentAnalysis.SupportService', NULL),
    ('AppId', 'a1c4e0f2-7d3b-4f5e-9c61-2b8d0e4f7a15', NULL),
    ('ClientId', 'ContentAnalysis', NULL),
    ('BrabefenTokenUri', 'http://127.0.0.1:8095/Token', 'identity service (the licence server stand-in)'),
    ('LicenseServiceUri', 'http://127.0.0.1:8095/', 'licence service (stubs/LicenseServer)'),
    ('UserName', '', 'licence service account'),
    ('Password', '', 'licence service password, machine-key protected'),
    ('LicenseDTO', '', 'offline licence, written after a licence service check'),
    ('LicenseValidatedOn', '', NULL),
    ('AnalysisServiceInstallationDate', '', 'trial start, machine-key protected'),
    ('ScmService', 'http://127.0.0.1:8066/api', NULL),
    ('SCMTokenUri', 'http://127.0.0.1:8095', NULL),
    ('ModelTrainingServerLimit', '1', NULL),
    ('AuthThumbprint', '', NULL),
    ('BrabefenOriginUri', 'http://127.0.0.1:8044/api/v1.0/origins', 'origins list (JSON array) for the CORS policy'),
    ('ContentAnalysisResultsService', 'http://127.0.0.1:8086/api/v1.0', NULL),
    ('NoOfWordsPerParagraph', '50', 'words per paragraph the analysis reads'),
    ('OverLappingWordsInParagraph', '25', 'words a paragraph shares with the next'),
    ('DeadSeverDuration', '5', 'minutes without heartbeat before a server or service counts as dead'),
    ('MaxPageSize', '100', 'largest page a list route answers');
GO
CREATE PROCEDURE [dbo].[proc_GetSettings]
AS
    SELECT [SettingID], [KeyName], [KeyValue], [Remarks] FROM [Settings];
GO
CREATE PROCEDURE [dbo].[proc_GetSettingDetail] @SettingID int
AS
    SELECT [SettingID], [KeyName], [KeyValue], [Remarks] FROM [Settings] WHERE [SettingID] = @SettingID;
GO
CREATE PROCEDURE [dbo].[proc_UpdateSetting] @SettingID int, @KeyValue nvarchar(max)
AS
    UPDATE [Settings] SET [KeyValue] = @KeyValue WHERE [SettingID] = @SettingID;
GO
