-- Retention of the analysed files (034 FileRetentionInfo, written by 033's FileSubmitService) and the view the results
-- service's Retention route reads (034 FileRetentionViewInfo, 061 RetentionRepository over 012's SqlTableStorage), with
-- the file type from the analysed files.
CREATE TABLE [Files] (
    [FileId] int NOT NULL PRIMARY KEY,
    [FileName] nvarchar(max) NULL,
    [FileType] nvarchar(32) NULL
);
CREATE TABLE [Files_Retention] (
    [FileId] int NOT NULL PRIMARY KEY,
    [StorageId] uniqueidentifier NOT NULL,
    [FileRetention] datetime NULL,
    [MatchesRetention] datetime NULL,
    [Stored] datetime NULL,
    [Tenant] nvarchar(256) NULL,
    [Created] datetime NULL,
    [LastModified] datetime NULL
);
GO
CREATE VIEW [vw_Files_Retention] AS
    SELECT r.[FileId], r.[StorageId], r.[FileRetention], r.[MatchesRetention], f.[FileType], r.[Tenant], r.[Created], r.[LastModified]
    FROM [Files_Retention] r LEFT JOIN [Files] f ON f.[FileId] = r.[FileId];
