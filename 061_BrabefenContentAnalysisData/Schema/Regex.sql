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
