-- The analysis servers (061 ServerData, 072 ServerBase: registration and 30 s heartbeat) and the jobs each runs (ServersActivityData).
CREATE TABLE [Servers] (
    [ServerID] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [HostName] nvarchar(256) NOT NULL UNIQUE,
    [IPAddress] nvarchar(64) NULL,
    [Active] int NOT NULL,
    [HeartBeat] datetime NULL,
    [Remarks] nvarchar(max) NULL,
    [TenantId] nvarchar(256) NULL,
    [TenantJobId] nvarchar(256) NULL
);
CREATE TABLE [ServersActivity] (
    [ServerID] int NOT NULL,
    [JobId] uniqueidentifier NOT NULL,
    [JobType] int NOT NULL,
    [HeartBeat] datetime NULL,
    [Remarks] nvarchar(max) NULL
);
GO
CREATE PROCEDURE [dbo].[proc_SS_UpsertServer] @Active int, @HostName nvarchar(256), @IPAddress nvarchar(64)
AS
    UPDATE [Servers] SET [Active] = @Active, [IPAddress] = @IPAddress, [HeartBeat] = CURRENT_TIMESTAMP WHERE [HostName] = @HostName;
    INSERT INTO [Servers] ([HostName], [IPAddress], [Active], [HeartBeat])
        SELECT @HostName, @IPAddress, @Active, CURRENT_TIMESTAMP WHERE NOT EXISTS (SELECT 1 FROM [Servers] WHERE [HostName] = @HostName);
    SELECT [ServerID] FROM [Servers] WHERE [HostName] = @HostName;
GO
CREATE PROCEDURE [dbo].[proc_SS_UpdateHeartBeat] @ServerID int
AS
    UPDATE [Servers] SET [HeartBeat] = CURRENT_TIMESTAMP WHERE [ServerID] = @ServerID;
GO
CREATE PROCEDURE [dbo].[proc_SS_GetServer] @ServerID int
AS
    SELECT [ServerID], [Active], [HostName], [IPAddress], [HeartBeat], [TenantId], [TenantJobId] FROM [Servers] WHERE [ServerID] = @ServerID;
GO
CREATE PROCEDURE [dbo].[proc_SS_GetActivityById] @ServerID int
AS
    SELECT COUNT(*) FROM [ServersActivity] WHERE [ServerID] = @ServerID;
GO
