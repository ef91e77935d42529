-- The search terms' models (061 ModelData, Model/AnalysisData): a model decides whether a paragraph holds its search term
-- (ModelTypeID: 034's ModelTypes, 1 FA, 2 HMM, 3 NN, 4 Regex, 5 NameDictionary). A Regex model holds regular expressions
-- (ModelRegex, copied from the tenant's Regex rows); the FA, HMM and NN models' trained data and the procedures that train
-- and read it (proc_FA_*, proc_HMM_*, proc_NN_*, proc_Model_*) are not part of this schema (README). The replacements are the
-- regular expressions that normalise the text before analysis (061 ReplacementData, ModelBase.GetRegexForPreProcessing).
CREATE TABLE [ModelTypes] (
    [ModelTypeID] int NOT NULL PRIMARY KEY,
    [Name] nvarchar(64) NOT NULL,
    [LastTrainingDate] datetime NULL
);
INSERT INTO [ModelTypes] ([ModelTypeID], [Name]) VALUES (1, 'FA'), (2, 'HMM'), (3, 'NN'), (4, 'Regex'), (5, 'NameDictionary');
CREATE TABLE [Models] (
    [ModelID] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [SubQuestionID] int NOT NULL,
    [ModelTypeID] int NOT NULL,
    [MinThreshold] float NULL,
    [MaxThreshold] float NULL,
    [Weight] int NOT NULL DEFAULT 0,
    [ExpectedAccuracy] float NULL,
    [FalsePositiveRate] float NULL,
    [FalseNegativeRate] float NULL,
    [Active] bit NOT NULL DEFAULT 1,
    [UseMatchCollection] bit NOT NULL DEFAULT 0
);
CREATE TABLE [ModelRegex] (
    [ModelRegexId] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [ModelID] int NOT NULL,
    [RegexId] int NULL,
    [RegularExpression] nvarchar(max) NOT NULL
);
CREATE TABLE [NameDictionary] ([Name] nvarchar(256) NOT NULL);
CREATE TABLE [Replacements] (
    [RegexID] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [Name] nvarchar(256) NOT NULL,
    [RegularExpression] nvarchar(max) NULL,
    [ReplaceValue] nvarchar(max) NULL,
    [TenantID] nvarchar(256) NULL,
    [Sequence] int NULL
);
GO
CREATE PROCEDURE [dbo].[proc_WS_GetAllModels]
AS
    SELECT [ModelID], [SubQuestionID], [ModelTypeID], [ExpectedAccuracy], [Active], [UseMatchCollection] FROM [Models];
GO
-- The models of the profile's search terms.
CREATE PROCEDURE [dbo].[proc_WS_GetProfileModels] @ProfileID int
AS
    SELECT m.[ModelID], m.[SubQuestionID], m.[ModelTypeID], m.[MinThreshold], m.[MaxThreshold], m.[ExpectedAccuracy], m.[Active], m.[UseMatchCollection]
        FROM [Models] m JOIN [ProfileSubQuestions] ps ON ps.[SubQuestionID] = m.[SubQuestionID] WHERE ps.[ProfileID] = @ProfileID;
GO
CREATE PROCEDURE [dbo].[proc_WS_GetAllRegexModels]
AS
    SELECT [ModelID], [RegularExpression] FROM [ModelRegex];
GO
CREATE PROCEDURE [dbo].[proc_WS_GetRegexModelsBySearchTerm] @SubQuestionID int
AS
    SELECT mr.[RegexId], mr.[ModelRegexId], r.[Name], mr.[RegularExpression], r.[Visibility] FROM [ModelRegex] mr
        JOIN [Models] m ON m.[ModelID] = mr.[ModelID] LEFT JOIN [Regex] r ON r.[RegexId] = mr.[RegexId] WHERE m.[SubQuestionID] = @SubQuestionID;
GO
-- The tenant's regular expression joins the search term's Regex model (made for the search term when it has none).
CREATE PROCEDURE [dbo].[proc_WS_InsertModelRegex] @SubQuestionID int, @RegexId int
AS
    INSERT INTO [Models] ([SubQuestionID], [ModelTypeID]) SELECT @SubQuestionID, 4
        WHERE NOT EXISTS (SELECT 1 FROM [Models] WHERE [SubQuestionID] = @SubQuestionID AND [ModelTypeID] = 4);
    INSERT INTO [ModelRegex] ([ModelID], [RegexId], [RegularExpression])
        SELECT m.[ModelID], r.[RegexId], r.[RegularExpression] FROM [Models] m JOIN [Regex] r ON r.[RegexId] = @RegexId
        WHERE m.[SubQuestionID] = @SubQuestionID AND m.[ModelTypeID] = 4;
GO
CREATE PROCEDURE [dbo].[proc_DeleteRegexModel] @TenantID nvarchar(256), @ModelRegexId int
AS
    DELETE FROM [ModelRegex] WHERE [ModelRegexId] = @ModelRegexId AND [RegexId] IN (SELECT [RegexId] FROM [Regex] WHERE [TenantID] = @TenantID);
GO
CREATE PROCEDURE [dbo].[proc_GetNameDictionary]
AS
    SELECT [Name] FROM [NameDictionary];
GO
CREATE PROCEDURE [dbo].[proc_GetRegexForPreProcessing]
AS
    SELECT [Name], [RegularExpression], [ReplaceValue] FROM [Replacements] ORDER BY [Sequence], [RegexID];
GO
-- A replacement added or, by its id, changed.
CREATE PROCEDURE [dbo].[proc_InsertProfileRegex] @RegexID int, @TenantID nvarchar(256), @Name nvarchar(256), @RegularExpression nvarchar(max), @Sequence int
AS
    UPDATE [Replacements] SET [TenantID] = @TenantID, [Name] = @Name, [RegularExpression] = @RegularExpression, [Sequence] = @Sequence WHERE [RegexID] = @RegexID;
    INSERT INTO [Replacements] ([TenantID], [Name], [RegularExpression], [Sequence]) SELECT @TenantID, @Name, @RegularExpression, @Sequence
        WHERE NOT EXISTS (SELECT 1 FROM [Replacements] WHERE [RegexID] = @RegexID);
    SELECT 1;
GO
-- What the model export writes (the columns of the import's staging tables, 061 Import/*TableInfo.cs): the default search terms'
-- models, the default search terms, the replacements and the Regex models' expressions.
CREATE PROCEDURE [dbo].[proc_Export_Models]
AS
    SELECT m.[ModelID], m.[SubQuestionID], m.[ModelTypeID], m.[MinThreshold], m.[MaxThreshold], m.[Weight], m.[ExpectedAccuracy], m.[FalsePositiveRate], m.[FalseNegativeRate]
        FROM [Models] m JOIN [SubQuestions] s ON s.[SubQuestionID] = m.[SubQuestionID] WHERE s.[TenantID] IS NULL;
GO
CREATE PROCEDURE [dbo].[proc_Export_Questions]
AS
    SELECT [SubQuestionID], [Title], [SubQuestionDesc] FROM [SubQuestions] WHERE [TenantID] IS NULL;
GO
CREATE PROCEDURE [dbo].[proc_Export_Replacements]
AS
    SELECT [RegexID], [Name], [RegularExpression], [ReplaceValue], [TenantID], [Sequence] FROM [Replacements];
GO
CREATE PROCEDURE [dbo].[proc_Regex_EntireModel] @ModelTypeID int
AS
    SELECT mr.[ModelRegexId] AS [ID], mr.[ModelID], mr.[RegularExpression] FROM [ModelRegex] mr JOIN [Models] m ON m.[ModelID] = mr.[ModelID]
        WHERE m.[ModelTypeID] = @ModelTypeID;
GO
