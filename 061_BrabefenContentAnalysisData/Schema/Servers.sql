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
CREATE PROCEDURE [dbo].[proc_SS_GetAllServer]
AS
    SELECT [ServerID], [Active], [HostName], [HeartBeat], [IPAddress], [TenantId], [TenantJobId], [Remarks] FROM [Servers] ORDER BY [HostName];
GO
CREATE PROCEDURE [dbo].[proc_SS_UpdateServerStatus] @ServerID int, @Active int
AS
    UPDATE [Servers] SET [Active] = @Active WHERE [ServerID] = @ServerID;
GO
CREATE PROCEDURE [dbo].[proc_SS_UpdateAllServerStatus] @Active int
AS
    UPDATE [Servers] SET [Active] = @Active;
GO
CREATE PROCEDURE [dbo].[proc_SS_UpdateServerTenantDetail] @ServerID int, @TenantId nvarchar(256), @TenantJobId nvarchar(256)
AS
    UPDATE [Servers] SET [TenantId] = @TenantId, [TenantJobId] = @TenantJobId WHERE [ServerID] = @ServerID;
GO
CREATE PROCEDURE [dbo].[proc_SS_AssignJobToServer] @ServerID int, @TenantId nvarchar(256), @TenantJobId nvarchar(256)
AS
    UPDATE [Servers] SET [TenantId] = @TenantId, [TenantJobId] = @TenantJobId WHERE [ServerID] = @ServerID;
GO
-- Servers without a heartbeat for DeadSeverDuration minutes (Settings) turn Dead (ServerStatus 3); their addresses are answered.
CREATE PROCEDURE [dbo].[proc_SS_CheckServerStatus]
AS
    SELECT [IPAddress] AS [TmpIPAddress] FROM [Servers] WHERE [Active] <> 3
        AND datetime([HeartBeat]) < datetime('now', '-' || (SELECT [KeyValue] FROM [Settings] WHERE [KeyName] = 'DeadSeverDuration') || ' minutes');
    UPDATE [Servers] SET [Active] = 3 WHERE [Active] <> 3
        AND datetime([HeartBeat]) < datetime('now', '-' || (SELECT [KeyValue] FROM [Settings] WHERE [KeyName] = 'DeadSeverDuration') || ' minutes');
GO
-- Jobs running on the servers besides the model import (JobCode 11) that waits for them.
CREATE PROCEDURE [dbo].[proc_SS_CheckAnyJobRunning] @ServerID int
AS
    SELECT COUNT(*) FROM [ServersActivity] WHERE [ServerID] <> @ServerID OR [JobType] <> 11;
GO
CREATE PROCEDURE [dbo].[proc_SS_GetServerActivities]
AS
    SELECT [ServerID], [JobId], [JobType], [HeartBeat], [Remarks] FROM [ServersActivity];
GO
-- 1 when the job was not running yet (a job runs on one server once).
CREATE PROCEDURE [dbo].[proc_SS_InsertServersActivity] @ServerID int, @JobId uniqueidentifier, @JobType int
AS
    INSERT INTO [ServersActivity] ([ServerID], [JobId], [JobType], [HeartBeat])
        SELECT @ServerID, @JobId, @JobType, CURRENT_TIMESTAMP WHERE NOT EXISTS (SELECT 1 FROM [ServersActivity] WHERE [JobId] = @JobId);
    SELECT changes();
GO
CREATE PROCEDURE [dbo].[proc_SS_DeleteServersActivity] @ServerID int, @JobId uniqueidentifier
AS
    DELETE FROM [ServersActivity] WHERE [ServerID] = @ServerID AND [JobId] = @JobId;
GO
CREATE PROCEDURE [dbo].[proc_SS_UpdateServersActivityHeartBeat] @JobId uniqueidentifier, @JobType int, @ServerID int, @Remarks nvarchar(max)
AS
    UPDATE [ServersActivity] SET [HeartBeat] = CURRENT_TIMESTAMP, [Remarks] = @Remarks WHERE [ServerID] = @ServerID AND [JobId] = @JobId AND [JobType] = @JobType;
    UPDATE [Servers] SET [HeartBeat] = CURRENT_TIMESTAMP, [Remarks] = @Remarks WHERE [ServerID] = @ServerID;
GO
