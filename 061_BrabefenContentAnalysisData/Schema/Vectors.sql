-- The vectors database (ConnectionString_Vectors): the model version exported or imported last (061 ModelData) and its archive,
-- and the words' vectors of the NN models (061 Import/NNWordToVectorTableInfo.cs).
CREATE TABLE [ModelVersion] (
    [VersionNumber] int NOT NULL,
    [FileLocation] nvarchar(max) NULL,
    [Updated] datetime NULL
);
GO
CREATE PROCEDURE [dbo].[proc_Model_GetVersionNumber]
AS
    SELECT COALESCE(MAX([VersionNumber]), 0) FROM [ModelVersion];
GO
CREATE PROCEDURE [dbo].[proc_Model_GetFileLocation]
AS
    SELECT [FileLocation] FROM [ModelVersion] ORDER BY [VersionNumber] DESC LIMIT 1;
GO
CREATE PROCEDURE [dbo].[proc_Model_UpdateVersionInformation] @ModelVersionNumber int, @FileLocation nvarchar(max)
AS
    INSERT INTO [ModelVersion] ([VersionNumber], [FileLocation], [Updated]) VALUES (@ModelVersionNumber, @FileLocation, CURRENT_TIMESTAMP);
GO
CREATE PROCEDURE [dbo].[proc_Import_RebuildIndexes]
AS
    REINDEX;
GO
CREATE TABLE [NN-WordToVector] (
    [WordVectorID] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [Word] nvarchar(256) NOT NULL,
    [Vector] float NOT NULL,
    [Sequence] smallint NOT NULL
);
GO
CREATE PROCEDURE [dbo].[proc_NN_InsertVectorValueForUnknownWord] @NumberOfVectorValues int, @Word nvarchar(256)
AS
    WITH RECURSIVE [Sequences] ([Sequence]) AS (SELECT 1 UNION ALL SELECT [Sequence] + 1 FROM [Sequences] WHERE [Sequence] < @NumberOfVectorValues)
    INSERT INTO [NN-WordToVector] ([Word], [Vector], [Sequence])
        SELECT @Word, (ABS(RANDOM()) % 2000001) / 1000000.0 - 1.0, [Sequence] FROM [Sequences] WHERE NOT EXISTS (SELECT 1 FROM [NN-WordToVector] WHERE [Word] = @Word);
GO
