-- Analysis profiles (061 ProfileData): weighted search terms, regular expressions, severity thresholds and tags.
-- Rows without a tenant are the default profiles; a deleted profile keeps its row (IsDeleted).
CREATE TABLE [Profiles] (
    [ProfileID] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [TenantID] nvarchar(256) NULL,
    [Title] nvarchar(256) NULL,
    [Description] nvarchar(max) NULL,
    [Visibility] int NULL,
    [CreatedBy] nvarchar(256) NULL,
    [IsDeleted] bit NOT NULL DEFAULT 0,
    [Created] datetime NOT NULL DEFAULT CURRENT_TIMESTAMP,
    [ModifyDate] datetime NULL
);
CREATE TABLE [ProfileSubQuestions] (
    [ProfileID] int NOT NULL,
    [SubQuestionID] int NOT NULL,
    [Weight] int NOT NULL
);
CREATE TABLE [ProfileRegex] (
    [ProfileID] int NOT NULL,
    [RegexId] int NULL,
    [Name] nvarchar(256) NULL,
    [RegularExpression] nvarchar(max) NULL,
    [Order] int NULL
);
CREATE TABLE [ProfileThresholds] (
    [ProfileID] int NOT NULL,
    [ThresholdName] nvarchar(50) NOT NULL,
    [StartRange] int NOT NULL,
    [EndRange] int NULL
);
CREATE TABLE [ProfileTags] (
    [ProfileID] int NOT NULL,
    [TagId] int NOT NULL
);
-- Each save or revert of a profile keeps what the profile then held (ModificationType: 1 creation, 2 change, 3 revert).
CREATE TABLE [ProfileHistory] (
    [ProfileHistoryID] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [ProfileID] int NOT NULL,
    [Title] nvarchar(256) NULL,
    [Description] nvarchar(max) NULL,
    [Visibility] int NULL,
    [ModifyDate] datetime NOT NULL DEFAULT CURRENT_TIMESTAMP,
    [ModificationType] int NOT NULL,
    [UserName] nvarchar(256) NULL
);
CREATE TABLE [ProfileHistorySubQuestions] ([ProfileHistoryID] int NOT NULL, [SubQuestionID] int NOT NULL, [Weight] int NOT NULL);
CREATE TABLE [ProfileHistoryRegex] ([ProfileHistoryID] int NOT NULL, [RegexId] int NULL, [Name] nvarchar(256) NULL, [RegularExpression] nvarchar(max) NULL, [Order] int NULL);
CREATE TABLE [ProfileHistoryThresholds] ([ProfileHistoryID] int NOT NULL, [ThresholdName] nvarchar(50) NOT NULL, [StartRange] int NOT NULL, [EndRange] int NULL);
CREATE TABLE [ProfileHistoryTags] ([ProfileHistoryID] int NOT NULL, [TagId] int NOT NULL);
-- The DataTables ProfileData.SaveProfile passes (their columns in their order).
CREATE TYPE [dbo].[ProfileSubQuestionType] AS TABLE ([SubQuestionID] int, [Weight] int, [Title] nvarchar(256));
CREATE TYPE [dbo].[ProfileRegexType] AS TABLE ([Name] nvarchar(256), [RegularExpression] nvarchar(max), [Order] int);
CREATE TYPE [dbo].[ProfileThresholdType] AS TABLE ([Name] nvarchar(50), [StartRange] int, [EndRange] int);
GO
CREATE PROCEDURE [dbo].[proc_GetProfiles] @TenantID nvarchar(256)
AS
    SELECT p.[ProfileID], p.[Title], p.[Visibility], p.[CreatedBy],
        (SELECT COUNT(*) FROM [ProfileRegex] r WHERE r.[ProfileID] = p.[ProfileID]) AS [RegexCount],
        (SELECT COUNT(*) FROM [ProfileSubQuestions] q WHERE q.[ProfileID] = p.[ProfileID]) AS [QuestionCount],
        (SELECT MIN(t.[StartRange]) FROM [ProfileThresholds] t WHERE t.[ProfileID] = p.[ProfileID] AND t.[ThresholdName] = 'Severe') AS [ThresholdValue]
        FROM [Profiles] p WHERE (p.[TenantID] = @TenantID OR p.[TenantID] IS NULL) AND p.[IsDeleted] = 0;
