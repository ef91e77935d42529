-- Analysis profiles, search terms (sub questions), regular expressions and the search terms' model regex (054 ProfileData,
-- QuestionsData, RegexData, SearchTermsData). Visibility 1 marks a private item of its CreatedBy user.
-- ProfileData.SaveProfile passes a profile's search terms, regex and thresholds as table-valued parameters (the types below,
-- with the columns of the DataTables it builds); a regex is joined by its name among the tenant's.
CREATE TABLE [Profiles] (
    [ProfileID] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [TenantID] nvarchar(256) NOT NULL,
    [Title] nvarchar(256) NULL,
    [Description] nvarchar(max) NULL,
    [Visibility] int NULL,
    [CreatedBy] nvarchar(256) NULL,
    [ModifyDate] datetime NULL
);
CREATE TABLE [SubQuestions] (
    [SubQuestionID] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [TenantID] nvarchar(256) NOT NULL,
    [Title] nvarchar(256) NOT NULL,
    [SubQuestionDesc] nvarchar(max) NULL,
    [Visibility] int NULL,
    [CreatedBy] nvarchar(256) NULL
);
CREATE TABLE [Regex] (
    [RegexID] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [TenantID] nvarchar(256) NOT NULL,
    [Name] nvarchar(256) NOT NULL,
    [RegularExpression] nvarchar(max) NOT NULL,
    [Visibility] int NULL,
    [CreatedBy] nvarchar(256) NULL
);
CREATE TABLE [ProfileSubQuestions] ([ProfileID] int NOT NULL, [SubQuestionID] int NOT NULL, [Weight] int NOT NULL);
CREATE TABLE [ProfileRegex] ([ProfileID] int NOT NULL, [RegexID] int NOT NULL, [Order] int NULL);
CREATE TABLE [ProfileThresholds] ([ProfileID] int NOT NULL, [ThresholdName] nvarchar(64) NOT NULL, [StartRange] int NOT NULL, [EndRange] int NULL);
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
CREATE TABLE [ModelRegex] (
    [ModelRegexID] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [SubQuestionID] int NOT NULL,
    [RegexID] int NOT NULL
);
CREATE TYPE [dbo].[ProfileSubQuestionType] AS TABLE ([SubQuestionID] int, [Weight] int, [Title] nvarchar(256));
CREATE TYPE [dbo].[ProfileRegexType] AS TABLE ([Name] nvarchar(256), [RegularExpression] nvarchar(max), [Order] int);
CREATE TYPE [dbo].[ProfileThresholdType] AS TABLE ([Name] nvarchar(64), [StartRange] int, [EndRange] int);
GO
CREATE PROCEDURE [dbo].[proc_GetProfiles] @TenantID nvarchar(256)
AS
    SELECT p.[ProfileID], p.[Title], p.[Visibility], p.[CreatedBy],
        (SELECT COUNT(*) FROM [ProfileRegex] r WHERE r.[ProfileID] = p.[ProfileID]) AS [RegexCount],
        (SELECT COUNT(*) FROM [ProfileSubQuestions] q WHERE q.[ProfileID] = p.[ProfileID]) AS [QuestionCount],
        (SELECT GROUP_CONCAT(t.[ThresholdName] || ':' || t.[StartRange], ',') FROM [ProfileThresholds] t WHERE t.[ProfileID] = p.[ProfileID]) AS [ThresholdValue]
    FROM [Profiles] p WHERE p.[TenantID] = @TenantID ORDER BY p.[Title];
GO
CREATE PROCEDURE [dbo].[proc_GetProfileList] @TenantID nvarchar(256)
AS
    SELECT [ProfileID], [Title], [Visibility], [CreatedBy] FROM [Profiles] WHERE [TenantID] = @TenantID ORDER BY [Title];
