-- Settings of the Scm portal back end (054 SettingData, loaded at start by 039's SettingsService into SettingHelper.Properties).
-- The rows hold the keys the portal's on-prem start and its routes read. No licence, key or trial date is written: the
-- licence and trial code decides.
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
    ('AppId', 'a1c4e0f2-7d3b-4f5e-9c61-2b8d0e4f7a15', NULL),
    ('AuthThumbprint', '', NULL),
    ('BrabefenOriginUri', 'http://127.0.0.1:8044/api/v1.0/origins', 'origins list (JSON array) for the CORS policy'),
    ('ScmService', 'http://127.0.0.1:8066/api/v1.0/', NULL),
    ('ContentAnalysisResultsService', 'http://127.0.0.1:8086/api/v1.0', NULL),
    ('FileUploadServiceUri', 'http://127.0.0.1:8096/', 'file submit service'),
    ('DashboardTopSearchTermCount', '5', NULL),
    ('MediumRiskScoreStart', '40', NULL),
    ('MediumRiskScoreEnd', '70', NULL),
    ('UserName', '', 'licence service account'),
    ('LicenseDTO', '', 'offline licence, written after a licence service check'),
    ('AnalysisServiceInstallationDate', '', 'trial start, machine-key protected');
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
