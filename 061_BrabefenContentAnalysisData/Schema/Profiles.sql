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