GO
CREATE PROCEDURE [dbo].[proc_GetProfileList] @TenantID nvarchar(256)
AS
    SELECT [ProfileID], [Title], [Visibility], [CreatedBy], [TenantID] FROM [Profiles]
        WHERE ([TenantID] = @TenantID OR [TenantID] IS NULL) AND [IsDeleted] = 0;
GO
CREATE PROCEDURE [dbo].[proc_GetTagProfiles] @TagId int
AS
    SELECT p.[ProfileID], p.[Title], p.[Visibility], p.[CreatedBy] FROM [Profiles] p JOIN [ProfileTags] pt ON pt.[ProfileID] = p.[ProfileID]
        WHERE pt.[TagId] = @TagId AND p.[IsDeleted] = 0;
GO
CREATE PROCEDURE [dbo].[proc_InsertProfile] @TenantID nvarchar(256)
AS
    INSERT INTO [Profiles] ([TenantID]) VALUES (@TenantID);
    SELECT MAX([ProfileID]) FROM [Profiles] WHERE [TenantID] = @TenantID;
GO
CREATE PROCEDURE [dbo].[proc_DeleteProfile] @ProfileID int
AS
    UPDATE [Profiles] SET [IsDeleted] = 1 WHERE [ProfileID] = @ProfileID;
GO
CREATE PROCEDURE [dbo].[proc_GetProfileTags] @ProfileID int
AS
    SELECT t.[TagId], t.[Operator], ts.[SearchTermId] FROM [ProfileTags] pt JOIN [Tags] t ON t.[TagId] = pt.[TagId]
        JOIN [TagSearchTerms] ts ON ts.[TagId] = t.[TagId] WHERE pt.[ProfileID] = @ProfileID;
GO
CREATE PROCEDURE [dbo].[proc_UpdateProfileByRegex] @RegexId int
AS
    UPDATE [Profiles] SET [ModifyDate] = CURRENT_TIMESTAMP WHERE [ProfileID] IN (SELECT [ProfileID] FROM [ProfileRegex] WHERE [RegexId] = @RegexId);
GO
CREATE PROCEDURE [dbo].[proc_UpdateProfileBySearchTerm] @SubQuestionID int
AS
    UPDATE [Profiles] SET [ModifyDate] = CURRENT_TIMESTAMP WHERE [ProfileID] IN (SELECT [ProfileID] FROM [ProfileSubQuestions] WHERE [SubQuestionID] = @SubQuestionID);
GO
-- The profile, its search terms, regular expressions, thresholds and tags.
CREATE PROCEDURE [dbo].[proc_GetProfileDetails] @ProfileID int
AS
    SELECT [TenantID], [Title], [Description], [Visibility] FROM [Profiles] WHERE [ProfileID] = @ProfileID;
    SELECT ps.[Weight], q.[Title], q.[SubQuestionID], q.[SubQuestionDesc], q.[Visibility] FROM [ProfileSubQuestions] ps
        JOIN [SubQuestions] q ON q.[SubQuestionID] = ps.[SubQuestionID] WHERE ps.[ProfileID] = @ProfileID;
    SELECT pr.[Name], pr.[RegularExpression], r.[Visibility] FROM [ProfileRegex] pr LEFT JOIN [Regex] r ON r.[RegexId] = pr.[RegexId]
        WHERE pr.[ProfileID] = @ProfileID ORDER BY pr.[Order];
    SELECT [ThresholdName], [StartRange] FROM [ProfileThresholds] WHERE [ProfileID] = @ProfileID ORDER BY [StartRange];
    SELECT t.[TagId], t.[TagName], t.[Operator] FROM [ProfileTags] pt JOIN [Tags] t ON t.[TagId] = pt.[TagId] WHERE pt.[ProfileID] = @ProfileID;
