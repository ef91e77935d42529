-- Tables of 012's cloud connections (CloudConnection.cs) and their issuers (CloudConnectionIssuer.cs), read and
-- written by SqlTableStorage through CloudConnectionRepository and CloudConnectionIssuerRepository, and of the
-- settings ApplicationConfigurationManager reads from SQL after app.config (SqlConfigurationManager.cs).
CREATE TABLE [Connections] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [AccessToken] nvarchar(max) NULL,
    [RefreshToken] nvarchar(max) NULL,
    [ExpiryDate] datetime NULL,
    [Issuer] uniqueidentifier NOT NULL,
    [Owner] nvarchar(256) NULL,
    [Note] nvarchar(max) NULL,
    [Name] nvarchar(256) NULL,
    [ResourceUri] nvarchar(max) NULL,
    [Platform] int NOT NULL,
    [Properties] nvarchar(max) NULL,
    [TenantScoped] bit NOT NULL,
    [SharedConnection] bit NOT NULL,
    [SharedWith] nvarchar(max) NULL,
    [Inactive] bit NOT NULL,
    [Incomplete] bit NOT NULL,
    [Tenant] nvarchar(256) NULL,
    [Created] datetime NULL,
    [LastModified] datetime NULL
);

CREATE TABLE [ConnectionIssuers] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [Name] nvarchar(256) NULL,
    [TokenUri] nvarchar(max) NULL,
    [AuthorizeUri] nvarchar(max) NULL,
    [RegisteredClientId] nvarchar(256) NULL,
    [RegisteredClientSecret] nvarchar(max) NULL,
    [RegisteredRedirectUri] nvarchar(max) NULL,
    [Note] nvarchar(max) NULL,
    [DefaultTokenScope] nvarchar(max) NULL,
    [Platform] int NOT NULL,
    [Tenant] nvarchar(256) NULL,
    [Created] datetime NULL,
    [LastModified] datetime NULL
);

CREATE TABLE [EnvironmentSettings] (
    [Name] nvarchar(256) NOT NULL PRIMARY KEY,
    [Value] nvarchar(max) NULL,
    [Tenant] nvarchar(256) NULL,
    [Created] datetime NULL,
    [LastModified] datetime NULL
);
