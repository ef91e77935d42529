-- Search terms (sub-questions: 061 QuestionsData, SearchTermsData). Rows without a tenant are the default search terms.
CREATE TABLE [SubQuestions] (
    [SubQuestionID] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [Title] nvarchar(256) NOT NULL,
    [SubQuestionDesc] nvarchar(max) NULL,
    [TenantID] nvarchar(256) NULL,
    [Visibility] int NULL,
    [CreatedBy] nvarchar(256) NULL,
    [RegexId] int NULL
);
-- The default search term the service's start (072 ServiceManager.LoadNameDictionary) and every file analysis
-- (061 AnalysisHelper.EnsureNameDictionaryExists) read by its title: SearchTerms["name"] from proc_GetDefaultSearchTerms.
INSERT INTO [SubQuestions] ([Title]) VALUES ('Name');
GO
CREATE PROCEDURE [dbo].[proc_GetDefaultSearchTerms]
AS
    SELECT [SubQuestionID], [Title], [SubQuestionDesc] FROM [SubQuestions] WHERE [TenantID] IS NULL;
GO
CREATE PROCEDURE [dbo].[proc_GetTenantSubQuestions] @TenantID nvarchar(256)
AS
    SELECT [SubQuestionID], [Title], [SubQuestionDesc], [Visibility], [CreatedBy], [TenantID] FROM [SubQuestions] WHERE [TenantID] = @TenantID;
GO
CREATE PROCEDURE [dbo].[proc_InsertTenantSearchTerm] @Title nvarchar(256), @SubQuestionDesc nvarchar(max), @TenantID nvarchar(256),
    @Visibility int, @CreatedBy nvarchar(256), @RegexId int
AS
    INSERT INTO [SubQuestions] ([Title], [SubQuestionDesc], [TenantID], [Visibility], [CreatedBy], [RegexId])
        VALUES (@Title, @SubQuestionDesc, @TenantID, @Visibility, @CreatedBy, @RegexId);
    SELECT MAX([SubQuestionID]) FROM [SubQuestions] WHERE [TenantID] = @TenantID AND [Title] = @Title;
GO
CREATE PROCEDURE [dbo].[proc_UpdateSearchTerm] @SubQuestionID int, @Title nvarchar(256), @SubQuestionDesc nvarchar(max), @Visibility int
AS
    UPDATE [SubQuestions] SET [Title] = @Title, [SubQuestionDesc] = @SubQuestionDesc, [Visibility] = @Visibility WHERE [SubQuestionID] = @SubQuestionID;
GO
CREATE PROCEDURE [dbo].[proc_DeleteSearchTerm] @SubQuestionID int
AS
    DELETE FROM [SubQuestions] WHERE [SubQuestionID] = @SubQuestionID;
GO
CREATE PROCEDURE [dbo].[proc_IsProfileSearchTerm] @SubQuestionID int
AS
    SELECT COUNT(*) FROM [ProfileSubQuestions] ps JOIN [Profiles] p ON p.[ProfileID] = ps.[ProfileID]
        WHERE ps.[SubQuestionID] = @SubQuestionID AND p.[IsDeleted] = 0;
GO
CREATE PROCEDURE [dbo].[proc_IsTagSearchTerm] @SearchTermId int
AS
    SELECT COUNT(*) FROM [TagSearchTerms] WHERE [SearchTermId] = @SearchTermId;
GO
-- The corpus's search terms: the default ones (061 QuestionsData; 025's corpus pages).
CREATE PROCEDURE [dbo].[proc_GetCorpusAllSubQuestions]
AS
    SELECT [SubQuestionID], [Title], [SubQuestionDesc] FROM [SubQuestions] WHERE [TenantID] IS NULL ORDER BY [Title];
GO
CREATE PROCEDURE [dbo].[proc_GetCorpusSubQuestions] @SubQuestionID int
AS
    SELECT [SubQuestionID], [Title], [SubQuestionDesc] FROM [SubQuestions] WHERE [TenantID] IS NULL AND [SubQuestionID] = @SubQuestionID;
GO
-- A default search term added (@SubQuestionID 0) or changed.
CREATE PROCEDURE [dbo].[proc_InsertCorpusSubQuestions] @Title nvarchar(256), @SubQuestionDesc nvarchar(max), @SubQuestionID int
AS
    UPDATE [SubQuestions] SET [Title] = @Title, [SubQuestionDesc] = @SubQuestionDesc WHERE [SubQuestionID] = @SubQuestionID AND [TenantID] IS NULL;
    INSERT INTO [SubQuestions] ([Title], [SubQuestionDesc]) SELECT @Title, @SubQuestionDesc
        WHERE NOT EXISTS (SELECT 1 FROM [SubQuestions] WHERE [SubQuestionID] = @SubQuestionID AND [TenantID] IS NULL);
    SELECT 1;
GO
-- 1 when another default search term has the title.
CREATE PROCEDURE [dbo].[proc_CheckDuplicateSubQuestions] @Title nvarchar(256), @SubQuestionID int
AS
    SELECT EXISTS (SELECT 1 FROM [SubQuestions] WHERE [TenantID] IS NULL AND [Title] = @Title AND [SubQuestionID] <> @SubQuestionID);
GO
