-- The application log (083's AdoNetAppender when the setting Log4NetAppender is not FileSystem; LogsInfo reads it).
CREATE TABLE [Logs] (
    [LogId] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [LoggedDate] datetime NOT NULL DEFAULT CURRENT_TIMESTAMP,
    [ApplicationName] nvarchar(250) NULL,
    [Level] nvarchar(50) NULL,
    [Message] nvarchar(max) NULL,
    [Exception] nvarchar(max) NULL,
    [InnerException] nvarchar(max) NULL,
    [LockHost] nvarchar(250) NULL
);
GO
CREATE PROCEDURE [dbo].[proc_InsertLog] @Level nvarchar(50), @Message nvarchar(max), @Exception nvarchar(max), @ApplicationName nvarchar(250),
    @InnerException nvarchar(max), @LockHost nvarchar(250)
AS
    INSERT INTO [Logs] ([Level], [Message], [Exception], [ApplicationName], [InnerException], [LockHost])
        VALUES (@Level, @Message, @Exception, @ApplicationName, @InnerException, @LockHost);
GO
