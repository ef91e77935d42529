-- Table of 049's HierarchicalStorage records (Models/HierarchicalStorage.cs), read and written by 012's SqlTableStorage.
CREATE TABLE [HierarchicalStorage] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [ConnectionId] uniqueidentifier NULL,
    [ImpersonateUserId] nvarchar(max) NULL,
    [ConnectionType] int NOT NULL,
    [LocationId] nvarchar(max) NULL,
    [FileSize] bigint NOT NULL,
    [Retention] datetime NULL,
    [JobId] uniqueidentifier NULL,
    [LastModifiedBy] nvarchar(max) NULL,
    [AppId] uniqueidentifier NULL,
    [HashValue] varbinary(max) NULL,
    [Tenant] nvarchar(256) NULL,
    [Created] datetime NULL,
    [LastModified] datetime NULL
);
