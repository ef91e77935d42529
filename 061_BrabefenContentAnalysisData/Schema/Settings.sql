-- Settings of the content-analysis programs (061 SettingData, loaded by 033's SettingManager into SettingHelper.Properties).
-- Every key the start of the support service (032/072), its jobs (038), the CA Admin Portal (025) and the results service (086) read
-- has its row: a key that is missing fails the read (the model training rows give 061's defaults where it has them). No licence, key or
-- trial date is written (nor LicenseType, LicenseRevalidationPeriod, SecretKeyForEncryption): the licence check decides.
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
    ('MaxPageSize', '100', 'largest page a list route answers'),
    ('BrabefenAuthUri', 'http://127.0.0.1:8095/OAuth/Authorize', 'identity service sign-in (086)'),
    ('BrabefenAuthLogout', 'http://127.0.0.1:8095/Account/Logout', 'identity service sign-out (086)'),
    ('MaxParallelThreads', '1', 'analysis threads per processor'),
    ('FunctionExecutionTimeout', '5', 'minutes a file may take to parse before it is Unable to Read'),
    ('CopyFileScore', 'false', 'true: a file of the same content and profile takes the earlier file''s result'),
    ('CanCollectMatches', 'true', 'keep the matches found in a file (encrypted), kept for MatchRetentionPeriod'),
    ('ParagraphsForHeartbeatUpdate', '100', 'paragraphs between two progress remarks'),
    ('NumberOfTopRankingWords', '10', 'words kept per FA match'),
    ('RegexTimeout', '1000', 'milliseconds a regular expression may run'),
    ('CorpusWordLength', '100', 'longest word the analysis reads'),
    ('IsDebug', 'false', 'log the normalised paragraphs'),
    ('MemoryUsageLog', 'false', 'log the memory use at each step'),
    ('ResultServiceURL', 'http://127.0.0.1:8086/api/v1.0/Results', 'results route named in the cloud reply'),
    ('FileUploadServiceUri', 'http://127.0.0.1:8086/api/v1.1/batchfileupload', 'where BatchUpload sends its batches (086)'),
    ('BatchUploadSize', '10', 'megabytes per upload batch'),
    ('NumberOfFilesInBatch', '100', 'files per upload batch'),
    ('MaxFileSizeSupported', '1', 'gigabytes: larger files are not uploaded'),
    ('NumberOfFilesToProcces', '100', 'corpus files read per round'),
    ('IsHssEnabled', 'false', 'hand submitted files to the hierarchical storage service'),
    ('FileRetentionPeriod', '30', 'days a submitted file is kept'),
    ('MatchRetentionPeriod', '30', 'days a file''s matches are kept'),
    ('GlobalQueueLength', '25000', 'queued files before the maintenance job alerts'),
    ('LastGlobalQueueLength', '0', 'queue length last alerted'),
    ('HealthNotification', '', 'e-mail address of the cloud health alerts'),
    ('LeaseExpiryDuration', '5', 'minutes a cloud job''s lease is extended by at least'),
    ('TenantOfAdminUser', 'Brabefen', 'tenant whose file storage holds the exported models'),
    ('ModelServiceURL', '', 'model delivery service ImportModels asks (not in this tree)'),
    ('TrainingSetBatchSize', '100000', NULL),
    ('FATrainingBatchSize', '100', NULL),
    ('HMMTrainingBatchSize', '500', NULL),
    ('NNTrainingBatchSize', '500', NULL),
    ('SymbolDistributionBatchSize', '10000', NULL),
    ('NoOfHMMState', '0', '0: between 3 and 20 states'),
    ('MaxHMMRandomNumber', '100', NULL),
    ('EpochCountLoop', '5', NULL),
    ('GradientClippingThreshold', '5', NULL),
    ('TrainingRate', '0.1', NULL),
    ('TrainingRateDecay', '0.9', NULL),
    ('NumberOfInputNeurons', '10', NULL),
    ('NumberOfOutputNeurons', '2', 'present, absent'),
    ('NumberOfNeuronsInHiddenLayer', '4', NULL),
    ('NumberOfHiddenLayers', '1', NULL),
    ('NumberOfVectorValuesForEachWord', '10', 'numbers per word vector'),
    ('SpectralRadiusIterationCount', '1', NULL),
    ('IsSpectralRadiusEnable', 'false', NULL),
    ('IsAllHiddenLayersConnectedToOutputNeurons', 'false', NULL),
    ('HiddenNeuronTurnOffPercentage', '0', NULL),
    ('NNInitializeNewModel', 'true', NULL),
    ('USNationalProviderID_Prefix', '80840', 'the provider id check''s prefix');
GO
-- Settings changed by name (@CA_Settings: KeyName, KeyValue).
CREATE TYPE [dbo].[SettingType] AS TABLE ([KeyName] nvarchar(256), [KeyValue] nvarchar(max));
GO
CREATE PROCEDURE [dbo].[proc_UpdateSettingByKey] @CA_Settings [dbo].[SettingType] READONLY
AS
    UPDATE [Settings] SET [KeyValue] = (SELECT t.[KeyValue] FROM @CA_Settings t WHERE t.[KeyName] = [Settings].[KeyName])
        WHERE [KeyName] IN (SELECT [KeyName] FROM @CA_Settings);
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