GO
CREATE PROCEDURE [dbo].[proc_GetProfileDetails] @ProfileID int
AS
    SELECT [TenantID], [Title], [Description], [Visibility] FROM [Profiles] WHERE [ProfileID] = @ProfileID;
    SELECT ps.[Weight], q.[Title], q.[SubQuestionID], q.[SubQuestionDesc], q.[Visibility] FROM [ProfileSubQuestions] ps
        JOIN [SubQuestions] q ON q.[SubQuestionID] = ps.[SubQuestionID] WHERE ps.[ProfileID] = @ProfileID;
    SELECT r.[Name], r.[RegularExpression], r.[Visibility] FROM [ProfileRegex] pr JOIN [Regex] r ON r.[RegexID] = pr.[RegexID]
        WHERE pr.[ProfileID] = @ProfileID ORDER BY pr.[Order];
    SELECT [ThresholdName], [StartRange] FROM [ProfileThresholds] WHERE [ProfileID] = @ProfileID ORDER BY [StartRange];
GO
CREATE PROCEDURE [dbo].[proc_GetTenantProfileDetails] @TenantID nvarchar(256)
AS
    SELECT [ProfileID], [Title], [Description], [Visibility], [CreatedBy] FROM [Profiles] WHERE [TenantID] = @TenantID;
    SELECT ps.[ProfileID], ps.[Weight], q.[Title] FROM [ProfileSubQuestions] ps JOIN [SubQuestions] q ON q.[SubQuestionID] = ps.[SubQuestionID]
        JOIN [Profiles] p ON p.[ProfileID] = ps.[ProfileID] WHERE p.[TenantID] = @TenantID;
    SELECT pr.[ProfileID], r.[Name], r.[RegularExpression] FROM [ProfileRegex] pr JOIN [Regex] r ON r.[RegexID] = pr.[RegexID]
        JOIN [Profiles] p ON p.[ProfileID] = pr.[ProfileID] WHERE p.[TenantID] = @TenantID ORDER BY pr.[ProfileID], pr.[Order];
    SELECT t.[ProfileID], t.[ThresholdName], t.[StartRange] FROM [ProfileThresholds] t JOIN [Profiles] p ON p.[ProfileID] = t.[ProfileID]
        WHERE p.[TenantID] = @TenantID ORDER BY t.[ProfileID], t.[StartRange];
GO
CREATE PROCEDURE [dbo].[proc_InsertProfile] @TenantID nvarchar(256)
AS
    INSERT INTO [Profiles] ([TenantID], [ModifyDate]) VALUES (@TenantID, CURRENT_TIMESTAMP);
    SELECT last_insert_rowid() AS [ProfileID];
GO
CREATE PROCEDURE [dbo].[proc_UpdateProfile] @ProfileSubQuestion [dbo].[ProfileSubQuestionType] READONLY, @ProfileRegex [dbo].[ProfileRegexType] READONLY,
    @ProfileThresholds [dbo].[ProfileThresholdType] READONLY, @Title nvarchar(256), @Description nvarchar(max), @ProfileID int, @ModificationType int,
    @UserName nvarchar(256), @TenantID nvarchar(256), @Visibility nvarchar(16), @CreatedBy nvarchar(256)
