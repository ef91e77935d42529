-- Tags of a tenant: named sets of search terms joined by an operator (061 TagData).
CREATE TABLE [Tags] (
    [TagId] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [TagName] nvarchar(200) NOT NULL,
    [Operator] int NOT NULL,
    [Tenant] nvarchar(256) NULL
);
CREATE TABLE [TagSearchTerms] (
    [TagId] int NOT NULL,
    [SearchTermId] int NOT NULL
);
GO
CREATE PROCEDURE [dbo].[proc_GetTenantTags] @Tenant nvarchar(256)
AS
    SELECT [TagId], [TagName], [Operator], [Tenant] FROM [Tags] WHERE [Tenant] = @Tenant;
GO
CREATE PROCEDURE [dbo].[proc_GetTagDetail] @TagId int
AS
    SELECT t.[TagId], t.[TagName], t.[Operator], t.[Tenant], s.[SubQuestionID] AS [SearchTermId], s.[Title], s.[SubQuestionDesc], s.[Visibility]
        FROM [Tags] t JOIN [TagSearchTerms] ts ON ts.[TagId] = t.[TagId] JOIN [SubQuestions] s ON s.[SubQuestionID] = ts.[SearchTermId]
        WHERE t.[TagId] = @TagId;
GO
-- @SearchTermIds: the search term ids, comma-separated.
CREATE PROCEDURE [dbo].[proc_InsertTenantTag] @TagName nvarchar(200), @Operator int, @Tenant nvarchar(256), @SearchTermIds nvarchar(max)
AS
    INSERT INTO [Tags] ([TagName], [Operator], [Tenant]) VALUES (@TagName, @Operator, @Tenant);
    INSERT INTO [TagSearchTerms] ([TagId], [SearchTermId])
        SELECT (SELECT MAX([TagId]) FROM [Tags] WHERE [Tenant] = @Tenant AND [TagName] = @TagName), [SubQuestionID] FROM [SubQuestions]
        WHERE CHARINDEX(CONCAT(',', [SubQuestionID], ','), CONCAT(',', @SearchTermIds, ',')) > 0;
    SELECT MAX([TagId]) FROM [Tags] WHERE [Tenant] = @Tenant AND [TagName] = @TagName;
GO
CREATE PROCEDURE [dbo].[proc_UpdateTenantTag] @TagId int, @TagName nvarchar(200), @Operator int, @SearchTermIds nvarchar(max)
AS
    UPDATE [Tags] SET [TagName] = @TagName, [Operator] = @Operator WHERE [TagId] = @TagId;
    DELETE FROM [TagSearchTerms] WHERE [TagId] = @TagId;
    INSERT INTO [TagSearchTerms] ([TagId], [SearchTermId])
        SELECT @TagId, [SubQuestionID] FROM [SubQuestions]
        WHERE CHARINDEX(CONCAT(',', [SubQuestionID], ','), CONCAT(',', @SearchTermIds, ',')) > 0;
GO
CREATE PROCEDURE [dbo].[proc_IsProfileTag] @TagId int
AS
    SELECT COUNT(*) FROM [ProfileTags] pt JOIN [Profiles] p ON p.[ProfileID] = pt.[ProfileID] WHERE pt.[TagId] = @TagId AND p.[IsDeleted] = 0;
GO
CREATE PROCEDURE [dbo].[proc_DeleteTag] @TagId int
AS
    DELETE FROM [TagSearchTerms] WHERE [TagId] = @TagId;
    DELETE FROM [Tags] WHERE [TagId] = @TagId;
GO