GO
CREATE PROCEDURE [dbo].[proc_GetTenantProfileDetails] @TenantID nvarchar(256)
AS
    SELECT [ProfileID], [Title], [Description], [Visibility], [CreatedBy] FROM [Profiles] WHERE [TenantID] = @TenantID AND [IsDeleted] = 0;
    SELECT ps.[ProfileID], ps.[Weight], q.[Title] FROM [ProfileSubQuestions] ps JOIN [SubQuestions] q ON q.[SubQuestionID] = ps.[SubQuestionID]
        JOIN [Profiles] p ON p.[ProfileID] = ps.[ProfileID] WHERE p.[TenantID] = @TenantID AND p.[IsDeleted] = 0;
    SELECT pr.[ProfileID], pr.[Name], pr.[RegularExpression] FROM [ProfileRegex] pr JOIN [Profiles] p ON p.[ProfileID] = pr.[ProfileID]
        WHERE p.[TenantID] = @TenantID AND p.[IsDeleted] = 0 ORDER BY pr.[ProfileID], pr.[Order];
    SELECT t.[ProfileID], t.[ThresholdName], t.[StartRange] FROM [ProfileThresholds] t JOIN [Profiles] p ON p.[ProfileID] = t.[ProfileID]
        WHERE p.[TenantID] = @TenantID AND p.[IsDeleted] = 0 ORDER BY t.[ProfileID], t.[StartRange];
GO
CREATE PROCEDURE [dbo].[proc_GetProfileQuestions] @ProfileID int
AS
    SELECT [SubQuestionID] FROM [ProfileSubQuestions] WHERE [ProfileID] = @ProfileID;
GO
CREATE PROCEDURE [dbo].[proc_WS_GetProfileSearchTerms] @ProfileID int
AS
    SELECT [SubQuestionID], [ProfileID], [Weight] FROM [ProfileSubQuestions] WHERE [ProfileID] = @ProfileID;
GO
-- Saves the profile (@Tags: its tag ids, comma-separated) and keeps what it now holds in its history.
CREATE PROCEDURE [dbo].[proc_UpdateProfile] @ProfileSubQuestion [dbo].[ProfileSubQuestionType] READONLY, @ProfileRegex [dbo].[ProfileRegexType] READONLY,
    @ProfileThresholds [dbo].[ProfileThresholdType] READONLY, @Title nvarchar(256), @Description nvarchar(max), @ProfileID int, @ModificationType int,
    @UserName nvarchar(256), @TenantID nvarchar(256), @Visibility nvarchar(16), @CreatedBy nvarchar(256), @Tags nvarchar(max)
AS
    UPDATE [Profiles] SET [Title] = @Title, [Description] = @Description, [Visibility] = NULLIF(@Visibility, ''),
        [CreatedBy] = COALESCE([CreatedBy], NULLIF(@CreatedBy, '')), [ModifyDate] = CURRENT_TIMESTAMP WHERE [ProfileID] = @ProfileID;
    DELETE FROM [ProfileSubQuestions] WHERE [ProfileID] = @ProfileID;
    DELETE FROM [ProfileRegex] WHERE [ProfileID] = @ProfileID;
    DELETE FROM [ProfileThresholds] WHERE [ProfileID] = @ProfileID;
    DELETE FROM [ProfileTags] WHERE [ProfileID] = @ProfileID;
    INSERT INTO [ProfileSubQuestions] ([ProfileID], [SubQuestionID], [Weight]) SELECT @ProfileID, [SubQuestionID], [Weight] FROM @ProfileSubQuestion;
    INSERT INTO [ProfileRegex] ([ProfileID], [RegexId], [Name], [RegularExpression], [Order])
        SELECT @ProfileID, (SELECT MIN(r.[RegexId]) FROM [Regex] r WHERE r.[Name] = t.[Name] AND r.[TenantID] = @TenantID), t.[Name], t.[RegularExpression], t.[Order]
        FROM @ProfileRegex t;
    INSERT INTO [ProfileThresholds] ([ProfileID], [ThresholdName], [StartRange], [EndRange]) SELECT @ProfileID, [Name], [StartRange], NULLIF([EndRange], '') FROM @ProfileThresholds;
    INSERT INTO [ProfileTags] ([ProfileID], [TagId]) SELECT @ProfileID, [TagId] FROM [Tags] WHERE CHARINDEX(CONCAT(',', [TagId], ','), CONCAT(',', @Tags, ',')) > 0;
    INSERT INTO [ProfileHistory] ([ProfileID], [Title], [Description], [Visibility], [ModificationType], [UserName])
        SELECT [ProfileID], [Title], [Description], [Visibility], @ModificationType, @UserName FROM [Profiles] WHERE [ProfileID] = @ProfileID;
    INSERT INTO [ProfileHistorySubQuestions] SELECT (SELECT MAX([ProfileHistoryID]) FROM [ProfileHistory] WHERE [ProfileID] = @ProfileID), [SubQuestionID], [Weight]
        FROM [ProfileSubQuestions] WHERE [ProfileID] = @ProfileID;
    INSERT INTO [ProfileHistoryRegex] SELECT (SELECT MAX([ProfileHistoryID]) FROM [ProfileHistory] WHERE [ProfileID] = @ProfileID), [RegexId], [Name], [RegularExpression], [Order]
        FROM [ProfileRegex] WHERE [ProfileID] = @ProfileID;
    INSERT INTO [ProfileHistoryThresholds] SELECT (SELECT MAX([ProfileHistoryID]) FROM [ProfileHistory] WHERE [ProfileID] = @ProfileID), [ThresholdName], [StartRange], [EndRange]
        FROM [ProfileThresholds] WHERE [ProfileID] = @ProfileID;
    INSERT INTO [ProfileHistoryTags] SELECT (SELECT MAX([ProfileHistoryID]) FROM [ProfileHistory] WHERE [ProfileID] = @ProfileID), [TagId]
        FROM [ProfileTags] WHERE [ProfileID] = @ProfileID;