AS
    UPDATE [Profiles] SET [Title] = @Title, [Description] = @Description, [Visibility] = NULLIF(@Visibility, ''),
        [CreatedBy] = COALESCE([CreatedBy], NULLIF(@CreatedBy, '')), [ModifyDate] = CURRENT_TIMESTAMP
    WHERE [ProfileID] = @ProfileID AND [TenantID] = @TenantID;
    DELETE FROM [ProfileSubQuestions] WHERE [ProfileID] IN (SELECT [ProfileID] FROM [Profiles] WHERE [ProfileID] = @ProfileID AND [TenantID] = @TenantID);
    DELETE FROM [ProfileRegex] WHERE [ProfileID] IN (SELECT [ProfileID] FROM [Profiles] WHERE [ProfileID] = @ProfileID AND [TenantID] = @TenantID);
    DELETE FROM [ProfileThresholds] WHERE [ProfileID] IN (SELECT [ProfileID] FROM [Profiles] WHERE [ProfileID] = @ProfileID AND [TenantID] = @TenantID);
    INSERT INTO [ProfileSubQuestions] ([ProfileID], [SubQuestionID], [Weight])
        SELECT p.[ProfileID], t.[SubQuestionID], t.[Weight] FROM @ProfileSubQuestion t JOIN [Profiles] p ON p.[ProfileID] = @ProfileID AND p.[TenantID] = @TenantID;
    INSERT INTO [ProfileRegex] ([ProfileID], [RegexID], [Order])
        SELECT p.[ProfileID], r.[RegexID], t.[Order] FROM @ProfileRegex t JOIN [Profiles] p ON p.[ProfileID] = @ProfileID AND p.[TenantID] = @TenantID
        JOIN [Regex] r ON r.[Name] = t.[Name] AND r.[TenantID] = @TenantID;
    INSERT INTO [ProfileThresholds] ([ProfileID], [ThresholdName], [StartRange], [EndRange])
        SELECT p.[ProfileID], t.[Name], t.[StartRange], t.[EndRange] FROM @ProfileThresholds t JOIN [Profiles] p ON p.[ProfileID] = @ProfileID AND p.[TenantID] = @TenantID;
    INSERT INTO [ProfileHistory] ([ProfileID], [Title], [Description], [Visibility], [ModificationType], [UserName])
        SELECT [ProfileID], [Title], [Description], [Visibility], @ModificationType, @UserName FROM [Profiles] WHERE [ProfileID] = @ProfileID AND [TenantID] = @TenantID;
GO
CREATE PROCEDURE [dbo].[proc_DeleteProfile] @ProfileID int, @TenantID nvarchar(256)
AS
    DELETE FROM [ProfileSubQuestions] WHERE [ProfileID] IN (SELECT [ProfileID] FROM [Profiles] WHERE [ProfileID] = @ProfileID AND [TenantID] = @TenantID);
    DELETE FROM [ProfileRegex] WHERE [ProfileID] IN (SELECT [ProfileID] FROM [Profiles] WHERE [ProfileID] = @ProfileID AND [TenantID] = @TenantID);
    DELETE FROM [ProfileThresholds] WHERE [ProfileID] IN (SELECT [ProfileID] FROM [Profiles] WHERE [ProfileID] = @ProfileID AND [TenantID] = @TenantID);
    DELETE FROM [ProfileHistory] WHERE [ProfileID] IN (SELECT [ProfileID] FROM [Profiles] WHERE [ProfileID] = @ProfileID AND [TenantID] = @TenantID);
    DELETE FROM [Profiles] WHERE [ProfileID] = @ProfileID AND [TenantID] = @TenantID;
GO
CREATE PROCEDURE [dbo].[proc_GetProfilesHistory] @ProfileID int
AS
    SELECT [ProfileID], [Title], [ProfileHistoryID], [ModifyDate], [ModificationType], [UserName] FROM [ProfileHistory]
        WHERE [ProfileID] = @ProfileID ORDER BY [ModifyDate] DESC, [ProfileHistoryID] DESC;
GO
CREATE PROCEDURE [dbo].[proc_GetProfileHistoryDetail] @ProfileHistoryID int, @TenantID nvarchar(256)
AS
    SELECT h.[Title], h.[Description], h.[ProfileID], h.[Visibility] FROM [ProfileHistory] h JOIN [Profiles] p ON p.[ProfileID] = h.[ProfileID]
        WHERE h.[ProfileHistoryID] = @ProfileHistoryID AND p.[TenantID] = @TenantID;
    SELECT ps.[Weight], q.[Title], q.[SubQuestionID], q.[Visibility] FROM [ProfileSubQuestions] ps JOIN [SubQuestions] q ON q.[SubQuestionID] = ps.[SubQuestionID]
        WHERE ps.[ProfileID] = (SELECT [ProfileID] FROM [ProfileHistory] WHERE [ProfileHistoryID] = @ProfileHistoryID);
    SELECT r.[Name], r.[RegularExpression], r.[Visibility] FROM [ProfileRegex] pr JOIN [Regex] r ON r.[RegexID] = pr.[RegexID]
        WHERE pr.[ProfileID] = (SELECT [ProfileID] FROM [ProfileHistory] WHERE [ProfileHistoryID] = @ProfileHistoryID) ORDER BY pr.[Order];
    SELECT [ThresholdName], [StartRange] FROM [ProfileThresholds]
        WHERE [ProfileID] = (SELECT [ProfileID] FROM [ProfileHistory] WHERE [ProfileHistoryID] = @ProfileHistoryID) ORDER BY [StartRange];
