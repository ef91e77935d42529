-- The staging table proc_Import_CreateStagingTables makes for the model types of an imported model version (061 Import/ModelTypeTableInfo.cs),
-- filled by ImportBase.BulkImport through SqlBulkCopy.
CREATE TABLE [CA-ModelTypes_Staging] (
    [ModelTypeID] int NOT NULL,
    [Name] nvarchar(max) NULL,
    [LastTrainingDate] datetime NULL
);