GO
CREATE PROCEDURE [dbo].[proc_ProfileHardDelete] @ProfileID int
AS
    DELETE FROM [ProfileHistorySubQuestions] WHERE [ProfileHistoryID] IN (SELECT [ProfileHistoryID] FROM [ProfileHistory] WHERE [ProfileID] = @ProfileID);
    DELETE FROM [ProfileHistoryRegex] WHERE [ProfileHistoryID] IN (SELECT [ProfileHistoryID] FROM [ProfileHistory] WHERE [ProfileID] = @ProfileID);
    DELETE FROM [ProfileHistoryThresholds] WHERE [ProfileHistoryID] IN (SELECT [ProfileHistoryID] FROM [ProfileHistory] WHERE [ProfileID] = @ProfileID);
    DELETE FROM [ProfileHistoryTags] WHERE [ProfileHistoryID] IN (SELECT [ProfileHistoryID] FROM [ProfileHistory] WHERE [ProfileID] = @ProfileID);
    DELETE FROM [ProfileHistory] WHERE [ProfileID] = @ProfileID;
    DELETE FROM [ProfileSubQuestions] WHERE [ProfileID] = @ProfileID;
    DELETE FROM [ProfileRegex] WHERE [ProfileID] = @ProfileID;
    DELETE FROM [ProfileThresholds] WHERE [ProfileID] = @ProfileID;
    DELETE FROM [ProfileTags] WHERE [ProfileID] = @ProfileID;
    DELETE FROM [Profiles] WHERE [ProfileID] = @ProfileID;
GO
CREATE PROCEDURE [dbo].[proc_GetProfilesHistory] @ProfileID int
AS
    SELECT [ProfileID], [Title], [ProfileHistoryID], [ModifyDate], [ModificationType], [UserName] FROM [ProfileHistory]
        WHERE [ProfileID] = @ProfileID ORDER BY [ProfileHistoryID] DESC;
GO
CREATE PROCEDURE [dbo].[proc_GetProfileByHistoryID] @ProfileHistoryID int
AS
    SELECT [ProfileID] FROM [ProfileHistory] WHERE [ProfileHistoryID] = @ProfileHistoryID;
GO
CREATE PROCEDURE [dbo].[proc_GetProfileHistoryDetail] @ProfileHistoryID int, @TenantID nvarchar(256)
AS
    SELECT h.[Title], h.[Description], h.[ProfileID], h.[Visibility] FROM [ProfileHistory] h JOIN [Profiles] p ON p.[ProfileID] = h.[ProfileID]
        WHERE h.[ProfileHistoryID] = @ProfileHistoryID AND (p.[TenantID] = @TenantID OR p.[TenantID] IS NULL);
    SELECT h.[Weight], q.[Title], q.[SubQuestionID], q.[SubQuestionDesc], q.[Visibility] FROM [ProfileHistorySubQuestions] h
        JOIN [SubQuestions] q ON q.[SubQuestionID] = h.[SubQuestionID] WHERE h.[ProfileHistoryID] = @ProfileHistoryID;
    SELECT h.[Name], h.[RegularExpression], r.[Visibility] FROM [ProfileHistoryRegex] h LEFT JOIN [Regex] r ON r.[RegexId] = h.[RegexId]
        WHERE h.[ProfileHistoryID] = @ProfileHistoryID ORDER BY h.[Order];
    SELECT [ThresholdName], [StartRange] FROM [ProfileHistoryThresholds] WHERE [ProfileHistoryID] = @ProfileHistoryID ORDER BY [StartRange];
    SELECT t.[TagId], t.[TagName], t.[Operator] FROM [ProfileHistoryTags] h JOIN [Tags] t ON t.[TagId] = h.[TagId] WHERE h.[ProfileHistoryID] = @ProfileHistoryID;