GO
CREATE PROCEDURE [dbo].[proc_RevertProfile] @ProfileHistoryID int, @ModificationType int, @UserName nvarchar(256), @TenantID nvarchar(256)
AS
    UPDATE [Profiles] SET
        [Title] = (SELECT h.[Title] FROM [ProfileHistory] h WHERE h.[ProfileHistoryID] = @ProfileHistoryID),
        [Description] = (SELECT h.[Description] FROM [ProfileHistory] h WHERE h.[ProfileHistoryID] = @ProfileHistoryID),
        [Visibility] = (SELECT h.[Visibility] FROM [ProfileHistory] h WHERE h.[ProfileHistoryID] = @ProfileHistoryID),
        [ModifyDate] = CURRENT_TIMESTAMP
    WHERE [TenantID] = @TenantID AND [ProfileID] = (SELECT [ProfileID] FROM [ProfileHistory] WHERE [ProfileHistoryID] = @ProfileHistoryID);
    INSERT INTO [ProfileHistory] ([ProfileID], [Title], [Description], [Visibility], [ModificationType], [UserName])
        SELECT p.[ProfileID], p.[Title], p.[Description], p.[Visibility], @ModificationType, @UserName FROM [Profiles] p
        WHERE p.[TenantID] = @TenantID AND p.[ProfileID] = (SELECT [ProfileID] FROM [ProfileHistory] WHERE [ProfileHistoryID] = @ProfileHistoryID);
GO
CREATE PROCEDURE [dbo].[proc_UpdateProfileByRegex] @RegexID int
AS
    UPDATE [Profiles] SET [ModifyDate] = CURRENT_TIMESTAMP WHERE [ProfileID] IN (SELECT [ProfileID] FROM [ProfileRegex] WHERE [RegexID] = @RegexID);
GO
CREATE PROCEDURE [dbo].[proc_UpdateProfileBySearchTerm] @SubQuestionID int
AS
    UPDATE [Profiles] SET [ModifyDate] = CURRENT_TIMESTAMP WHERE [ProfileID] IN (SELECT [ProfileID] FROM [ProfileSubQuestions] WHERE [SubQuestionID] = @SubQuestionID);
GO
CREATE PROCEDURE [dbo].[proc_GetTenantSubQuestions] @TenantID nvarchar(256)
AS
    SELECT [SubQuestionID], [SubQuestionDesc], [Title], [Visibility], [CreatedBy], [TenantID] FROM [SubQuestions] WHERE [TenantID] = @TenantID ORDER BY [Title];
GO
CREATE PROCEDURE [dbo].[proc_InsertTenantSearchTerm] @Title nvarchar(256), @SubQuestionDesc nvarchar(max), @TenantID nvarchar(256), @Visibility int, @CreatedBy nvarchar(256), @RegexID int
AS
    INSERT INTO [SubQuestions] ([Title], [SubQuestionDesc], [TenantID], [Visibility], [CreatedBy]) VALUES (@Title, @SubQuestionDesc, @TenantID, @Visibility, @CreatedBy);
    INSERT INTO [ModelRegex] ([SubQuestionID], [RegexID]) SELECT last_insert_rowid(), @RegexID WHERE @RegexID IS NOT NULL AND @RegexID > 0;
    SELECT MAX([SubQuestionID]) AS [SubQuestionID] FROM [SubQuestions] WHERE [TenantID] = @TenantID AND [Title] = @Title;
