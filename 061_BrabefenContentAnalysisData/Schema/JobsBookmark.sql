-- Table of the jobs' bookmarks (034 Models/JobBookmarkInfo.cs), read and written by 012's SqlTableStorage (072 JobBookmarkService).
CREATE TABLE [JobsBookmark] (
    [JobId] uniqueidentifier NOT NULL PRIMARY KEY,
    [Code] int NOT NULL,
    [BookmarkState] nvarchar(max) NULL,
    [Tenant] nvarchar(256) NULL,
    [Created] datetime NULL,
    [LastModified] datetime NULL
);
