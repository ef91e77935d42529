-- Regular expressions of a tenant (061 ProfileData.GetTenantRegex, RegexData, SearchTermsData.AddTenantRegex).
CREATE TABLE [Regex] (
    [RegexId] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [Name] nvarchar(256) NOT NULL,
    [RegularExpression] nvarchar(max) NULL,
    [TenantID] nvarchar(256) NULL,
    [Visibility] int NULL,
    [CreatedBy] nvarchar(256) NULL
);
GO
CREATE PROCEDURE [dbo].[proc_GetTenantRegex] @TenantID nvarchar(256)
AS
    SELECT [RegexId], [Name], [RegularExpression], [Visibility], [CreatedBy] FROM [Regex] WHERE [TenantID] = @TenantID;
GO
CREATE PROCEDURE [dbo].[proc_InsertTenantRegex] @Name nvarchar(256), @RegularExpression nvarchar(max), @TenantID nvarchar(256),
    @Visibility int, @CreatedBy nvarchar(256)
AS
    INSERT INTO [Regex] ([Name], [RegularExpression], [TenantID], [Visibility], [CreatedBy])
        VALUES (@Name, @RegularExpression, @TenantID, @Visibility, @CreatedBy);
    SELECT MAX([RegexId]) FROM [Regex] WHERE [TenantID] = @TenantID AND [Name] = @Name;
GO
CREATE PROCEDURE [dbo].[proc_UpdateRegex] @RegexId int, @Name nvarchar(256), @RegularExpression nvarchar(max), @Visibility int
AS
    UPDATE [Regex] SET [Name] = @Name, [RegularExpression] = @RegularExpression, [Visibility] = @Visibility WHERE [RegexId] = @RegexId;
GO
CREATE PROCEDURE [dbo].[proc_DeleteRegex] @RegexId int
AS
    DELETE FROM [Regex] WHERE [RegexId] = @RegexId;
GO
CREATE PROCEDURE [dbo].[proc_IsProfileRegex] @RegexId int
AS
    SELECT COUNT(*) FROM [ProfileRegex] pr JOIN [Profiles] p ON p.[ProfileID] = pr.[ProfileID]
        WHERE pr.[RegexId] = @RegexId AND p.[IsDeleted] = 0;
GO
-- Regular expressions uploaded with the search terms they find (rows of Expression Name, Regular Expression, Search Term Name):
-- each becomes a regular expression of the tenant in its search term's Regex model (the search term is made when the tenant has none).
CREATE TYPE [dbo].[CustomRegexType] AS TABLE ([ExpressionName] nvarchar(256), [RegularExpression] nvarchar(max), [SearchTermName] nvarchar(256));
GO
CREATE PROCEDURE [dbo].[proc_UploadCustomExpressions] @CustomRegexType [dbo].[CustomRegexType] READONLY, @TenantID nvarchar(256), @Visibility int, @CreatedBy nvarchar(256)
AS
    INSERT INTO [Regex] ([Name], [RegularExpression], [TenantID], [Visibility], [CreatedBy]) SELECT t.[ExpressionName], t.[RegularExpression], @TenantID, @Visibility, @CreatedBy
        FROM @CustomRegexType t WHERE NOT EXISTS (SELECT 1 FROM [Regex] r WHERE r.[TenantID] = @TenantID AND r.[Name] = t.[ExpressionName]);
    INSERT INTO [SubQuestions] ([Title], [TenantID], [Visibility], [CreatedBy]) SELECT DISTINCT t.[SearchTermName], @TenantID, @Visibility, @CreatedBy
        FROM @CustomRegexType t WHERE NOT EXISTS (SELECT 1 FROM [SubQuestions] s WHERE s.[TenantID] = @TenantID AND s.[Title] = t.[SearchTermName]);
    INSERT INTO [Models] ([SubQuestionID], [ModelTypeID]) SELECT s.[SubQuestionID], 4 FROM [SubQuestions] s WHERE s.[TenantID] = @TenantID
        AND s.[Title] IN (SELECT [SearchTermName] FROM @CustomRegexType) AND NOT EXISTS (SELECT 1 FROM [Models] m WHERE m.[SubQuestionID] = s.[SubQuestionID] AND m.[ModelTypeID] = 4);
    INSERT INTO [ModelRegex] ([ModelID], [RegexId], [RegularExpression]) SELECT m.[ModelID], r.[RegexId], r.[RegularExpression] FROM @CustomRegexType t
        JOIN [Regex] r ON r.[TenantID] = @TenantID AND r.[Name] = t.[ExpressionName] JOIN [SubQuestions] s ON s.[TenantID] = @TenantID AND s.[Title] = t.[SearchTermName]
        JOIN [Models] m ON m.[SubQuestionID] = s.[SubQuestionID] AND m.[ModelTypeID] = 4
        WHERE NOT EXISTS (SELECT 1 FROM [ModelRegex] mr WHERE mr.[ModelID] = m.[ModelID] AND mr.[RegexId] = r.[RegexId]);
    SELECT r.[RegexId] AS [Id], t.[ExpressionName], t.[SearchTermName], 'Uploaded' AS [Result] FROM @CustomRegexType t
        JOIN [Regex] r ON r.[TenantID] = @TenantID AND r.[Name] = t.[ExpressionName];
GO