GO
CREATE PROCEDURE [dbo].[proc_UpdateSearchTerm] @SubQuestionID int, @Title nvarchar(256), @SubQuestionDesc nvarchar(max), @Visibility int
AS
    UPDATE [SubQuestions] SET [Title] = @Title, [SubQuestionDesc] = @SubQuestionDesc, [Visibility] = @Visibility WHERE [SubQuestionID] = @SubQuestionID;
GO
CREATE PROCEDURE [dbo].[proc_DeleteSearchTerm] @SubQuestionID int
AS
    DELETE FROM [ModelRegex] WHERE [SubQuestionID] = @SubQuestionID;
    DELETE FROM [SubQuestions] WHERE [SubQuestionID] = @SubQuestionID;
GO
CREATE PROCEDURE [dbo].[proc_IsProfileSearchTerm] @SubQuestionID int
AS
    SELECT COUNT(*) FROM [ProfileSubQuestions] WHERE [SubQuestionID] = @SubQuestionID;
GO
CREATE PROCEDURE [dbo].[proc_GetTenantRegex] @TenantID nvarchar(256)
AS
    SELECT [RegexID] AS [RegexId], [Name], [RegularExpression], [Visibility], [CreatedBy] FROM [Regex] WHERE [TenantID] = @TenantID ORDER BY [Name];
GO
CREATE PROCEDURE [dbo].[proc_InsertTenantRegex] @Name nvarchar(256), @RegularExpression nvarchar(max), @TenantID nvarchar(256), @Visibility int, @CreatedBy nvarchar(256)
AS
    INSERT INTO [Regex] ([Name], [RegularExpression], [TenantID], [Visibility], [CreatedBy]) VALUES (@Name, @RegularExpression, @TenantID, @Visibility, @CreatedBy);
    SELECT last_insert_rowid() AS [RegexID];
GO
CREATE PROCEDURE [dbo].[proc_UpdateRegex] @RegexID int, @Name nvarchar(256), @RegularExpression nvarchar(max), @Visibility int
AS
    UPDATE [Regex] SET [Name] = @Name, [RegularExpression] = @RegularExpression, [Visibility] = @Visibility WHERE [RegexID] = @RegexID;
GO
CREATE PROCEDURE [dbo].[proc_DeleteRegex] @RegexID int
AS
    DELETE FROM [ModelRegex] WHERE [RegexID] = @RegexID;
    DELETE FROM [Regex] WHERE [RegexID] = @RegexID;
GO
CREATE PROCEDURE [dbo].[proc_IsProfileRegex] @RegexID int
AS
    SELECT COUNT(*) FROM [ProfileRegex] WHERE [RegexID] = @RegexID;
GO
CREATE PROCEDURE [dbo].[proc_WS_GetRegexModelsBySearchTerm] @SubQuestionID int
AS
    SELECT r.[RegexID] AS [RegexId], m.[ModelRegexID] AS [ModelRegexId], r.[Name], r.[RegularExpression], r.[Visibility] FROM [ModelRegex] m
        JOIN [Regex] r ON r.[RegexID] = m.[RegexID] WHERE m.[SubQuestionID] = @SubQuestionID ORDER BY r.[Name];
GO
CREATE PROCEDURE [dbo].[proc_WS_InsertModelRegex] @SubQuestionID int, @RegexID int
AS
    INSERT INTO [ModelRegex] ([SubQuestionID], [RegexID]) SELECT @SubQuestionID, @RegexID
        WHERE NOT EXISTS (SELECT 1 FROM [ModelRegex] WHERE [SubQuestionID] = @SubQuestionID AND [RegexID] = @RegexID);
GO
CREATE PROCEDURE [dbo].[proc_DeleteRegexModel] @TenantID nvarchar(256), @ModelRegexID int
AS
    DELETE FROM [ModelRegex] WHERE [ModelRegexID] = @ModelRegexID
        AND [SubQuestionID] IN (SELECT [SubQuestionID] FROM [SubQuestions] WHERE [TenantID] = @TenantID);
GO