GO
-- 0 when the history's search terms and tags all still exist.
CREATE PROCEDURE [dbo].[proc_CanRevertProfile] @ProfileHistoryID int
AS
    SELECT (SELECT COUNT(*) FROM [ProfileHistorySubQuestions] WHERE [ProfileHistoryID] = @ProfileHistoryID AND [SubQuestionID] NOT IN (SELECT [SubQuestionID] FROM [SubQuestions]))
        + (SELECT COUNT(*) FROM [ProfileHistoryTags] WHERE [ProfileHistoryID] = @ProfileHistoryID AND [TagId] NOT IN (SELECT [TagId] FROM [Tags]));
GO
-- The profile back to what the history row held, kept in its history as a new row.
CREATE PROCEDURE [dbo].[proc_RevertProfile] @ProfileHistoryID int, @ModificationType int, @UserName nvarchar(256), @TenantID nvarchar(256)
AS
    UPDATE [Profiles] SET [Title] = (SELECT [Title] FROM [ProfileHistory] WHERE [ProfileHistoryID] = @ProfileHistoryID),
        [Description] = (SELECT [Description] FROM [ProfileHistory] WHERE [ProfileHistoryID] = @ProfileHistoryID),
        [Visibility] = (SELECT [Visibility] FROM [ProfileHistory] WHERE [ProfileHistoryID] = @ProfileHistoryID), [ModifyDate] = CURRENT_TIMESTAMP
    WHERE [ProfileID] = (SELECT [ProfileID] FROM [ProfileHistory] WHERE [ProfileHistoryID] = @ProfileHistoryID) AND ([TenantID] = @TenantID OR [TenantID] IS NULL);
    DELETE FROM [ProfileSubQuestions] WHERE [ProfileID] = (SELECT [ProfileID] FROM [ProfileHistory] WHERE [ProfileHistoryID] = @ProfileHistoryID)
        AND [ProfileID] IN (SELECT [ProfileID] FROM [Profiles] WHERE [TenantID] = @TenantID OR [TenantID] IS NULL);
    DELETE FROM [ProfileRegex] WHERE [ProfileID] = (SELECT [ProfileID] FROM [ProfileHistory] WHERE [ProfileHistoryID] = @ProfileHistoryID)
        AND [ProfileID] IN (SELECT [ProfileID] FROM [Profiles] WHERE [TenantID] = @TenantID OR [TenantID] IS NULL);
    DELETE FROM [ProfileThresholds] WHERE [ProfileID] = (SELECT [ProfileID] FROM [ProfileHistory] WHERE [ProfileHistoryID] = @ProfileHistoryID)
        AND [ProfileID] IN (SELECT [ProfileID] FROM [Profiles] WHERE [TenantID] = @TenantID OR [TenantID] IS NULL);
    DELETE FROM [ProfileTags] WHERE [ProfileID] = (SELECT [ProfileID] FROM [ProfileHistory] WHERE [ProfileHistoryID] = @ProfileHistoryID)
        AND [ProfileID] IN (SELECT [ProfileID] FROM [Profiles] WHERE [TenantID] = @TenantID OR [TenantID] IS NULL);
    INSERT INTO [ProfileSubQuestions] ([ProfileID], [SubQuestionID], [Weight]) SELECT h.[ProfileID], s.[SubQuestionID], s.[Weight]
        FROM [ProfileHistorySubQuestions] s JOIN [ProfileHistory] h ON h.[ProfileHistoryID] = s.[ProfileHistoryID] JOIN [Profiles] p ON p.[ProfileID] = h.[ProfileID]
        WHERE s.[ProfileHistoryID] = @ProfileHistoryID AND (p.[TenantID] = @TenantID OR p.[TenantID] IS NULL);
    INSERT INTO [ProfileRegex] ([ProfileID], [RegexId], [Name], [RegularExpression], [Order]) SELECT h.[ProfileID], s.[RegexId], s.[Name], s.[RegularExpression], s.[Order]
        FROM [ProfileHistoryRegex] s JOIN [ProfileHistory] h ON h.[ProfileHistoryID] = s.[ProfileHistoryID] JOIN [Profiles] p ON p.[ProfileID] = h.[ProfileID]
        WHERE s.[ProfileHistoryID] = @ProfileHistoryID AND (p.[TenantID] = @TenantID OR p.[TenantID] IS NULL);
    INSERT INTO [ProfileThresholds] ([ProfileID], [ThresholdName], [StartRange], [EndRange]) SELECT h.[ProfileID], s.[ThresholdName], s.[StartRange], s.[EndRange]
        FROM [ProfileHistoryThresholds] s JOIN [ProfileHistory] h ON h.[ProfileHistoryID] = s.[ProfileHistoryID] JOIN [Profiles] p ON p.[ProfileID] = h.[ProfileID]
        WHERE s.[ProfileHistoryID] = @ProfileHistoryID AND (p.[TenantID] = @TenantID OR p.[TenantID] IS NULL);
    INSERT INTO [ProfileTags] ([ProfileID], [TagId]) SELECT h.[ProfileID], s.[TagId]
        FROM [ProfileHistoryTags] s JOIN [ProfileHistory] h ON h.[ProfileHistoryID] = s.[ProfileHistoryID] JOIN [Profiles] p ON p.[ProfileID] = h.[ProfileID]
        WHERE s.[ProfileHistoryID] = @ProfileHistoryID AND (p.[TenantID] = @TenantID OR p.[TenantID] IS NULL);
    INSERT INTO [ProfileHistory] ([ProfileID], [Title], [Description], [Visibility], [ModificationType], [UserName])
        SELECT p.[ProfileID], p.[Title], p.[Description], p.[Visibility], @ModificationType, @UserName FROM [Profiles] p
        WHERE p.[ProfileID] = (SELECT [ProfileID] FROM [ProfileHistory] WHERE [ProfileHistoryID] = @ProfileHistoryID) AND (p.[TenantID] = @TenantID OR p.[TenantID] IS NULL);
    INSERT INTO [ProfileHistorySubQuestions] SELECT (SELECT MAX([ProfileHistoryID]) FROM [ProfileHistory]), [SubQuestionID], [Weight] FROM [ProfileSubQuestions]
        WHERE [ProfileID] = (SELECT [ProfileID] FROM [ProfileHistory] WHERE [ProfileHistoryID] = (SELECT MAX([ProfileHistoryID]) FROM [ProfileHistory]));
    INSERT INTO [ProfileHistoryRegex] SELECT (SELECT MAX([ProfileHistoryID]) FROM [ProfileHistory]), [RegexId], [Name], [RegularExpression], [Order] FROM [ProfileRegex]
        WHERE [ProfileID] = (SELECT [ProfileID] FROM [ProfileHistory] WHERE [ProfileHistoryID] = (SELECT MAX([ProfileHistoryID]) FROM [ProfileHistory]));
    INSERT INTO [ProfileHistoryThresholds] SELECT (SELECT MAX([ProfileHistoryID]) FROM [ProfileHistory]), [ThresholdName], [StartRange], [EndRange] FROM [ProfileThresholds]
        WHERE [ProfileID] = (SELECT [ProfileID] FROM [ProfileHistory] WHERE [ProfileHistoryID] = (SELECT MAX([ProfileHistoryID]) FROM [ProfileHistory]));
    INSERT INTO [ProfileHistoryTags] SELECT (SELECT MAX([ProfileHistoryID]) FROM [ProfileHistory]), [TagId] FROM [ProfileTags]
        WHERE [ProfileID] = (SELECT [ProfileID] FROM [ProfileHistory] WHERE [ProfileHistoryID] = (SELECT MAX([ProfileHistoryID]) FROM [ProfileHistory]));
GO

-- The profile's regular expressions, read for every file the FileAnalysis job analyses
CREATE PROCEDURE [dbo].[proc_Model_GetProfileRegex] @ProfileID int
AS
    SELECT [RegexId] AS [RegexID], [RegularExpression] FROM [ProfileRegex] WHERE [ProfileID] = @ProfileID;
GO
